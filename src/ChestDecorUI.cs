using System;
using System.Collections.Generic;
using ChestDecor.Ui;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using UnityEngine;
using UnityEngine.UIElements;

namespace ChestDecor
{
    /// <summary>
    /// The in-game editor window: one window onto one <see cref="ChestDecorator"/>, up to three pages
    /// (colours, attachments, position).
    ///
    /// The window itself lives in Core (<see cref="KyUi.Open"/>); this class owns:
    /// <list type="bullet">
    ///   <item>the <b>edit session</b> - opening begins one on the chest (<see cref="ChestDecorator.BeginEdit"/>),
    ///     closing ends it;</item>
    ///   <item>the <b>writer lock</b> - only one player edits a chest's decoration at a time (see below);</item>
    ///   <item>the <b>pages</b> - the views (ColorsView / AttachView / PositionView) are built in Core's
    ///     view toolkit, while what a click DOES stays in <see cref="ColorsPage"/> / AttachPage / PositionPage;</item>
    ///   <item>the <b>distance guard</b>.</item>
    /// </list>
    ///
    /// Closing - the X, Escape, walking off, the chest going - all leads to <see cref="Teardown"/>: the
    /// camera comes back, the edit session ends, the lock is released.
    ///
    /// === The lock ===
    ///
    /// When two clients edit the same chest, the last one to save would win and the first one's work
    /// would vanish without a word. The editor <b>heartbeats</b> <see cref="ChestDecorator.Heartbeat"/>
    /// in <see cref="Tick"/>; if that fails someone else has taken over, and the editor closes rather than
    /// save over them. Every write also goes through <see cref="CanWriteToChest"/> first.
    /// </summary>
    internal static class ChestDecorUI
    {
        /// <summary>The window's ID on the Core focus ring (<see cref="KyUi.Open"/>). One editor at a time.</summary>
        const string WindowId = "editor";

        // ===== View and Core window =====

        static ChestDecor.Ui.DecorWindowView _view;
        /// <summary>
        /// The Core window handle. Teardown clears it first, and OnWindowClosed treats null as
        /// "already torn down".
        /// </summary>
        static KyWindow _win;
        static ChestDecorator _decor;
        static float _nextBeat;
        static float _nextDistanceLog;
        /// <summary>
        /// Starts far in the past so that BlocksMenu is not true during the first frames of the
        /// game.
        /// </summary>
        static int _closedFrame = -100;

        /// <summary>The attachments as last saved on the chest.</summary>
        internal static List<ChestAttachment> SavedAtt = new List<ChestAttachment>();

        /// <summary>The live attachment list the pages edit.</summary>
        internal static List<ChestAttachment> WorkAtt = new List<ChestAttachment>();

        /// <summary>The chest being edited, or null when the window is closed.</summary>
        internal static ChestDecorator Decor => _decor;

        /// <summary>
        /// When there is no view, Colors is reported, so AttachPage.Tick stays idle.
        /// </summary>
        internal static ChestDecorTab Tab => _view != null ? (ChestDecorTab)_view.Tab : ChestDecorTab.Colors;
        public static bool IsOpen { get; private set; }

        /// <summary>
        /// True while other mods' key checks should be skipped so keys bound to the window's keys do
        /// not ALSO fire their action. It is the open state PLUS the first frame after closing, so the
        /// key that closed the window does not reach another mod's check later in that same frame.
        /// </summary>
        public static bool BlocksMenu => IsOpen || Time.frameCount <= _closedFrame + 1;

        internal static string T(string key) => Loc.T(key);

        /// <summary>Panel-local coordinates of the mouse, for the overlap check.</summary>
        static Vector2 PanelPoint(IPanel panel)
        {
            Vector3 m = Input.mousePosition;
            // Input uses a bottom-left origin and the panel a top-left one, so the y value is
            // flipped before conversion.
            return RuntimePanelUtils.ScreenToPanel(panel, new Vector2(m.x, Screen.height - m.y));
        }

        internal static bool PointerOverWindow()
        {
            if (!IsOpen || _view == null || _view.Window.panel == null)
            {
                return false;
            }

            return _view.Window.worldBound.Contains(PanelPoint(_view.Window.panel));
        }

        /// <summary>
        /// The element that currently has the UI's keyboard focus, if the window has a panel.
        /// </summary>
        static VisualElement Focused()
        {
            IPanel panel = _view?.Window.panel;
            return panel?.focusController?.focusedElement as VisualElement;
        }

