/*
 * Registers the hub page and four features (decoration, colours, attachments, camera) in a
 * FeatureRegistry, then refreshes them to match the settings. Current holds the last installer
 * that ran Install and is cleared only by that same installer's Uninstall. Plugin also calls
 * Refresh on every setting change. Uninstall stops every feature and removes the page.
 */
using BepInEx.Configuration;
using ChestDecor.Core;
using ChestDecor.Features.Attachments.Infrastructure;
using ChestDecor.Features.Camera.Infrastructure;
using ChestDecor.Features.Colours.Infrastructure;
using ChestDecor.Features.Decoration.Infrastructure;
using ChestDecor.Presentation.Hub.Registration;
using KydlCore.Common;
using KydlCore.Core;

namespace ChestDecor.Bootstrap
{
    internal sealed class ModInstaller
    {
        /// <summary>
        /// Cleared only when the uninstalling installer is still the current one, so an older
        /// instance never clears a newer one.
        /// </summary>
        internal static ModInstaller Current { get; private set; }

        internal FeatureRegistry Features { get; }

        private readonly ConfigFile _config;

        internal ModInstaller(ConfigFile config)
        {
            _config = config;
            Features = new FeatureRegistry(line => ModLog.Verbose(line));
        }

        internal bool Install()
        {
            Current = this;
            bool ok = HubTabs.RegisterModPage(_config);
            bool all = true;
            foreach (var f in new IFeature[]
            {
                new DecorationFeature(),
                new ColoursFeature(),
                new AttachmentsFeature(),
                new CameraFeature()
            })
            {
                // A failed add is logged and the loop goes on, so the remaining features are still
                // added.
                var r = Features.Add(f);
                if (!r.IsSuccess)
                {
                    all = false;
                    ModLog.Error("ModInstaller: " + r.Reason);
                }
            }
            // && short-circuits: if the page or any feature failed, Refresh is skipped here and
            // first runs on the next setting change.
            var installed = ok && all && Refresh();
            if (RuleLog.IsOn()) { ModLog.Verbose($"ModInstaller.Install: returns {installed}"); }
            return installed;
        }

        internal bool Refresh()
        {
            var r = Features.Refresh();
            // Only Failed is a warning; any other status that is not a success still makes Refresh
            // return false.
            if (r.Status == ResponseStatus.Failed) { ModLog.Warn("ModInstaller: " + r.Reason); }
            else ModLog.Verbose("ModInstaller: refresh - " + r.ToString());
            return r.IsSuccess;
        }

        internal bool Uninstall()
        {
            if (RuleLog.IsOn()) { ModLog.Verbose($"ModInstaller.Uninstall: this is the current installer={(Current == this)}"); }
            // Features are stopped and the page removed whatever each step returns; the result is
            // true only if both succeeded.
            var r = Features.StopAll();
            bool pages = HubTabs.UnregisterModPage();
            if (Current == this) { Current = null; }
            var removed = r.IsSuccess && pages;
            if (RuleLog.IsOn()) { ModLog.Verbose($"ModInstaller.Uninstall: returns {removed}"); }
            return removed;
        }
    }
}
