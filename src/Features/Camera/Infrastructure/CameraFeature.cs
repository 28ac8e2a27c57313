/*
 * Switches the open-chest free camera: IsEnabled reports whether settings want it, and Start and
 * Stop flip a static Running flag that other code can read.
 */
using ChestDecor.Configuration;
using ChestDecor.Core;
using KydlCore.Common;
using KydlCore.Core;

namespace ChestDecor.Features.Camera.Infrastructure
{
    /// <summary>
    /// The "Free camera" feature - an opt-in free camera for the open chest view.
    ///
    /// This class holds the feature's running state (<see cref="Running"/>) and the
    /// <see cref="IFeature"/> contract the engine uses to start and stop it.
    /// </summary>
    internal sealed class CameraFeature : IFeature
    {
        /// <summary>The engine feature id.</summary>
        internal const string FeatureId = "camera";

        /// <summary>Whether the free camera is running: true between <see cref="Start"/> and
        /// <see cref="Stop"/>.</summary>
        internal static bool Running { get; private set; }

        /// <summary>Whether the feature is wanted - the mod is on and the free camera setting is
        /// enabled.</summary>
        public bool IsEnabled()
        {
            // Both the master switch and the free-camera setting must be on.
            var enabled = ModSettings.On && ModSettings.FreeCameraEnabled.Value;

            if (RuleLog.IsOn()) ModLog.Every("CameraFeature.IsEnabled:17", RuleLog.StatusSeconds, $"CameraFeature.IsEnabled: returns {enabled}");
            return enabled;
        }

        /// <summary>Start the feature. Returns whether it is now running - the start/stop contract
        /// (<see cref="IFeature.Start"/>).</summary>
        public bool Start()
        {
            // Nothing here can fail, so Start always reports success by returning true.
            Running = true;
            ModLog.Verbose($"CameraFeature: started (running={Running})");

            return Running;
        }

        /// <summary>Stop the feature. Returns whether it is now stopped - the start/stop contract
        /// (<see cref="IFeature.Stop"/>).</summary>
        public bool Stop()
        {
            // Running is static, so stopping any instance clears it for all readers. Stop always
            // returns true.
            Running = false;
            ModLog.Verbose($"CameraFeature: stopped (running={Running})");

            return !Running;
        }

        /// <summary>The feature's id - the start/stop contract (<see cref="IFeature.Id"/>).</summary>
        public string Id => FeatureId;
    }
}
