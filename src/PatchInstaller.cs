using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using KydlCore.Common;

namespace ChestDecor
{
    /// <summary>Applies the mod's Harmony patch classes one by one, so one failing patch (for
    /// example a game update renaming an internal) cannot abort plugin startup: the rest of the
    /// mod keeps loading and the failure is logged with its consequence.</summary>
    internal static class PatchInstaller
    {
        /// <summary>Applies all patch classes via the processor API: like harmony.PatchAll but
        /// per class, so one failing patch cannot stop the others. Returns how many failed.</summary>
        internal static int Apply(Harmony harmony)
        {
            int failures = 0;
            // Each result is 0 or 1, so failures counts the patch classes that failed.
            failures += TryPatch(harmony, typeof(ContainerAwakePatch),
                "chests can't be decorated at all (nothing gets the decorator)");
            failures += TryPatch(harmony, typeof(ContainerHoverPatch),
                "the '[K] Decorate chest' hint is not shown (the hotkey still works)");
            failures += TryPatch(harmony, typeof(MenuUpdatePatch),
                "Esc also opens the pause menu when it closes the editor");
            failures += TryPatch(harmony, typeof(GameCameraLateUpdatePatch),
                "the free camera is off while the editor is open",
                () => FreeCamera.Unavailable());
            failures += TryPatch(harmony, typeof(ChestAttachmentDestroyRefundPatch),
                "attachments are not refunded when a chest is destroyed by damage");
            failures += TryPatch(harmony, typeof(ChestAttachmentRemoveRefundPatch),
                "attachments are not refunded to the player who removes a chest with the hammer");
            if (failures > 0)
                ModLog.Warn(failures + " patch(es) could not be applied, probably because the game "
                    + "changed; the rest of ChestDecor still works. Please report this with the game version.");
            else
                ModLog.Verbose("Plugin: all 6 patch classes applied");
            return failures;
        }

        private static int TryPatch(Harmony harmony, Type patchClass, string consequence,
            Action onFailure = null)
        {
            try
            {
                List<MethodInfo> applied = harmony.CreateClassProcessor(patchClass).Patch();
                ModLog.Verbose("Plugin: patch " + patchClass.Name + " applied ("
                    + (applied != null ? applied.Count : 0) + " method(s))");
                // A class that patched no methods also counts as failed, since its consequence
                // still holds.
                return applied != null && applied.Count > 0 ? 0 : 1;
            }
            catch (HarmonyException e)
            {
                return PatchFailed(patchClass, consequence, onFailure, e);
            }
            catch (Exception e)
            {
                return PatchFailed(patchClass, consequence, onFailure, e);
            }
        }

        private static int PatchFailed(Type patchClass, string consequence, Action onFailure, Exception e)
        {
            ModLog.Error("Patch " + patchClass.Name + " failed, so " + consequence + ". "
                + e.GetType().Name + ": " + e.Message);
            try
            {
                if (onFailure != null)
                    onFailure();
            }
            catch (Exception ex)
            {
                // a fallback of last resort must never take plugin startup down with it
                ModLog.Verbose("Plugin: fallback after " + patchClass.Name + " failed as well: " + ex.Message);
            }
            // Returns 1 even when the fallback threw, so the count still reflects the failed
            // patch.
            return 1;
        }
    }
}
