/*
 * Installs the mod's Harmony patches one class at a time and counts how many did not take. Apply
 * calls TryPatch once for each patch class, in a fixed order, and passes a sentence saying what
 * the player loses if that class fails. TryPatch asks Harmony to patch the class and turns an
 * exception, or a result with no patched method, into a count of one. Failures that throw go to
 * PatchFailed, which logs the consequence and runs an optional fallback, such as turning the free
 * camera off. Apply adds up the counts, logs a summary and returns the total.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ChestDecor.Core;
using HarmonyLib;
using KydlCore.Common;

namespace ChestDecor.Integrations.Harmony
{
    /// <summary>
    ///   Applies the six patch classes one class at a time, so a failed patch only costs the
    ///   feature it owns instead of the whole mod.
    /// </summary>
    internal static class PatchInstaller
    {
        /// <summary>
        ///   Applies every class and returns how many failed.
        /// </summary>
        internal static int Apply(HarmonyLib.Harmony harmony)
        {
            // Sum of the 0 or 1 that each TryPatch call returns; with six classes it runs from 0
            // to 6.
            int failed = 0;
            failed += TryPatch(
                harmony,
                typeof(ContainerAwakePatch),
                "chests can't be decorated at all (nothing gets the decorator)");
            failed += TryPatch(
                harmony,
                typeof(ContainerHoverPatch),
                "the '[K] Decorate chest' hint is not shown (the hotkey still works)");
            failed += TryPatch(
                harmony,
                typeof(MenuUpdatePatch),
                "Esc also opens the pause menu when it closes the editor");

            // When the camera patch fails, the free camera is switched off.
            failed += TryPatch(
                harmony,
                typeof(GameCameraLateUpdatePatch),
                "the free camera is off while the editor is open",
                Features.Camera.Infrastructure.FreeCamera.Unavailable);
            failed += TryPatch(
                harmony,
                typeof(ChestAttachmentDestroyRefundPatch),
                "attachments are not refunded when a chest is destroyed by damage");
            failed += TryPatch(
                harmony,
                typeof(ChestAttachmentRemoveRefundPatch),
                "attachments are not refunded to the player who removes a chest with the hammer");
            // A non-zero count only warns: the mod keeps running with the features whose patches
            // applied.
            if (failed > 0)
            {
                ModLog.Warn(
                    $"{failed} patch(es) could not be applied, probably because the game changed; "
                    + "the rest of ChestDecor still works. Please report this with the game version.");
            }
            else
            {
                ModLog.Verbose($"Plugin: all 6 patch classes applied (failed={failed})");
            }

            return failed;
        }

        /// <summary>
        ///   Patches one class, counting a failure instead of letting it through. Returns
        ///   <c>1</c> when it failed.
        /// </summary>
        private static int TryPatch(
            HarmonyLib.Harmony harmony,
            Type patchClass,
            string consequence,
            Action onFailure = null)
        {
            try
            {
                // Patch() returns the methods Harmony patched for this class, or null.
                List<MethodInfo> applied = harmony.CreateClassProcessor(patchClass).Patch();
                ModLog.Verbose(
                    $"Plugin: patch {patchClass.Name} applied ({(applied == null ? 0 : applied.Count)} method(s))");
                // A class that patched no method counts as failed even though nothing was thrown;
                // PatchFailed is not called on this path, so its fallback does not run.
                return applied != null && applied.Count > 0 ? 0 : 1;
            }
            catch (HarmonyException e)
            {
                // Harmony's own exceptions and every other exception take the same path: the
                // failure is logged, the fallback runs and the class counts as one failure.
                int result = PatchFailed(patchClass, consequence, onFailure, e);
                if (RuleLog.IsOn()) ModLog.Every("PatchInstaller.TryPatch:42", RuleLog.StatusSeconds, $"PatchInstaller.TryPatch: returns {result}");
                return result;
            }
            catch (Exception e)
            {
                int result = PatchFailed(patchClass, consequence, onFailure, e);
                if (RuleLog.IsOn()) ModLog.Every("PatchInstaller.TryPatch:43", RuleLog.StatusSeconds, $"PatchInstaller.TryPatch: returns {result}");
                return result;
            }
        }

        /// <summary>
        ///   Logs a failed patch and runs its fallback. Returns <c>1</c>.
        /// </summary>
        private static int PatchFailed(Type patchClass, string consequence, Action onFailure, Exception e)
        {
            ModLog.Error(
                $"Patch {patchClass.Name} failed, so {consequence}. {e.GetType().Name}: {e.Message}");
            // The fallback is guarded too, so an exception in it cannot escape TryPatch and stop
            // the remaining classes from being patched.
            try
            {
                onFailure?.Invoke();
            }
            catch (Exception fallback)
            {
                ModLog.Verbose($"Plugin: fallback after {patchClass.Name} failed as well: {fallback.Message}");
            }

            return 1;
        }
    }
}
