using KydlCore.Common;
using KydlCore.Core;

namespace ChestDecor.Features.Attachments.Infrastructure
{
    /// <summary>
    /// Mesh attachments (the Attach tab).
    /// </summary>
    internal sealed class AttachmentsFeature : IFeature
    {
        /// <summary>
        /// Registry id used by the featureRunning test hook.
        /// </summary>
        internal const string FeatureId = "attachments";

        internal static bool Running { get; private set; }

        public string Id { get { return FeatureId; } }

        public bool IsEnabled()
        {
            // Runs only when both the master switch and the attachments toggle are on.
            return ModSettings.On && ModSettings.AttachmentsEnable.Value;
        }

        public bool Start()
        {
            // Only sets the flag; repeated Start or Stop calls are idempotent.
            Running = true;
            ModLog.Verbose("AttachmentsFeature: started");
            return Running;
        }

        public bool Stop()
        {
            Running = false;
            ModLog.Verbose("AttachmentsFeature: stopped");
            return !Running;
        }
    }
}
