/*
 * Hands each Container to ContainerAttacher.Attach right after its Awake, catching and logging any
 * failure so one chest's setup error does not propagate out of the game's Awake.
 */
using ChestDecor.Features.Decoration.Infrastructure;
using HarmonyLib;
using KydlCore.Common;

namespace ChestDecor.Integrations.Harmony
{
    // ----------------------------------------------------------------------- //
    // Hands every container to ContainerAttacher once its Awake has run.
    // ----------------------------------------------------------------------- //
    [HarmonyPatch(typeof(Container),"Awake")]
    internal static class ContainerAwakePatch
    {
        // __instance is a Container; after the original runs, its GameObject
        // is the chest being set up.
        internal static void Postfix(Container __instance)
        {
            // Runs once per Container instance, as Unity's Awake does.
            try{ ContainerAttacher.Attach(__instance); }
            catch(System.Exception ex){ ModLog.Warn("Could not attach to chest: "+ex.Message); }
        }
    }
}
