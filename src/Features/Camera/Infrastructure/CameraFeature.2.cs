using KydlCore.Common;
using KydlCore.Core;

namespace ChestDecor.Features.Camera.Infrastructure
{
    /// <summary>
    /// Free camera while decorating.
    /// </summary>
    internal sealed class CameraFeature : IFeature
    {
        /// <summary>
        /// Registry id used by the featureRunning test hook.
        /// </summary>
        internal const string FeatureId = "camera";

        internal static bool Running { get; private set; }

        public string Id { get { return FeatureId; } }

        public bool IsEnabled()
        {
            // Runs only when both the master switch and the free-camera setting are on.
            return ModSettings.On && ModSettings.FreeCameraEnabled.Value;
        }

        public bool Start()
        {
            // Only sets the flag; repeated Start or Stop calls are idempotent.
            Running = true;
            ModLog.Verbose("CameraFeature: started");
            return Running;
        }

        public bool Stop()
        {
            Running = false;
            ModLog.Verbose("CameraFeature: stopped");
            return !Running;
        }
    }
}
