/*
 * Decides when the chest editor window may open and keeps the open window ticking once a frame.
 * Tick either updates the open window, finishes a pending open, or, on the hotkey, runs TryOpen.
 * TryOpen picks the looked-at chest through RefusalOf and CanCustomize, then Claim takes the edit
 * lock and parks the chest in _pending. FinishOpen opens the window after a pause (none when this
 * instance is a server with no ready peers), checking the lock is still held and releasing it on
 * every failure path. WatchWorld separately clears the texture and mesh caches when the world
 * changes.
 */
using System.Linq;
using System.Reflection;
using ChestDecor.Configuration;
using ChestDecor.Core;
using ChestDecor.Features.Colours.Infrastructure;
using ChestDecor.Features.Decoration.Infrastructure;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace ChestDecor.Presentation.Editor
{
    /// <summary>
    /// Opens and closes the customisation window. Tick() and WatchWorld() run once a frame.
    /// </summary>
    static class DecorOpener
    {
        /// <summary>A moment for the lock to settle before the window opens - in worlds with other players.</summary>
        const float LockConfirmSeconds = 0.5f;
        // A chest with the lock taken but the window not open yet.
        static ChestDecorator _pending;
        /// <summary>
        /// Unscaled time at which FinishOpen may run for _pending, so the pause runs even while
        /// game time is slowed or stopped.
        /// </summary>
        static float _pendingAt;
        /// <summary>
        /// Instance ID of the last ZNetScene seen, 0 when there was none; WatchWorld compares
        /// against it.
        /// </summary>
        static int   _worldId;

        /// <summary>Once per frame: ticks the open window, opens a pending one, or reacts to the hotkey.</summary>
        internal static bool Tick()
        {
            // Only one branch runs per frame: the hotkey is not read while a window is open or an
            // open is pending, so a second chest can't be claimed meanwhile.
            if (ChestDecorUI.IsOpen)
            {
                ChestDecorUI.Tick();
            }
            else if (_pending != null)
            {
                // Example: Claim at unscaled time 10.0 in a shared world sets _pendingAt to 10.5,
                // and the first frame at or after 10.5 opens the window.
                if (Time.unscaledTime >= _pendingAt) FinishOpen();
            }
            else
            {
                Player player;
                if (HotkeyPressed(out player)) TryOpen(player);
            }
            var result = ChestDecorUI.IsOpen;
            if (RuleLog.IsOn()) ModLog.Every("DecorOpener.Tick", RuleLog.StatusSeconds, "DecorOpener.Tick: returns " + result + " - pending " + (_pending != null).ToString());
            return result;
        }

        static bool HotkeyPressed(out Player player)
        {
            // Pressed is false without a local player or a configured hotkey, so callers can use
            // the returned player without a null check.
            player = Player.m_localPlayer;
            var pressed = player != null && ModSettings.Hotkey != null
                          && (ModSettings.Hotkey.Value.IsDown() || ModSettings.DecorPad.Down());
            if (pressed) ModLog.Verbose("DecorOpener: hotkey " + ModSettings.Hotkey.Value + " pressed");
            if (RuleLog.IsOn()) ModLog.Every("DecorOpener.HotkeyPressed", RuleLog.StatusSeconds, "DecorOpener.HotkeyPressed: returns " + pressed + " - player " + (player != null).ToString());
            return pressed;
        }

        static void TryOpen(Player player)
        {
            // Decided first, claimed after: a refused look (no known chest) must not take - or drop - the lock.
            ChestDecorator target = null;
            // If the player can't act, target stays null and no lock is touched at all.
            if (!PlayerCanAct(player))
                ModLog.Verbose("DecorOpener: the player can't act right now (menu, chat, inventory) - ignored (window "
                               + "open=" + ChestDecorUI.IsOpen + ")");
            else
                target = DecoratorToOpen(player);
            // Only a chest that passed every refusal check gets to Claim, so a refused look never
            // takes or drops a lock.
            if (target != null) Claim(target, player);
            ModLog.Verbose("DecorOpener.TryOpen: chest " + (target != null ? target.name : "<none>"));
        }

        /// <summary>The look-at editor target: the looked-at container with access, else none (refused).</summary>
        static ChestDecorator DecoratorToOpen(Player player)
        {
            // With both editor pages switched off the crosshair isn't even read, and RefusalOf
            // reports the settings reason first.
            var container = ModSettings.AnyEditorPage ? GetLookedAtContainer(player) : null;
            var decorator = container != null ? container.GetComponent<ChestDecorator>() : null;

            string why;
            // The checks run in a fixed order and the first failing one wins; for example, a chest
            // without ChestDecorator gets "can't be customized" before access is looked at.
            var refusal = RefusalOf(container, decorator, player, out why);
            if (refusal != null)
            {
                Refuse(refusal, why);
                decorator = null;
            }
            if (RuleLog.IsOn()) ModLog.Every("DecorOpener.DecoratorToOpen", RuleLog.StatusSeconds, "DecorOpener.DecoratorToOpen: returns " + decorator + " - refused: " + (why ?? "no"));
            return decorator;
        }

        /// <summary>Why the chest can't be opened - null when it may.</summary>
        static string RefusalOf(Container container, ChestDecorator decorator, Player player, out string why)
        {
            string refusal;
            if (!ModSettings.AnyEditorPage)                    { refusal = "Chest Decor: colours and attachments are both switched off in the settings."; why = "[Colours] and [Attachments] Enable are both off"; }
            else if (container == null)                        { refusal = "Look at a chest to customize it."; why = "nothing looked at is a container"; }
            else if (decorator == null)                        { refusal = "This chest can't be customized."; why = "'" + container.name + "' has no ChestDecorator"; }
            else if (!decorator.CanBeDecorated)                { refusal = "Only chests built by players can be customized."; why = "'" + container.name + "' was not built by a player"; }
            else if (!CanCustomize(container, player))         { refusal = "You don't have access to this chest."; why = "no access to '" + container.name + "'"; }
            else                                               { refusal = null; why = null; }
            if (RuleLog.IsOn()) ModLog.Every("DecorOpener.RefusalOf", RuleLog.StatusSeconds, "DecorOpener.RefusalOf: returns " + (refusal ?? "null") + " - " + (why ?? "may open"));
            return refusal;
        }

        /// <summary>
        /// Claims the editor lock. The window is not opened then - see FinishOpen. In a world with other
        /// players a pause first lets the lock settle before the window opens.
        /// </summary>
        static void Claim(ChestDecorator decorator, Player player)
        {
            // Busy and Unavailable are refused; any other result is taken as a lock held by this
            // player.
            var attempt = decorator.TryLock(player);
            var locked = attempt.Result;
            var holder = attempt.Holder;
            ModLog.Verbose("DecorOpener: lock on '" + decorator.name + "' -> " + locked
                           + (holder != null ? " (holder " + holder + ")" : ""));
            if (locked == ChestDecorator.LockResult.Busy)
            {
                Refuse((holder ?? "Another player") + " is already editing this chest.", "busy");
                return;
            }
            if (locked == ChestDecorator.LockResult.Unavailable)
            {
                Refuse("This chest can't be customized right now.", "lock unavailable");
                return;
            }
            _pending = decorator;
            // A client or a world with no ZNet is never counted as alone, so it always waits
            // LockConfirmSeconds.
            var solo = AloneInWorld();
            _pendingAt = Time.unscaledTime + (solo ? 0f : LockConfirmSeconds);
            ModLog.Verbose("DecorOpener: lock taken, window opens in " + (solo ? 0f : LockConfirmSeconds) + " s"
                           + (solo ? " (alone in the world)" : " (lock settles first)"));
            // When alone, _pendingAt equals the current time, so the window opens within this same
            // call instead of on the next frame.
            if (_pendingAt <= Time.unscaledTime) FinishOpen();
        }

        /// <summary>
        /// Callers ignore the returned open state; the toast and the log line are what matter.
        /// </summary>
        static bool Refuse(string toast, string why)
        {
            ModLog.Verbose("DecorOpener: not opened - " + why);
            ChestDecorUI.Toast(toast);
            var open = ChestDecorUI.IsOpen;
            if (RuleLog.IsOn()) ModLog.Every("DecorOpener.Refuse:73", RuleLog.StatusSeconds, "DecorOpener.Refuse: returns " + open);
            return open;
        }

        static bool AloneInWorld()
        {
            var znet = ZNet.instance;
            var peers = znet != null && znet.IsServer() ? znet.GetPeers() : null;
            // Solo needs a known peer list with no ready peer; an empty list counts as alone.
            var solo = peers != null && !peers.Any(peer => peer != null && peer.IsReady());
            if (RuleLog.IsOn()) ModLog.Every("DecorOpener.AloneInWorld:result", RuleLog.StatusSeconds, "DecorOpener.AloneInWorld: returns " + solo + " (peer list " + (peers != null ? peers.Count : -1) + ")");
            return solo;
        }

        static void FinishOpen()
        {
            // _pending is cleared before any check, so every return below leaves no chest pending
            // and Tick goes back to reading the hotkey.
            var decorator = _pending;
            _pending = null;
            if (decorator == null)
            {
                ModLog.Verbose("DecorOpener: the chest is gone before the window opened (pending=" + (_pending != null) + ")");
                return;
            }
            if (Player.m_localPlayer == null)
            {
                decorator.Unlock();
                ModLog.Verbose("DecorOpener: no local player any more - lock released (chest=" + decorator.name + ")");
                return;
            }
            // During the confirm pause another client's claim may have replaced ours; the stale
            // local lock is still released before the refusal toast.
            if (!decorator.HoldsLock()) // another player won the lock while the confirm pause ran
            {
                var holder = decorator.LockHolderName();
                decorator.Unlock();
                Refuse((holder ?? "Another player") + " is already editing this chest.", "lost the lock race to " + (holder ?? "?"));
                if (RuleLog.IsOn()) ModLog.Every("DecorOpener.FinishOpen:95", RuleLog.StatusSeconds, "DecorOpener.FinishOpen: returns - lock held by " + (holder ?? "nobody"));
                return;
            }
            ChestDecorUI.Open(decorator);
            // Open can leave the window closed, so the lock is released here rather than kept by a
            // chest with no editor.
            if (!ChestDecorUI.IsOpen)
            {
                decorator.Unlock();
                ModLog.Warn("DecorOpener: the window could not be built - chest lock released (chest=" + decorator.name + ")");
            }
        }

        /// <summary>
        /// Clears the texture and mesh caches when the world changes. Call once a frame.
        /// </summary>
        internal static bool WatchWorld()
        {
            var scene = ZNetScene.instance;
            // Without a scene the ID is 0, so leaving a world reads as a change back to 0.
            var id = scene != null ? scene.GetInstanceID() : 0;
            if (id == _worldId) { if (RuleLog.IsOn()) ModLog.Every("DecorOpener.WatchWorld:110", RuleLog.StatusSeconds, "DecorOpener.WatchWorld: returns false - when id == _worldId: id=" + id + ", _worldId=" + _worldId); return false; }

            // Example: 0 -> 1234 on first entry only records the baseline; 1234 -> 0 on leaving
            // has hadWorld true and clears the caches.
            var hadWorld = _worldId != 0;
            ModLog.Verbose("DecorOpener: world changed (scene id " + _worldId + " -> " + id + ")");
            _worldId = id;
            if (!hadWorld) { if (RuleLog.IsOn()) ModLog.Every("DecorOpener.WatchWorld:114", RuleLog.StatusSeconds, "DecorOpener.WatchWorld: returns false - when !hadWorld: hadWorld=" + hadWorld); return false; } // the first one just sets the baseline

            try
            {
                NeutralTextures.Clear();
                ZoneMap.Clear();
                GeometryParts.Clear();
                ModLog.Verbose("DecorOpener: texture and mesh caches cleared after leaving a world"
                               + " (scene id " + _worldId + ")");
                // _worldId was just set to id, so this returns true once all three caches are
                // cleared.
                return id == _worldId;
            }
            catch (System.Exception e)
            {
                ModLog.Warn("Clearing the texture caches after leaving a world failed: " + e.Message);
                return false;
            }
        }

        /// <summary>Closes the window and drops the pending chest, releasing its lock.</summary>
        internal static bool Shutdown()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("DecorOpener.Shutdown: pending chest=" + (_pending != null) + ", window open=" + ChestDecorUI.IsOpen);
            // The pending chest's lock is released before the reference is dropped; otherwise
            // nothing left would release it.
            if (_pending != null)
            {
                _pending.Unlock(); // the editor lock goes with the chest
                _pending = null;
            }
            ChestDecorUI.Close();
            var done = _pending == null && !ChestDecorUI.IsOpen;
            if (RuleLog.IsOn()) ModLog.Verbose("DecorOpener.Shutdown: returns " + done);
            return done;
        }

        static bool PlayerCanAct(Player player)
        {
            // Prefers the game's own TakeInput check found by reflection; when it is missing or
            // throws, only chat focus is checked.
            if (TakeInputMethod != null)
            {
                try
                {
                    var canAct = (bool)TakeInputMethod.Invoke(player, null);
                    if (RuleLog.IsOn()) ModLog.Every("DecorOpener.PlayerCanAct:132", RuleLog.StatusSeconds, "DecorOpener.PlayerCanAct: returns " + canAct);
                    return canAct;
                }
                catch (TargetInvocationException e)
                { ModLog.Verbose("DecorOpener: TakeInput check failed: " + (e.InnerException?.Message)); }
            }
            var inChat = Chat.instance != null && Chat.instance.HasFocus();
            if (RuleLog.IsOn()) ModLog.Every("DecorOpener.PlayerCanAct:136", RuleLog.StatusSeconds, "DecorOpener.PlayerCanAct: returns " + !inChat);
            return !inChat;
        }

        /// <summary>The Container under the player's crosshair, or null.</summary>
        internal static Container GetLookedAtContainer(Player player)
        {
            if (RuleLog.IsOn()) ModLog.Every("DecorOpener.GetLookedAtContainer", RuleLog.StatusSeconds, "DecorOpener.GetLookedAtContainer(player=" + player + ")");
            var hover = player.GetHoverObject();
            // GetComponentInParent also finds the container when the crosshair is on a child
            // object of the chest.
            var container = hover != null ? hover.GetComponentInParent<Container>() : null;
            if (RuleLog.IsOn()) ModLog.Every("DecorOpener.GetLookedAtContainer:143", RuleLog.StatusSeconds, "DecorOpener.GetLookedAtContainer: returns " + container);
            return container;
        }

        /// <summary>
        /// Both lookups run once when the class is first used; a null result makes the callers use
        /// their fallbacks.
        /// </summary>
        static readonly MethodInfo CheckAccessMethod =
            AccessTools.Method(typeof(Container), "CheckAccess", null, null);

        static readonly MethodInfo TakeInputMethod =
            AccessTools.Method(typeof(Player), "TakeInput", System.Type.EmptyTypes, null);

        /// <summary>Whether the player may customise this chest.</summary>
        internal static bool CanCustomize(Container container, Player player)
        {
            // With RequireAccess off, any existing container is allowed and neither container nor
            // ward access is asked.
            if (!ModSettings.RequireAccess.Value)
            {
                var result = container != null;
                if (RuleLog.IsOn()) ModLog.Every("DecorOpener.CanCustomize:149", RuleLog.StatusSeconds, "DecorOpener.CanCustomize: returns " + result);
                return result;
            }
            var asContainer = ContainerAccess(container, player);
            var noChest = container == null;
            // A container that answers false gives false, because the caller's container is never
            // null; a true or unknown answer defers to the PrivateArea ward check at the chest's
            // position.
            var allowed = asContainer == false
                              ? noChest // the container refused: no access
                              : PrivateArea.CheckAccess(container.transform.position, 0f, false, false);
            if (RuleLog.IsOn()) ModLog.Every("DecorOpener.CanCustomize:result", RuleLog.StatusSeconds, "DecorOpener.CanCustomize: returns " + allowed + " (container access " + (asContainer == null ? "unknown" : asContainer.ToString()) + ")");
            return allowed;
        }

        /// <summary>The container's own answer, or null when that can't be asked.</summary>
        static bool? ContainerAccess(Container container, Player player)
        {
            bool? result = null;
            if (CheckAccessMethod != null)
            {
                // A TargetInvocationException leaves the answer null (unknown), which CanCustomize
                // treats like a yes from the container.
                try { result = (bool)CheckAccessMethod.Invoke(container, new object[] { player.GetPlayerID() }); }
                catch (TargetInvocationException e)
                { ModLog.Verbose("DecorOpener: container access check failed: " + (e.InnerException?.Message)); }
            }
            ModLog.Verbose("DecorOpener.ContainerAccess: returns " + (result.HasValue ? result.ToString() : "null"));
            return result;
        }
    }
}
