/*
 * Switches the attachments feature. IsEnabled re-reads the mod switch and the attachments setting
 * on every call. Start and Stop set the static Running flag that other code can read, and each
 * reports success by returning true.
 */
using KydlCore.Common;
using ChestDecor.Configuration;
using ChestDecor.Core;
using KydlCore.Core;

namespace ChestDecor.Features.Attachments.Infrastructure
{
    // The attachments feature; enabled while the mod and its attachments setting are on.
    internal sealed class AttachmentsFeature : IFeature
    {
        internal const string FeatureId = "attachments";

        public string Id => FeatureId;

        /// <summary>
        /// Static, so every instance and every caller sees the same flag.
        /// </summary>
        internal static bool Running { get; private set; }

        public bool IsEnabled()
        {
            bool result = ModSettings.On && ModSettings.AttachmentsEnable.Value;

            if (RuleLog.IsOn())
                ModLog.Every("AttachmentsFeature.IsEnabled:18", RuleLog.StatusSeconds, $"AttachmentsFeature.IsEnabled: returns {result}");

            return result;
        }

        public bool Start()
        {
            Running = true;

            ModLog.Verbose($"AttachmentsFeature: started (running={Running})");

            return Running;
        }

        public bool Stop()
        {
            Running = false;

            ModLog.Verbose($"AttachmentsFeature: stopped (running={Running})");

            return !Running;
        }
    }
}
