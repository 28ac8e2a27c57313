using KydlCore.Common;
using KydlCore.Core;

namespace ChestDecor.Features.Decoration.Infrastructure
{
    /// <summary>
    /// Decoration framework: the colour editor and the mesh attachments. Governed
    /// by the master Enable.
    /// </summary>
    internal sealed class DecorationFeature : IFeature
    {
        /// <summary>
        /// Registry id; the featureRunning test hook looks features up by this string.
        /// </summary>
        internal const string FeatureId = "decoration";

        internal static bool Running { get; private set; }

        public string Id { get { return FeatureId; } }

        /// <summary>
        /// Follows only the master switch, with no separate toggle of its own.
        /// </summary>
        public bool IsEnabled() { return ModSettings.On; }

        public bool Start()
        {
            // Start and Stop only flip the static flag and log, so calling either twice is
            // harmless.
            Running = true;
            ModLog.Verbose("DecorationFeature: started");
            return Running;
        }

        public bool Stop()
        {
            Running = false;
            ModLog.Verbose("DecorationFeature: stopped");
            return !Running;
        }
    }
}
