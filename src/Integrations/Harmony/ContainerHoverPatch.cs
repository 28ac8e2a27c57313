/*
 * Adds a decorate-key line to a Container's hover text when the editor pages are enabled, the hint
 * setting is on, a local player exists, and the chest can be decorated and customized by that
 * player. The decoratable check is cached for one chest at a time for CacheSeconds of unscaled
 * time, and the keyboard hint text is cached until the configured shortcut changes. Postfix runs
 * the cheap settings and player checks first, then ShowFor, and only then builds the hint.
 */
using BepInEx.Configuration;
using ChestDecor.Configuration;
using ChestDecor.Core;
using ChestDecor.Features.Decoration.Infrastructure;
using ChestDecor.Presentation.Editor;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace ChestDecor.Integrations.Harmony
{
    // ----------------------------------------------------------------------- //
    // Appends the chest-decoration key hint to the hover text of a chest that
    // can be decorated.
    //
    // Whether to show the hint is cached per chest for half a second, so the
    // game's every-frame hover update does not run the checks each frame.
    // ----------------------------------------------------------------------- //
    [HarmonyPatch(typeof(Container),nameof(Container.GetHoverText))]
    internal static class ContainerHoverPatch
    {
        /// <summary>
        /// Measured with Time.unscaledTime, so the cache expires normally even when the game's time
        /// scale changes.
        /// </summary>
        private const float CacheSeconds=0.5f;

        /// <summary>
        /// The cache holds a single chest: hovering another one replaces all three values.
        /// </summary>
        private static int _containerId;
        private static float _validUntil;
        private static bool _show;
        /// <summary>
        /// Last keyboard shortcut rendered into _hint; a null _hint forces the first build.
        /// </summary>
        private static KeyboardShortcut _hintKey;
        private static string _hint;

        internal static void Postfix(Container __instance,ref string __result)
        {
            if(RuleLog.IsOn())
                ModLog.Every("ContainerHoverPatch.Postfix", RuleLog.StatusSeconds, $"ContainerHoverPatch.Postfix(__instance={__instance}, __result={__result})");
            if(!ModSettings.AnyEditorPage||!ModSettings.ShowHoverHint.Value){ if(RuleLog.IsOn()) ModLog.Every("ContainerHoverPatch.Postfix:31", RuleLog.StatusSeconds, $"ContainerHoverPatch.Postfix: returns - inputs (__instance={__instance}, __result="+__result+")"); return; }
            Player player=Player.m_localPlayer;
            if(player==null){ if(RuleLog.IsOn()) ModLog.Every("ContainerHoverPatch.Postfix:34", RuleLog.StatusSeconds, $"ContainerHoverPatch.Postfix: returns - inputs (__instance={__instance}, __result="+__result+")"); return; }
            if(!ShowFor(__instance,player)){ if(RuleLog.IsOn()) ModLog.Every("ContainerHoverPatch.Postfix:35", RuleLog.StatusSeconds, $"ContainerHoverPatch.Postfix: returns - inputs (__instance={__instance}, __result="+__result+")"); return; }
            // The hint begins with a newline, so it appears as its own line under the game's text.
            __result+=Hint();
        }

        // The checks run at most every half second per chest.
        private static bool ShowFor(Container container,Player player)
        {
            if(RuleLog.IsOn())
                ModLog.Every("ContainerHoverPatch.ShowFor", RuleLog.StatusSeconds, $"ContainerHoverPatch.ShowFor(container={container}, player={player})");
            int id=container.GetInstanceID();
            float now=Time.unscaledTime;
            // Example: the first hover of a chest at t=10.0 computes the result and keeps it until
            // 10.5; calls before then for the same chest reuse it, while another chest recomputes
            // at once.
            if(id==_containerId&&now<_validUntil){ if(RuleLog.IsOn()) ModLog.Every("ContainerHoverPatch.ShowFor:45", RuleLog.StatusSeconds, $"ContainerHoverPatch.ShowFor: returns {_show}"); return _show; }
            var decorator=container.GetComponent<ChestDecorator>();
            // All three must hold: a ChestDecorator on the chest, its CanBeDecorated flag, and
            // DecorOpener allowing this player to customize it.
            bool show=decorator!=null&&decorator.CanBeDecorated&&DecorOpener.CanCustomize(container,player);
            _containerId=id;
            _validUntil=now+CacheSeconds;
            _show=show;
            if(RuleLog.IsOn())
                ModLog.Every("ContainerHoverPatch.ShowFor:53", RuleLog.StatusSeconds, $"ContainerHoverPatch.ShowFor: returns {show}");
            return show;
        }

        // The binding is read at call time; the rendered string is rebuilt
        // only when the configured binding changes, not once per hover update.
        private static string Hint()
        {
            if(RuleLog.IsOn())
                ModLog.Every("ContainerHoverPatch.Hint", RuleLog.StatusSeconds, $"ContainerHoverPatch.Hint: hotkey={ModSettings.Hotkey.Value}");
            // The gamepad text is built on every call and is not cached.
            if(ZInput.IsGamepadActive())
            {
                string pad=ModSettings.DecorPad.Glyphs();
                string padHint="\n[<color=yellow><b>"+pad+"</b></color>] Decorate chest";
                if(RuleLog.IsOn())
                    ModLog.Every("ContainerHoverPatch.Hint:pad", RuleLog.StatusSeconds, $"ContainerHoverPatch.Hint: returns {padHint} (gamepad)");
                return padHint;
            }
            KeyboardShortcut shortcut=ModSettings.Hotkey.Value;
            // Rebuilt when the shortcut no longer equals the one the cached text was made from;
            // the shortcut's string form fills the brackets.
            if(_hint==null||!shortcut.Equals(_hintKey))
            {
                _hintKey=shortcut;
                _hint="\n[<color=yellow><b>"+shortcut+"</b></color>] Decorate chest";
            }
            if(RuleLog.IsOn())
                ModLog.Every("ContainerHoverPatch.Hint:65", RuleLog.StatusSeconds, $"ContainerHoverPatch.Hint: returns {_hint}");
            return _hint;
        }
    }
}
