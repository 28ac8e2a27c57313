// Stand-in for the core library (named KydlCore and FensaroCore in ChestDecor): the feature
// registry that starts and stops a plug-in's features to match its settings.
using System;
using System.Collections.Generic;
using System.Linq;

namespace KydlCore.Core
{
    /// <summary>A part of a plug-in that can be started and stopped.</summary>
    public interface IFeature
    {
        string Id { get; }
        bool IsEnabled();
        bool Start();
        bool Stop();
    }

    public enum ResponseStatus { Success, Failed, SettleFailed }

    /// <summary>The outcome of a registry call: a value, or a failure and its reason.</summary>
    public sealed class OperationResponse<T>
    {
        public ResponseStatus Status { get; }
        public T Value { get; }
        public string Reason { get; }
        public bool IsSuccess => Status == ResponseStatus.Success;

        OperationResponse(ResponseStatus status, T value, string reason) { Status = status; Value = value; Reason = reason; }

        public static OperationResponse<T> Ok(T value, string reason = "") => new OperationResponse<T>(ResponseStatus.Success, value, reason);
        public static OperationResponse<T> Fail(ResponseStatus status, T value, string reason) => new OperationResponse<T>(status, value, reason);

        public override string ToString() => Status + " (" + Value + ")" + (string.IsNullOrEmpty(Reason) ? "" : ": " + Reason);
    }

    /// <summary>Holds features in the order added; Refresh starts the enabled ones and stops the others.</summary>
    public sealed class FeatureRegistry
    {
        readonly List<IFeature> _features = new List<IFeature>();
        readonly HashSet<string> _running = new HashSet<string>();
        readonly Action<string> _log;

        public FeatureRegistry(Action<string> log) { _log = log ?? (_ => { }); }

        public OperationResponse<int> Add(IFeature feature)
        {
            if (feature == null || string.IsNullOrEmpty(feature.Id))
                return OperationResponse<int>.Fail(ResponseStatus.Failed, _features.Count, "a feature without an id was not added");
            if (_features.Any(f => f.Id == feature.Id))
                return OperationResponse<int>.Fail(ResponseStatus.Failed, _features.Count, "feature '" + feature.Id + "' is already registered");
            _features.Add(feature);
            _log("FeatureRegistry: added '" + feature.Id + "'");
            return OperationResponse<int>.Ok(_features.Count);
        }

        /// <summary>Whether the feature with this id, or at this index, is running.</summary>
        public bool IsRunning(string idOrIndex)
        {
            if (int.TryParse(idOrIndex, out int i)) return i >= 0 && i < _features.Count && _running.Contains(_features[i].Id);
            return _running.Contains(idOrIndex);
        }

        /// <summary>Settles every feature; the value is how many changed state.</summary>
        public OperationResponse<int> Refresh()
        {
            int changed = 0;
            var failed = new List<string>();
            foreach (var f in _features)
            {
                bool want;
                try { want = f.IsEnabled(); }
                catch (Exception e) { failed.Add(f.Id + ": " + e.Message); continue; }
                if (want == _running.Contains(f.Id)) continue;
                if (!Switch(f, want, failed)) continue;
                changed++;
            }
            _log("FeatureRegistry: refreshed, " + changed + " changed, running: " + string.Join(", ", _running));
            return failed.Count == 0
                ? OperationResponse<int>.Ok(changed)
                : OperationResponse<int>.Fail(ResponseStatus.Failed, changed, "could not settle " + string.Join("; ", failed));
        }

        /// <summary>Stops every running feature, the last added first.</summary>
        public OperationResponse<int> StopAll()
        {
            int stopped = 0;
            var failed = new List<string>();
            foreach (var f in Enumerable.Reverse(_features))
                if (_running.Contains(f.Id) && Switch(f, false, failed)) stopped++;
            return failed.Count == 0
                ? OperationResponse<int>.Ok(stopped)
                : OperationResponse<int>.Fail(ResponseStatus.Failed, stopped, "could not stop " + string.Join("; ", failed));
        }

        bool Switch(IFeature f, bool start, List<string> failed)
        {
            bool ok;
            try { ok = start ? f.Start() : f.Stop(); }
            catch (Exception e) { failed.Add(f.Id + ": " + e.Message); return false; }
            if (!ok) { failed.Add(f.Id + (start ? " did not start" : " did not stop")); return false; }
            if (start) _running.Add(f.Id); else _running.Remove(f.Id);
            _log("FeatureRegistry: " + (start ? "started '" : "stopped '") + f.Id + "'");
            return true;
        }
    }
}