        /// <summary>True while the keyboard is in a text box - keys must not reach the game.</summary>
        internal static bool IsTyping
        {
            get
            {
                if (!IsOpen)
                {
                    return false;
                }

                // Walks up from the focused element, so focus on a part inside a TextField still
                // counts as typing.
                VisualElement e = Focused();
                while (e != null)
                {
                    if (e is TextField)
                    {
                        return true;
                    }

                    e = e.parent;
                }

                return false;
            }
        }

        /// <summary>
        /// Releases the keyboard - called when a click lands outside the window, so gameplay is no
        /// longer typed into. Says whether the keyboard is free.
        /// </summary>
         internal static bool ReleaseTextFocus()
         {
             VisualElement e = Focused();
             if (e != null)
             {
                 e.Blur();
                 ModLog.Verbose("ChestDecorUI: text box lost the keyboard (click outside the window)");
             }

             // Re-read after Blur, so the result reports whether focus really left the text box.
             return !IsTyping;
         }

        /// <summary>
        /// Opens the editor for the given chest. Its edit lock must already be held by this player;
        /// otherwise the window refuses and says who holds it.
        /// </summary>
        public static void Open(ChestDecorator decor)
        {
            if (IsOpen)
            {
                // Any open editor is torn down first, releasing its lock and camera before another
                // chest is opened.
                Close();
            }

            if (KyUi.Root is null)
            {
                Toast("Chest Decor: UI is not available yet.");
                ModLog.Warn("ChestDecorUI: the Core UI root is missing - window not opened");
                return;
            }

            // Each page can be switched off in the settings; with none on there is nothing to show.
            bool[] pages = Functions.Pages(ModSettings.ColoursOn, ModSettings.AttachmentsOn);
            // Pages holds one flag per page, and FirstPage returns a negative value when none is
            // on.
            if (Functions.FirstPage(pages) < 0)
            {
                Toast("Chest Decor: colours and attachments are both switched off in the settings.");
                ModLog.Verbose("ChestDecorUI: no page is on ([Colours] / [Attachments] Enable off) - window not opened");
                return;
            }

            // Checked before any state is set, so a refusal leaves nothing to undo.
            if (!decor.HoldsLock())
            {
                // Another player holds the lock - two editors on one chest would race over the save.
                string holder = decor.LockHolderName();
                Toast((holder ?? "Another player") + " is already editing this chest.");
                ModLog.Verbose("ChestDecorUI: lock lost before opening (holder " + (holder ?? "?") + ")");
                return;
            }

            try
            {
                _decor = decor;
                // The first heartbeat is due two seconds after opening. Tick then repeats it every
                // two seconds.
                _nextBeat = Time.unscaledTime + 2f;

                // The attachments as last saved (comparing and cancelling), and the live list (what
                // the page edits). Both from the chest.
                SavedAtt = decor.LoadSavedAttachments();
                // A separate copy, so that editing WorkAtt never changes what is compared against
                // the chest.
                WorkAtt = ChestAttachment.CloneList(SavedAtt);

                // IsOpen is set only after the edit session has begun, so Close cannot run
                // Teardown on a half-opened window.
                decor.BeginEdit();
                IsOpen = true;

                // KyUi owns the window: it builds the surface through this callback, and when it
                // closes the window on its own (Escape) our teardown runs through OnWindowClosed.
                _win = KyUi.Open("com.kydldev.chestdecor", WindowId, () =>
                {
                    _view = new DecorWindowView(T, ChestName(), Close, OnTab, pages, ModSettings.CameraOn);
                    // Pages are indexed 0 Colours, 1 Attach, 2 Position. Only the enabled ones get
                    // a controller, while the others keep a null static.
                    if (pages[0])
                    {
                        ColorsPage.Open(decor, _view.Pages[0]);
                    }

                    if (pages[1])
                    {
                        AttachPage.Open(_view.Pages[1]);
                    }

                    if (pages[2])
                    {
                        PositionPage.Open(_view.Pages[2]);
                    }

                    return _view.Window;
                }, OnWindowClosed);
                if (_win == null)
                {
                    throw new InvalidOperationException("KyUi.Open refused the window");
                }

                // This is the last step, so an exception anywhere before it never leaves the free
                // camera running without a window.
                FreeCamera.Begin();
                ModLog.Verbose("ChestDecorUI: window opened for '" + decor.name + "' (" + decor.Slots.Count + " colour part(s), " + SavedAtt.Count + " attachment(s))");
            }
            catch (Exception e)
            {
                ModLog.Warn("Could not open the Chest Decor window: " + e);
                // _decor may not yet be set when the exception happens, so the chest is passed in
                // to make sure its session and lock are still released.
                Teardown(decor);
                Toast("Chest Decor: the window could not be opened.");
            }
        }

