/*
 * Lets the free camera take over the view: after GameCamera.LateUpdate has positioned the camera
 * each frame, FreeCamera.Apply receives its transform while FreeCamera.IsArmed is true. Exceptions
 * from Apply are logged and passed to FreeCamera.Fault instead of escaping into the game's update.
 */
using ChestDecor.Core;
using ChestDecor.Features.Camera.Infrastructure;
using HarmonyLib;
using KydlCore.Common;

namespace ChestDecor.Integrations.Harmony
{
    // ----------------------------------------------------------------------- //
    // The free camera's hook into the game.
    //
    // After GameCamera.LateUpdate has placed the camera for this frame, the
    // free camera is applied over it while it is armed (FreeCamera.IsArmed).
    // ----------------------------------------------------------------------- //
    [HarmonyPatch(typeof(GameCamera),"LateUpdate")]
    internal static class GameCameraLateUpdatePatch
    {
        /// <summary>
        /// Runs after the original, on every camera LateUpdate.
        /// </summary>
        internal static void Postfix(GameCamera __instance)
        {
            if(RuleLog.IsOn())
                ModLog.Every("GameCameraLateUpdatePatch.Postfix", RuleLog.StatusSeconds, $"GameCameraLateUpdatePatch.Postfix(__instance={__instance})");
            // While disarmed, the game's own camera placement for the frame is left as it is.
            if(!FreeCamera.IsArmed){ if(RuleLog.IsOn()) ModLog.Every("GameCameraLateUpdatePatch.Postfix:19", RuleLog.StatusSeconds, $"GameCameraLateUpdatePatch.Postfix: returns - inputs (__instance={__instance})"); return; }
            try
            { FreeCamera.Apply(__instance.transform); }
            catch(System.Exception ex)
            {
                // A fault inside the camera code is handed to the free
                // camera's fault handler.
                ModLog.Verbose($"GameCameraLateUpdatePatch.Postfix: {ex.GetType().FullName}: {ex.Message} - handing it to the free camera fault handler");
                FreeCamera.Fault(ex);
            }
        }
    }
}
