using System;
using HarmonyLib;
using UnityEngine;
using KydlCore.Common;

namespace ChestDecor
{
    /// <summary>Applies the optional free camera while the editor is open, after the game
    /// has placed its camera for the frame.</summary>
    /// <remarks>
    /// Failures are caught and handed to <c>FreeCamera.Fault</c>, so an exception never
    /// escapes the postfix.
    /// </remarks>
    [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
    internal static class GameCameraLateUpdatePatch
    {
        private static void Postfix(GameCamera __instance)
        {
            // Runs every frame, so the unarmed case returns before the try block.
            if (!FreeCamera.IsArmed)
                return;     // the common case, one static flag read
            try
            {
                // Runs after the game's LateUpdate, so this placement overrides the game's camera
                // for the frame.
                FreeCamera.Apply(__instance.transform);
            }
            catch (Exception e)
            {
                FreeCamera.Fault(e);
            }
        }
    }
}
