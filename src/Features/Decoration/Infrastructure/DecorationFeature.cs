/*
 * Exposes chest decoration as a switchable feature. Its enabled state comes from ModSettings.On,
 * and its running state is kept in the static Running flag for other code to read.
 */
using ChestDecor.Configuration;
using ChestDecor.Core;
using KydlCore.Common;
using KydlCore.Core;

namespace ChestDecor.Features.Decoration.Infrastructure
{
    internal sealed class DecorationFeature : IFeature
    {
        internal const string FeatureId = "decoration";
        /// <summary>
        /// Static, so every instance shares it and it can be read without a reference.
        /// </summary>
        internal static bool Running { get; private set; }

        public string Id { get { return FeatureId; } }

        public bool IsEnabled()
        {
            bool ret = ModSettings.On;
            if (RuleLog.IsOn())
                ModLog.Every(nameof(DecorationFeature) + "." + nameof(IsEnabled) + ":17", RuleLog.StatusSeconds,
                    nameof(DecorationFeature) + "." + nameof(IsEnabled) + ": returns {0}", new object[] { ret });
            return ret;
        }

        public bool Start()
        {
            Running = true;
            ModLog.Verbose(nameof(DecorationFeature) + ": started (running={0})", Running);
            // Start and Stop each report success, which is always true for a plain flag
            // assignment.
            return Running;
        }

        public bool Stop()
        {
            Running = false;
            ModLog.Verbose(nameof(DecorationFeature) + ": stopped (running={0})", Running);
            return !Running;
        }
    }
}
