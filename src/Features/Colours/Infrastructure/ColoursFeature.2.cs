using KydlCore.Common;
using KydlCore.Core;

namespace ChestDecor.Features.Colours.Infrastructure
{
    /// <summary>
    /// The colour editor (the Colors tab).
    /// </summary>
    internal sealed class ColoursFeature : IFeature
    {
        /// <summary>
        /// Registry id used by the featureRunning test hook.
        /// </summary>
        internal const string FeatureId = "colours";

        internal static bool Running { get; private set; }

        public string Id { get { return FeatureId; } }

        public bool IsEnabled()
        {
            // Needs the master switch as well as its own toggle, so turning the mod off stops it.
            return ModSettings.On && ModSettings.ColoursEnable.Value;
        }

        public bool Start()
        {
            // Only sets the flag other code reads; starting again leaves it true.
            Running = true;
            ModLog.Verbose("ColoursFeature: started");
            return Running;
        }

        public bool Stop()
        {
            Running = false;
            ModLog.Verbose("ColoursFeature: stopped");
            return !Running;
        }
    }
}
