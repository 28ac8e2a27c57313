using System;
using HarmonyLib;

namespace ChestDecor
{
    /// <summary>Adds the decorator to containers as they appear (placing, or loading from
    /// save - those fire Awake too), so chests placed before the mod was installed get it.</summary>
    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class ContainerAwakePatch
    {
        private static void Postfix(Container __instance)
        {
            try
            {
                // Caught so a failure here never breaks Container.Awake for other containers.
                ChestDecorator.Attach(__instance);
            }
            catch (Exception ex)
            {
                FensaroCore.Common.ModLog.Warn("Could not attach to chest: " + ex.Message);
            }
        }
    }
}
