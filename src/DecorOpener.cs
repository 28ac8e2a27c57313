using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace ChestDecor
{
    /// <summary>
    /// Opens the editor window on the chest the player is looking at when the hotkey is pressed.
    /// The chest's edit lock is taken first, and it is released again whenever the window does not
    /// open after all.
    /// </summary>
    internal static class DecorOpener
    {
        /// <summary>
        /// Both methods are looked up by name through reflection once, and either may be null;
        /// every use checks for null and has a fallback.
        /// </summary>
        private static readonly System.Reflection.MethodInfo CheckAccessMethod = AccessTools.Method(typeof(Container), "CheckAccess");
        private static readonly System.Reflection.MethodInfo TakeInputMethod = AccessTools.Method(typeof(Player), "TakeInput", System.Type.EmptyTypes);

        /// <summary>The chest whose window is about to open.</summary>
        private static ChestDecorator _pending;

        /// <summary>From when on the pending chest may be opened.</summary>
        private static float _pendingAt;

        /// <summary>How long the lock is given to settle when somebody else could be taking it.</summary>
        private const float LockConfirmSeconds = 0.5f;

        /// <summary>The instance id of the current world's scene, 0 when there is none.</summary>
        private static int _worldId;

        /// <summary>The clock step, once every frame. True while a chest window is open.</summary>
        internal static bool Tick()
        {
            // While the window is open, the frame goes to the window alone, so the hotkey is not
            // read and a second chest cannot be opened.
            if (ChestDecorUI.IsOpen)
            {
                ChestDecorUI.Tick();
                return ChestDecorUI.IsOpen;
            }
            // A chest waiting for its lock to settle blocks new hotkey presses until it has either
            // opened or been refused.
            if (_pending != null)
            {
                if (Time.unscaledTime >= _pendingAt) FinishOpen();
                return ChestDecorUI.IsOpen;
            }

            Player player = Player.m_localPlayer;
            // The hotkey is read only on the frame it goes down, so holding it does not retry the
            // opening every frame.
            if (player == null || ModSettings.Hotkey == null || !ModSettings.Hotkey.Value.IsDown()) return ChestDecorUI.IsOpen;
            ModLog.Verbose("DecorOpener: hotkey " + ModSettings.Hotkey.Value + " pressed");

            if (!PlayerCanAct(player))
            {
                ModLog.Verbose("DecorOpener: the player can't act right now (menu, chat, inventory) - ignored");
                return ChestDecorUI.IsOpen;
            }
            // With both editor pages switched off the window would have nothing to show, so it is
            // refused before any lock is taken.
            if (!ModSettings.AnyEditorPage) return Refuse("Chest Decor: colours and attachments are both switched off in the settings.", "[Colours] and [Attachments] Enable are both off");

            Container container = GetLookedAtContainer(player);
            if (container == null) return Refuse("Look at a chest to customize it.", "nothing looked at is a container");

            ChestDecorator decor = container.GetComponent<ChestDecorator>();
            if (decor == null) return Refuse("This chest can't be customized.", "'" + container.name + "' has no ChestDecorator");
            if (!decor.CanBeDecorated) return Refuse("Only chests built by players can be customized.", "'" + container.name + "' was not built by a player");
            // Access is checked before the lock, so a player without access never holds the
            // chest's lock even briefly.
            if (!CanCustomize(container, player)) return Refuse("You don't have access to this chest.", "no access to '" + container.name + "'");

            string who;
            ChestDecorator.LockResult result = decor.TryLock(player, out who);
            ModLog.Verbose("DecorOpener: lock on '" + container.name + "' -> " + result + (who != null ? " (holder " + who + ")" : ""));
            if (result == ChestDecorator.LockResult.Busy) return Refuse(who + " is already editing this chest.", "busy");
            if (result == ChestDecorator.LockResult.Unavailable) return Refuse("This chest can't be customized right now.", "lock unavailable");

            // From here on the lock is held, and every path through FinishOpen either opens the
            // window or releases it.
            _pending = decor;
            // Alone in the world there is nobody who could be taking the lock, so the window opens
            // right away. The short confirmation wait is only for when somebody else could have won.
            bool soloWorld = AloneInWorld();
            _pendingAt = Time.unscaledTime + (soloWorld ? 0f : LockConfirmSeconds);
            ModLog.Verbose("DecorOpener: lock taken, window opens in " + (soloWorld ? 0f : LockConfirmSeconds) + " s" + (soloWorld ? " (alone in the world)" : " (lock settles first)"));
            // With no wait the window opens on this same frame instead of the next Tick.
            if (_pendingAt <= Time.unscaledTime) FinishOpen();
            return ChestDecorUI.IsOpen;
        }

        private static bool Refuse(string toast, string why)
        {
            ModLog.Verbose("DecorOpener: not opened - " + why);
            ChestDecorUI.Toast(toast);
            return ChestDecorUI.IsOpen;
        }

        /// <summary>True when this player is the only one in the world.</summary>
        private static bool AloneInWorld()
        {
            try
            {
                // Only a server with no peer connections counts as alone; a client always waits
                // for the lock to settle.
                return ZNet.instance != null && ZNet.instance.IsServer() && ZNet.instance.GetPeerConnections() == 0;
            }
            catch (System.NullReferenceException ex)
            {
                ModLog.Verbose("DecorOpener: peer count not readable (" + ex.Message + ") - waiting for the lock");
                // When the peer count can't be read but a network instance exists, the wait is
                // kept to be on the safe side.
                return ZNet.instance == null;
            }
        }

        /// <summary>Opens the window when the lock has settled.</summary>
        private static void FinishOpen()
        {
            ChestDecorator decor = _pending;
            // The pending chest is cleared first, so the opening runs once even if a later step
            // returns early.
            _pending = null;
            if (decor == null) { ModLog.Verbose("DecorOpener: the chest is gone before the window opened"); return; }
            if (Player.m_localPlayer == null) { decor.Unlock(); ModLog.Verbose("DecorOpener: no local player any more - lock released"); return; }
            // The lock is checked again after the wait, because another player's claim may have
            // replaced this one in the meantime.
            if (!decor.HoldsLock())
            {
                // Another player won it after all. Back off and say so.
                string who = decor.LockHolderName();
                decor.Unlock();
                Refuse((who ?? "Another player") + " is already editing this chest.", "lost the lock race to " + (who ?? "?"));
                return;
            }
            ChestDecorUI.Open(decor);
            if (!ChestDecorUI.IsOpen)
            {
                // The window could not be built. Do not keep the chest locked for nobody.
                decor.Unlock();
                ModLog.Warn("DecorOpener: the window could not be built - chest lock released");
            }
        }

        /// <summary>Clears the texture caches when a world has been left. True when they were cleared.</summary>
        internal static bool WatchWorld()
        {
            ZNetScene scene = ZNetScene.instance;
            int id = scene != null ? scene.GetInstanceID() : 0;
            if (id == _worldId) return false;
            // The very first world seen only records its id; the caches are cleared only when a
            // world that was already known changes.
            bool hadWorld = _worldId != 0;
            ModLog.Verbose("DecorOpener: world changed (scene id " + _worldId + " -> " + id + ")");
            _worldId = id;
            if (!hadWorld) return false;

            try
            {
                NeutralTextures.Clear();
                ZoneMap.Clear();
                ModLog.Verbose("DecorOpener: texture caches cleared after leaving a world");
                return id == _worldId;
            }
            catch (System.Exception ex)
            {
                ModLog.Warn("Clearing the texture caches after leaving a world failed: " + ex.Message);
                return id != _worldId;
            }
        }

        /// <summary>Called when the plugin is shut down. Closes the window and releases every lock.</summary>
        internal static bool Shutdown()
        {
            // A lock taken but not yet turned into an open window would otherwise stay held after
            // the plugin is gone.
            if (_pending != null) { _pending.Unlock(); _pending = null; }
            ChestDecorUI.Close();
            return _pending == null && !ChestDecorUI.IsOpen;
        }

        /// <summary>True when the player takes input, so no menu, chat or inventory is in the way.</summary>
        private static bool PlayerCanAct(Player player)
        {
            if (TakeInputMethod != null)
            {
                try { return (bool)TakeInputMethod.Invoke(player, null); }
                catch (System.Reflection.TargetInvocationException ex) { ModLog.Verbose("DecorOpener: TakeInput check failed: " + ex.InnerException?.Message); }
            }
            // When TakeInput can't be used, only an open chat blocks the hotkey; menus and the
            // inventory are not detected here.
            if (Chat.instance != null) return !Chat.instance.HasFocus();
            return true;
        }

        /// <summary>The container currently looked at, or null. The hover object may be a part of it.</summary>
        internal static Container GetLookedAtContainer(Player player)
        {
            GameObject looked = player.GetHoverObject();
            if (looked == null) return null;
            // The parent search lets the hotkey work while the player looks at a child object of
            // the chest.
            return looked.GetComponentInParent<Container>();
        }

        /// <summary>True when the player may customize this chest. Without the access setting every chest counts.</summary>
        internal static bool CanCustomize(Container container, Player player)
        {
            if (!ModSettings.RequireAccess.Value) return container != null;
            if (CheckAccessMethod != null)
            {
                // A refusal from the container's own check is final; when that check throws, the
                // decision falls through to the ward check.
                try { if (!(bool)CheckAccessMethod.Invoke(container, new object[] { player.GetPlayerID() })) return container == null; }
                catch (System.Reflection.TargetInvocationException ex) { ModLog.Verbose("DecorOpener: container access check failed: " + ex.InnerException?.Message); }
            }
            // This ward check also decides whenever CheckAccess could not be found by reflection.
            return PrivateArea.CheckAccess(container.transform.position, 0f, false, false);
        }
    }
}