        /// <summary>Closes the editor and releases the lock. Safe to call more than once.</summary>
        public static void Close()
        {
            if (!IsOpen)
            {
                return;
            }

            Teardown(null);
        }

        /// <summary>
        /// Core tells us the window went away on its own (Escape). Run the same teardown - the free
        /// camera is handed back, the edit session ends, the lock is freed.
        /// </summary>
        static void OnWindowClosed()
        {
            // A null handle means Teardown already ran (it clears _win before closing the window),
            // so Core's callback from win.Close() does not tear down twice.
            if (_win == null)
            {
                return;
            }

            ModLog.Verbose("ChestDecorUI: Core closed the window (Escape)");
            Teardown(null);
        }

        static void Teardown(ChestDecorator fallback)
        {
            // Normally _decor is used. The fallback only covers an Open that failed before _decor
            // was assigned.
            ChestDecorator decor = _decor ?? fallback;
            IsOpen = false;
            // Recorded so BlocksMenu also swallows keys for the rest of this frame and the next.
            _closedFrame = Time.frameCount;

            // Hand the camera back BEFORE anything else - if a later step fails the player must still
            // be able to move away from the chest.
            try { FreeCamera.End(); }
            catch (Exception e) { ModLog.Warn("Releasing the camera failed: " + e.Message); }

            // Each step has its own try so that one failure never leaves the lock held or the
            // window on screen.
            try { if (decor != null) decor.EndEdit(); } // ends the session, restores the committed part colours
            catch (Exception e) { ModLog.Warn("Restoring chest visuals failed: " + e.Message); }

            try { if (decor != null) decor.Unlock(); }
            catch (Exception e) { ModLog.Warn("Releasing the chest failed: " + e.Message); }

             try
             {
                 // Without a Core window only the view needs taking out of the hierarchy.
                 KyWindow win = _win;
                 // Cleared before Close() so the OnWindowClosed callback that follows sees null
                 // and returns.
                 _win = null;
                 if (win != null)
                 {
                     win.Close();
                 }
                 else if (_view != null)
                 {
                     _view.Window.RemoveFromHierarchy();
                 }
             }
             catch (Exception e) { ModLog.Warn("Removing the window failed: " + e.Message); }
             _view = null;
            _decor = null;

            try { ColorsPage.Close(); AttachPage.Close(); PositionPage.Close(); }
            catch (Exception e) { ModLog.Warn("Clearing the pages failed: " + e.Message); }

            // New empty lists are used instead of clearing, so any holder of the old lists does
            // not see them emptied.
            SavedAtt = new List<ChestAttachment>();
            WorkAtt = new List<ChestAttachment>();

            ModLog.Verbose("ChestDecorUI: window closed, chest " + (decor != null ? "'" + decor.name + "' released" : "(none)") + ", Core windows still open: " + KyUi.AnyOpen);
        }

        /// <summary>Called every frame while open: keeps the distance and lock guards.</summary>
        public static void Tick()
        {
            if (!IsOpen)
            {
                return;
            }

            // A chest or view destroyed while the window was open ends the session here, not on
            // the next write.
            if (_view == null || _decor == null || Player.m_localPlayer == null)
            {
                ModLog.Verbose("ChestDecorUI: chest or player gone - closing");
                Close();
                return;
            }

            // Walking away from the chest closes the window past MaxWindowDistance.
            float dist = Vector3.Distance(Player.m_localPlayer.transform.position, _decor.transform.position);
            float maxDist = ModSettings.MaxWindowDistance.Value;

            // Periodic diagnostic, rate-limited.
            if (Time.unscaledTime >= _nextDistanceLog)
            {
                _nextDistanceLog = Time.unscaledTime + 5f;
                ModLog.Verbose("ChestDecorUI: open, player " + dist.ToString("0.0") + " m from the chest (closes beyond " + maxDist + " m), free camera "
                    + (ModSettings.CameraOn ? FreeCamera.IsArmed ? "armed" : "off" : "disabled in the config"));
            }

            // Checked before the heartbeat, so a player who has walked away is not given a renewed
            // lock.
            if (dist > maxDist)
            {
                ModLog.Verbose("ChestDecorUI: player walked away (" + dist.ToString("0.0") + " m > " + maxDist + " m) - closing");
                Close();
                return;
            }

            // Keep the lock alive and notice a take-over - checked every couple of seconds.
            if (Time.unscaledTime >= _nextBeat)
            {
                _nextBeat = Time.unscaledTime + 2f;
                // Besides detecting a take-over, this renews the lock. If Tick stops running, the
                // lock can lapse.
                if (!_decor.Heartbeat())
                {
                    Toast("Another player has taken over this chest. Unsaved changes were dropped.");
                    ModLog.Info("ChestDecorUI: editor lock taken over by another player - window closed, unsaved changes dropped");
                    Close();
                    return;
                }
            }

            // Runs last, only after the window has survived both guards this frame.
            AttachPage.Tick();
        }

