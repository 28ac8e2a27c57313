using BepInEx.Configuration;
using ChestDecor.Features.Attachments.Infrastructure;
using ChestDecor.Features.Camera.Infrastructure;
using ChestDecor.Features.Colours.Infrastructure;
using ChestDecor.Features.Decoration.Infrastructure;
using ChestDecor.Presentation.Hub.Registration;
using KydlCore.Common;
using KydlCore.Core;

namespace ChestDecor.Bootstrap
{
    /// <summary>
    /// Owns the feature toggles: the registry is the single arbiter for what
    /// runs, the Hub's mod settings page is registered once, and Refresh()
    /// settles every feature against the current game state.
    /// </summary>
    internal sealed class ModInstaller
    {
        private readonly ConfigFile _config;

        /// <summary>The live installer, so test hooks / late checks can reach it.</summary>
        internal static ModInstaller Current { get; private set; }

        internal FeatureRegistry Features { get; }

        internal ModInstaller(ConfigFile config)
        {
            _config = config;
            Features = new FeatureRegistry(l => ModLog.Verbose(l));
        }

        /// <summary>Register the page, the toggles, and seed every feature for the current state.</summary>
        internal bool Install()
        {
            // Set first so test hooks can reach the installer even if a later step fails.
            Current = this;
            bool registered = HubTabs.RegisterModPage(_config);
            bool decoration = true;
            var mine = new IFeature[]
            {
                new DecorationFeature(),
                new ColoursFeature(),
                new AttachmentsFeature(),
                new CameraFeature(),
            };
            // A failed Add is logged and marks the result false, but the loop goes on adding the
            // remaining features.
            foreach (IFeature f in mine)
            {
                OperationResponse<int> r = Features.Add(f);
                if (!r.IsSuccess)
                {
                    decoration = false;
                    ModLog.Error("ModInstaller: " + r.Reason);
                }
            }
            // Short-circuit order: when registration or any Add fails, Refresh is skipped and no
            // feature is settled.
            return registered && decoration && Refresh();
        }

        /// <summary>Reapply every feature against the current game state.</summary>
        internal bool Refresh()
        {
            OperationResponse<int> r = Features.Refresh();
            // Only a settle failure is a warning; any other outcome is logged verbosely, yet only
            // success returns true.
            if (r.Status == ResponseStatus.SettleFailed) ModLog.Warn("ModInstaller: " + r.Reason);
            else ModLog.Verbose("ModInstaller: refresh - " + r);
            return r.IsSuccess;
        }

        /// <summary>Full detach (called when the mod is disabled or the scene tears the game down).</summary>
        internal bool Uninstall()
        {
            // Every feature is stopped before the page is removed, and the page is removed even
            // when stopping fails.
            OperationResponse<int> r = Features.StopAll();
            bool unregistered = HubTabs.UnregisterModPage();
            // Clears Current only if it still points here, so a newer installer that took over
            // keeps it.
            if (Current == this) Current = null;
            return r.IsSuccess && unregistered;
        }
    }
}
