using System;
using HarmonyLib;
using UnityEngine;

namespace ChestDecor
{
    /// <summary>Adds the "[K] Decorate chest" line to chest hover text while
    /// the hotkey can act on that chest.</summary>
    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    internal static class ContainerHoverPatch
    {
        /// <summary>GetHoverText is queried every frame the chest is hovered; the
        /// offer check behind it touches the ZDO, hence the per-instance window below.</summary>
        private const float CacheSeconds = 0.5f;

        /// <summary>
        /// A single-entry cache: hovering another chest replaces it, and Unity instance ids tell
        /// chests apart.
        /// </summary>
        private static int _containerId;
        private static float _validUntil;
        private static bool _show;

        private static BepInEx.Configuration.KeyboardShortcut _hintKey;
        private static string _hint;

        private static void Postfix(Container __instance, ref string __result)
        {
            if (!ModSettings.AnyEditorPage || !ModSettings.ShowHoverHint.Value)
                return;
            Player player = Player.m_localPlayer;
            if (player == null)
                return;                   // main menu / mid-load
            if (!ShowFor(__instance, player))
                return;
            __result = __result + Hint();
        }

        /// <summary>Re-check the hover cache window first so the ZDO read runs at
        /// most once per chest per <see cref="CacheSeconds"/>.</summary>
        private static bool ShowFor(Container container, Player player)
        {
            int id = container.GetInstanceID();
            // Unscaled time, so the window keeps expiring while game time is paused or slowed.
            float now = UnityEngine.Time.unscaledTime;
            if (id == _containerId && now < _validUntil)
                return _show;

            ChestDecorator decor = container.GetComponent<ChestDecorator>();
            // DecorOpener.CanCustomize decides this too, so both agree without a shared
            // predicate
            bool show = decor != null && decor.CanBeDecorated
                && DecorOpener.CanCustomize(container, player);

            _containerId = id;
            _validUntil = now + CacheSeconds;
            _show = show;
            return show;
        }

        /// <summary>Blank line, yellow bracketed key, label; built only when the configured
        /// shortcut changes.</summary>
        private static string Hint()
        {
            BepInEx.Configuration.KeyboardShortcut key = ModSettings.Hotkey.Value;
            // KeyboardShortcut is compared by value, so the string is rebuilt only after a rebind.
            if (_hint == null || !key.Equals(_hintKey))
            {
                _hintKey = key;
                _hint = string.Format(
                    "\n[<color=yellow><b>{0}</b></color>] Decorate chest", key);
            }
            return _hint;
        }
    }
}