        static void OnTab(int tab)
        {
            ModLog.Verbose("ChestDecorUI: tab " + (ChestDecorTab)tab);
            if (tab == (int)ChestDecorTab.Attach)
            {
                // The attach catalogue can have changed since the list was built - rebuild it on
                // entering the tab.
                AttachPage.RefreshList();
                return;
            }

            if (tab == (int)ChestDecorTab.Position)
            {
                PositionPage.Refresh();
                return;
            }

            ColorsPage.Refresh();
        }

        /// <summary>
        /// True if it is still safe to write to the chest right now - the lock is held, or could be
        /// re-taken. On failure the window is closed and told why - every modifying action runs through
        /// here (changing attachments, saving colours / position).
        /// </summary>
        internal static bool CanWriteToChest()
        {
            if (_decor != null)
            {
                // A lapsed lock can be re-taken by a heartbeat.
                if (_decor.HoldsLock() || (_decor.Heartbeat() && _decor.HoldsLock()))
                {
                    return _decor.HoldsLock();
                }
            }

            string holder = _decor != null ? _decor.LockHolderName() : null;
            Toast(holder != null ? holder + " has taken over this chest." : "You are no longer editing this chest.");
            ModLog.Info("ChestDecorUI: write refused - lock held by " + (holder ?? "nobody"));
            // Any failure closes the editor. The return is then false, because Close has just
            // cleared IsOpen.
            Close();
            return IsOpen;
        }

        /// <summary>
        /// Is the attach list on the chest still the one this window read when it was opened (or last
        /// refreshed)? Every attachment change asks this first, because another client can have
        /// changed the list meanwhile and acting on the old one would erase or duplicate theirs. If it
        /// HAS changed, the window adopts the new list, says so, and the action does not happen.
        /// </summary>
        private static bool AttachmentsUnchanged()
        {
            List<ChestAttachment> onChest = _decor.LoadSavedAttachments();
            // The known list is put through the same serialize and parse round trip that data read
            // from the chest goes through, so both sides are compared in the same form.
            List<ChestAttachment> known = ChestAttachment.Parse(ChestAttachment.Serialize(SavedAtt), 8);
            bool same = ChestAttachment.Same(onChest, known);
            if (!same)
            {
                ModLog.Warn("ChestDecorUI: attachments on the chest changed behind the window ("
                    + known.Count + " -> " + onChest.Count + ") - reloaded, action cancelled");

                // On a mismatch the window takes the chest's list as both saved and working, which
                // drops any unsaved attachment edits.
                SavedAtt = onChest;
                WorkAtt = ChestAttachment.CloneList(onChest);
                _decor.ShowAttachments(WorkAtt);

                // Only the cheap row refresh here.
                AttachPage.RefreshRows();
                PositionPage.Refresh();
                Toast("The chest was changed by someone else. The list was reloaded; nothing was done.");
            }

            return same;
        }

        /// <summary>
        /// Write access AND an unchanged attach list on the chest - the up-front gate of the
        /// attachment actions.
        /// </summary>
        internal static bool CanChangeAttachments() => CanWriteToChest() && AttachmentsUnchanged();

        static string ChestName()
        {
            string name = _decor != null && _decor.Container != null ? _decor.Container.m_name : "";
            if (string.IsNullOrEmpty(name))
            {
                return "Chest";
            }

            // Before the game's localisation exists, the raw name is shown.
            return Localization.instance != null ? Localization.instance.Localize(name) : name;
        }

        /// <summary>A centre-screen message - the game's own way of saying something happened.</summary>
        internal static void Toast(string message)
        {
            ModLog.Verbose("Toast: " + message);
            if (MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, message);
            }
        }

        /// <summary>
        /// Called when the item catalogue (<see cref="AttachCatalog"/>) finishes its build. An open
        /// window rebuilds its attachment list.
        /// </summary>
        internal static void CatalogChanged()
        {
            if (!IsOpen)
            {
                return;
            }

            AttachPage.RefreshList();
        }

        /// <summary>
        /// Called after a setting that the attach list or position page reads was changed, so an open
        /// window rebuilds them. While the window is closed this is a no-op - those values are read
        /// fresh on the next open.
        /// </summary>
        internal static void SettingsChanged(string what)
        {
            if (!IsOpen)
            {
                return;
            }

            ModLog.Verbose("ChestDecorUI: '" + what + "' changed - open window refreshed");
            AttachPage.RefreshList();
            PositionPage.Refresh();
        }
    }
}
