/*
 * Runs one chest-recolouring editor window at a time. Open checks the preconditions, loads the
 * chest's saved attachments, begins the chest's edit and asks the launcher to build the window
 * through BuildWindow, which gives each enabled page its body. Tick runs every frame and closes
 * the window once the guards report a reason. Close, the launcher's close callback and a failed
 * open all end in Teardown, which releases the camera, the chest and the pages in a fixed order.
 * ColorsPage reads the chest through the shared Decor property and keeps a saved and a working
 * colour set for each open, applying the working set to the chest on preview and writing it to the
 * chest on save.
 */
using System;
using System.Collections.Generic;
using ChestDecor.Core;
using ChestDecor.Features.Attachments.Infrastructure;
using ChestDecor.Features.Camera.Infrastructure;
using ChestDecor.Features.Colours.Infrastructure;
using ChestDecor.Features.Decoration.Infrastructure;
using ChestDecor.Ui;
using ChestDecor.Configuration;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using UnityEngine;
using UnityEngine.UIElements;

namespace ChestDecor.Presentation.Editor
{
    /// <summary>
    /// The customize-chest window and the pages inside it.
    /// The window itself is one <see cref="KydlCore"/> window - the launcher owns the panel, so
    /// this class opens the window for one <see cref="ChestDecorator"/>, takes the chest's edit
    /// lock, builds the three page bodies through <see cref="DecorWindowView"/> and wires them to
    /// the pages. The window is made from scratch every time, and closing it puts the chest's
    /// visuals and its lock back.
    /// </summary>
    internal static class ChestDecorUI
    {
        /// <summary>
        /// The window's declared id, stated once. <see cref="Open"/> registers the window under
        /// this id.
        /// </summary>
        private const string WindowId = "editor";

        /// <summary>
        /// The one open customize-chest window, or <c>null</c> while it is closed. The launcher's
        /// close reaches <see cref="OnWindowClosed"/>, so Teardown runs whichever way it closes.
        /// </summary>
        private static KyWindow _win;
        /// <summary>
        /// The live customize-chest window handles (window, pages), or <c>null</c> while it is closed.
        /// </summary>
        internal static DecorWindowView WindowView { get; set; }

        /// <summary>Unscaled deadline of the next lock-heartbeat check of the open window.</summary>
        internal static float NextBeatAt { get; set; }

        /// <summary>Seconds between two distance lines of the open window's log trail.</summary>
        internal const float DistanceLogSeconds = 5f;

        /// <summary>Unscaled end time of the open window's next distance line.</summary>
        internal static float NextDistanceLogAt { get; set; }

        /// <summary>The chest the open window edits, or <c>null</c> while it is closed.</summary>
        internal static ChestDecorator Decor { get; private set; }

        /// <summary>
        /// The tab of the open window, or <see cref="ChestDecorTab.Colors"/> while it is closed.
        /// </summary>
        internal static ChestDecorTab Tab
        {
            // The view stores its tab as an int, so it is cast to the enum here; with no view the
            // Colours tab is reported.
            get { return WindowView == null ? ChestDecorTab.Colors : (ChestDecorTab)WindowView.Tab; }
        }

        /// <summary>
        /// Whether the customize-chest window is currently open.
        /// </summary>
        internal static bool IsOpen { get; private set; }

        /// <summary>
        /// The attachments saved on the chest when the window opened.
        /// </summary>
        internal static List<ChestAttachment> SavedAtt { get; set; } = new List<ChestAttachment>();

        /// <summary>
        /// The working copy of the attachments the open window edits.
        /// </summary>
        internal static List<ChestAttachment> WorkAtt { get; set; } = new List<ChestAttachment>();

        /// <summary>
        /// True while the customize-chest window is open, or within the frame after it closes.
        /// </summary>
        internal static bool BlocksMenu
        {
            // _closedFrame starts at -100, so before any close the frame test is false. After a
            // close on frame 500, frames 500 and 501 both report true, which keeps the same input
            // from reaching the menu in the frame right after closing.
            get { return IsOpen || Time.frameCount <= _closedFrame + 1; }
        }

        /// <summary>
        /// True while the player is typing into a text field of the open window - answers from the
        /// focused element (<see cref="EditorPointer"/>) and its parents.
        /// </summary>
        internal static bool IsTyping
        {
            get
            {
                if (!IsOpen) return false;
                // The walk goes up through the parents, so focus on an element nested inside a
                // TextField still counts as typing; a null focus leaves the loop at once and
                // answers false.
                VisualElement f = EditorPointer.Focused();
                while (f != null)
                {
                    if (f is TextField) return true;
                    f = f.parent;
                }
                return false;
            }
        }

        /// <summary> Looks a key up in the language file. </summary>
        internal static string T(string key)
        {
            // The key is looked up first, and the result is logged only while RuleLog is on.
            string value = Loc.T(key);
            if (RuleLog.IsOn()) ModLog.Every("ChestDecorUI.T:69", RuleLog.StatusSeconds, $"ChestDecorUI.T: returns {value}");
            return value;
        }

        /// <summary> Opens the customize-chest window for this chest - a no-op when it refuses (<see cref="CanOpen"/>). </summary>
        internal static void Open(ChestDecorator decor)
        {
            // Opening while a window is already open tears the old one down first, so the previous
            // chest's edit ends and its lock is released before the new chest is checked.
            if (IsOpen) Close();
            // CanOpen has already shown the player a toast on refusal, so the refusal here is only
            // logged.
            if (!CanOpen(decor, out bool[] pages))
            {
                ModLog.Verbose($"ChestDecorUI.Open: returns - not opened for '{decor.name}'");
                return;
            }

            try
            {
                // Decor is set before the launcher builds the window because the pages read the
                // chest through ChestDecorUI.Decor rather than through the decor argument.
                Decor = decor;
                // The first lock-heartbeat check falls one LockHeartbeatSeconds after opening,
                // measured on unscaled time so a paused game does not delay it.
                NextBeatAt = Time.unscaledTime + ChestDecorator.LockHeartbeatSeconds;
                SavedAtt = decor.LoadSavedAttachments();
                WorkAtt = ChestAttachment.CloneList(SavedAtt);
                decor.BeginEdit();
                // IsOpen is raised before KyUi.Open, so any throw from here on lands in the catch,
                // where Teardown lowers it again.
                IsOpen = true;
                // The build lambda captures this chest and the page set from CanOpen, and
                // OnWindowClosed is registered as the close callback so every launcher close runs
                // Teardown.
                _win = KyUi.Open("com.velvemex.chestdecor", WindowId, () => BuildWindow(decor, pages), OnWindowClosed);
                // A null handle is treated like a thrown error, so the catch ends the chest's edit
                // and unlocks it instead of leaving it held with no window.
                if (_win == null) throw new InvalidOperationException("KyUi.Open refused the window");
                // The free camera starts only once the window exists; Teardown ends it again in
                // its own try.
                FreeCamera.Begin();
                ModLog.Verbose($"ChestDecorUI: window opened for '{decor.name}' ({decor.Slots.Count} colour part(s), {SavedAtt.Count} attachment(s))");
            }
            catch (Exception e)
            {
                ModLog.Warn("Could not open the Chest Decor window: " + e);
                // decor is passed as the fallback so the chest is still released even if Decor was
                // never set.
                Teardown(decor);
                Toast(T("chestdecor_toast_open_failed"));
            }
        }

        /// <summary>
        /// Whether the window may open now, with the toast the player sees when not - the Core UI
        /// root, the pages, or another player's edit lock. Also names the page set the window will
        /// open with (<see cref="Functions.Pages"/>).
        /// </summary>
        private static bool CanOpen(ChestDecorator decor, out bool[] pages)
        {
            // The page set is worked out before any check, so the out parameter is assigned even
            // when the open is refused.
            pages = Functions.Pages(ModSettings.ColoursOn, ModSettings.AttachmentsOn);
            string reason = null;
            // The checks run in order and the first failing one wins, so the player sees exactly
            // one toast and the log records one reason.
            if (KyUi.Root == null)
            {
                // No Core UI root - nothing to host the window.
                Toast(T("chestdecor_toast_ui_not_ready"));
                reason = "the Core UI root is missing";
            }
            else if (Functions.FirstPage(pages) < 0)
            {
                // Both feature groups off - the window refuses to open.
                Toast(T("chestdecor_toast_all_off"));
                reason = "no page is on ([Colours] / [Attachments] Enable off)";
            }
            // Another player holds the chest's edit lock.
            else if (!decor.HoldsLock())
            {
                // With no known holder name the toast says "Another player" and the log shows "?".
                string holder = decor.LockHolderName();
                Toast((holder ?? "Another player") + " is already editing this chest.");
                reason = "lock lost before opening (holder " + (holder ?? "?") + ")";
            }

            // Every branch that refuses sets a reason, so a null reason means all three checks
            // passed.
            bool ok = reason == null;
            ModLog.Verbose($"ChestDecorUI.CanOpen: returns {ok} - {reason ?? "ok"} (colours on={ModSettings.ColoursOn}, " +
                $"attachments on={ModSettings.AttachmentsOn})");
            return ok;
        }

        /// <summary>
        /// The window's root, built through the <see cref="DecorWindowView"/> adapter. Each page is
        /// built into its tab only when the page set allows it.
        /// </summary>
        private static VisualElement BuildWindow(ChestDecorator decor, bool[] pages)
        {
            // The view gets T for its text, Close for its close button and OnTab as the tab-strip
            // callback, along with the page set and the camera setting.
            WindowView = new DecorWindowView(T,
                EditorGuards.ChestName(),
                Close,
                OnTab,
                pages,
                ModSettings.CameraOn);
            // Index 0 is the Colours page, 1 Attachments and 2 Position, so the page set needs at
            // least three entries. A page that is off is never opened, and ColorsPage.Refresh then
            // does nothing for it.
            if (pages[0]) ColorsPage.Open(decor, WindowView.Pages[0]);
            if (pages[1]) AttachPage.Open(WindowView.Pages[1]);
            if (pages[2]) PositionPage.Open(WindowView.Pages[2]);
            if (RuleLog.IsOn()) ModLog.Every("ChestDecorUI.BuildWindow", RuleLog.StatusSeconds, $"ChestDecorUI.BuildWindow: returns {WindowView.Window} - pages {string.Join("/", pages)}");
            return WindowView.Window;
        }

        /// <summary> Closes the window - a no-op while it is not open. </summary>
        internal static void Close()
        {
            if (RuleLog.IsOn()) ModLog.Every("ChestDecorUI.Close", RuleLog.StatusSeconds, $"ChestDecorUI.Close: window open={WindowView != null}");
            // A second Close, for example from Tick after a close, finds IsOpen already false and
            // does nothing.
            if (!IsOpen)
            {
                if (RuleLog.IsOn()) ModLog.Every("ChestDecorUI.Close:140", RuleLog.StatusSeconds, $"ChestDecorUI.Close: returns - when !IsOpen: IsOpen={IsOpen}");
                return;
            }
            // Teardown gets no fallback here; it releases the chest held in Decor.
            Teardown(null);
        }

        /// <summary>
        /// The launcher's close callback - it runs Teardown the way Close does, so the chest is
        /// always released. A callback after Teardown already ran closes nothing (the _win handle
        /// is already null).
        /// </summary>
        private static void OnWindowClosed()
        {
            // Teardown clears _win before it closes the launcher window, so a callback fired by
            // that close returns here instead of running Teardown a second time.
            if (_win == null)
            {
                if (RuleLog.IsOn()) ModLog.Verbose($"ChestDecorUI.OnWindowClosed: returns - when _win == null: _win={_win}");
                return;
            }
            ModLog.Verbose($"ChestDecorUI: Core closed the window (Escape), window open={WindowView != null}");
            Teardown(null);
        }

        /// <summary>
        /// Cleans up after the window is gone - the camera, the chest's visuals and lock, the
        /// window and the pages, so the next open starts fresh.
        /// </summary>
        private static void Teardown(ChestDecorator fallback)
        {
            // Decor is preferred; the fallback only matters on a failed open where Decor was never
            // set.
            ChestDecorator toRelease = Decor ?? fallback;
            // IsOpen drops first, so any Close reached while cleanup is still running returns at
            // once.
            IsOpen = false;
            // This frame feeds BlocksMenu, which keeps blocking the menu through the next frame.
            _closedFrame = Time.frameCount;
            // The camera comes back before the chest ends its edit and releases its lock.
            try { FreeCamera.End(); }
            catch (Exception e) { ModLog.Warn("Releasing the camera failed: " + e.Message); }
            // Restore the chest's visuals even if releasing the lock fails below.
            try { if (toRelease != null) toRelease.EndEdit(); }
            catch (Exception e) { ModLog.Warn("Restoring chest visuals failed: " + e.Message); }
            // Each release step has its own try, so a failing camera or visual restore still lets
            // the unlock run, and the unlock comes after EndEdit.
            try { if (toRelease != null) toRelease.Unlock(); }
            catch (Exception e) { ModLog.Warn("Releasing the chest failed: " + e.Message); }
            // The handle is cleared before the close, so a re-entrant close callback finds nothing
            // to remove twice.
            try
            {
                // The handle is copied to a local before it is cleared, so the close below can
                // still use it.
                KyWindow win = _win;
                _win = null;
                // With no launcher handle but a built view, the view's root is taken out of the
                // hierarchy directly.
                if (win != null) win.Close();
                else if (WindowView != null) WindowView.Window.RemoveFromHierarchy();
            }
            catch (Exception e) { ModLog.Warn("Removing the window failed: " + e.Message); }
            // Once WindowView is null, Tab reports Colours again, and a later Open builds a new
            // view.
            WindowView = null;
            Decor = null;
            // The pages are dropped after Decor is cleared, so the next Open starts each page
            // fresh.
            try { ColorsPage.Close(); AttachPage.Close(); PositionPage.Close(); }
            catch (Exception e) { ModLog.Warn("Clearing the pages failed: " + e.Message); }
            // Both attachment lists are replaced with new empty lists, so nothing from this chest
            // carries over to the next open.
            SavedAtt = new List<ChestAttachment>();
            WorkAtt = new List<ChestAttachment>();
            ModLog.Verbose($"ChestDecorUI: window closed, chest {(toRelease != null ? "'" + toRelease.name + "' released" : "(none)")}, Core windows still open: {KyUi.AnyOpen}");
        }

        /// <summary>
        /// Called every frame - closes the window when its conditions end
        /// (<see cref="EditorGuards.CloseReason"/>), and ticks the Attachments page while it is open.
        /// </summary>
        internal static void Tick()
        {
            // Only an open window is guarded and ticked.
            if (!IsOpen)
            {
                if (RuleLog.IsOn()) ModLog.Every("ChestDecorUI.Tick:187", RuleLog.StatusSeconds, $"ChestDecorUI.Tick: returns - when !IsOpen: IsOpen={IsOpen}");
                return;
            }
            // A null reason means editing can go on; any other string names why the window must
            // close.
            string reason = EditorGuards.CloseReason();
            if (reason != null)
            {
                ModLog.Verbose($"ChestDecorUI: {reason} - closing");
                // Close runs Teardown, so after this point WindowView is null and the log line
                // below reports the window as closed.
                Close();
                ModLog.Verbose($"ChestDecorUI.Tick: returns - {reason}, window closed={WindowView == null}");
                return;
            }
            // The Attachments page is ticked only after the guards pass, never on the frame the
            // window closes.
            AttachPage.Tick();
        }

        /// <summary>
        /// The tab strip's callback - the page named by the index is refreshed, so a tab entered
        /// shows what the open window holds.
        /// </summary>
        private static void OnTab(int tab)
        {
            ModLog.Verbose($"ChestDecorUI: tab {(ChestDecorTab)tab}");
            // Any index other than Attachments or Position, including Colours, refreshes the
            // Colours page.
            if (tab == (int)ChestDecorTab.Attach) AttachPage.RefreshList();
            else if (tab == (int)ChestDecorTab.Position) PositionPage.Refresh();
            else ColorsPage.Refresh();
        }

        /// <summary>
        /// A message in the centre of the screen, through the game's MessageHud.
        /// </summary>
        internal static void Toast(string message)
        {
            ModLog.Verbose("Toast: " + message);
            // Without a MessageHud the message reaches only the log.
            if (MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, message, 0, null, false, true);
        }

        /// <summary>
        /// The catalog changed - when the window is open, the Attachments list is rebuilt; closed,
        /// the next open builds the list fresh.
        /// </summary>
        internal static void CatalogChanged()
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"ChestDecorUI.CatalogChanged: window open={IsOpen}");
            // While closed there is nothing to refresh; the next Open builds the list from the
            // current catalog.
            if (!IsOpen)
            {
                if (RuleLog.IsOn()) ModLog.Verbose($"ChestDecorUI.CatalogChanged: returns - when !IsOpen: IsOpen={IsOpen}");
                return;
            }
            // Only the Attachments list depends on the catalog, so only that list is rebuilt.
            AttachPage.RefreshList();
        }

        /// <summary>
        /// A setting the open window shows changed its value - the Attachments list and the
        /// Position page are refreshed.
        /// </summary>
        internal static void SettingsChanged(string what)
        {
            // A settings change while the window is closed is only logged.
            if (!IsOpen) { if (RuleLog.IsOn()) ModLog.Verbose($"ChestDecorUI.SettingsChanged: returns - inputs (what={what})"); return; }
            ModLog.Verbose($"ChestDecorUI: '{what}' changed - open window refreshed");
            // Both pages are refreshed whichever setting changed; what names it only in the log.
            AttachPage.RefreshList();
            PositionPage.Refresh();
        }

        /// <summary>
        /// Which frame the window last closed on - extends the menu guard one frame past closing.
        /// </summary>
        private static int _closedFrame = -100;
    }

    /// <summary>
    /// The Colours page - one row per colourable part, a colour wheel, the Fill and Full modes,
    /// Reset, Preview, Save and Revert. Revert puts the working colours back to the saved ones
    /// and applies them to the chest. The pending mode of a part without a stored colour comes
    /// from the first saved part, else the configured Default mode
    /// (<see cref="ModSettings.DefaultMode"/>).
    /// </summary>
    internal sealed class ColorsPage : IColorsActions
    {
        /// <summary>The chest this open window edits, or null outside it.</summary>
        private static ChestDecorator Decor { get { return ChestDecorUI.Decor; } }

        /// <summary>Rows the list can show.</summary>
        private const int MaxRows = 10;

        /// <summary>The open Colours page, or <c>null</c> while it is closed.</summary>
        private static ColorsPage _page;
        /// <summary>The saved colours - those loaded when the window opened, then those of the last Save.</summary>
        private Dictionary<string, PartColor> _saved = new Dictionary<string, PartColor>();
        /// <summary>
        /// The colours the page shows and edits - Revert resets them to <see cref="_saved"/>.
        /// </summary>
        private Dictionary<string, PartColor> _working = new Dictionary<string, PartColor>();
        /// <summary>
        /// The mode a part without a working colour gets - set at open, and by the mode buttons.
        /// </summary>
        private ColorMode _pendingMode;
        /// <summary>The selected row's index - the part the wheel colours and the mode buttons act on.</summary>
        private int _selected;
        /// <summary>The rows on display - min(Slots.Count, MaxRows).</summary>
        private int _count;

        /// <summary>
        /// The selected part's slot.
        /// </summary>
        private ChestDecorator.Slot SelectedSlot { get { return Decor.Slots[_selected]; } }

        /// <summary>
        /// The mode the page's controls show and act on - the selected part's working mode while it
        /// has a working colour, the pending mode otherwise.
        /// </summary>
        private ColorMode CurrentMode
        {
            get
            {
                PartColor under;
                // The _count test guards SelectedSlot, which would index an empty slot list. With
                // no parts, or no working colour on the selected part, the pending mode is used.
                return _count > 0 && _working.TryGetValue(SelectedSlot.Key, out under) ? under.Mode : _pendingMode;
            }
        }

        /// <summary>The view of the Colours page.</summary>
        private ColorsView _view;

        /// <summary> Part row <paramref name="index"/> was clicked - the part is selected. </summary>
        public void SelectPart(int index)
        {
            ModLog.Verbose($"ColorsPage: part {index} selected");
            // Select clamps the index to the displayed rows.
            Select(index);
        }

        /// <summary> The Reset button - the part's working colour goes away. </summary>
        public void ResetPart(int index)
        {
            // Only the displayed rows can be reset; an index at or past _count is ignored.
            if (Decor == null || index < 0 || index >= _count)
            {
                if (RuleLog.IsOn()) ModLog.Verbose($"ColorsPage.ResetPart: returns - inputs (index={index})");
                return;
            }
            // Remove answers false when the part had no working colour, and the live apply below
            // still runs in that case.
            bool had = _working.Remove(Decor.Slots[index].Key);
            ModLog.Verbose($"ColorsPage: part {index} reset ({(had ? "custom colour dropped" : "had no custom colour")})");
            // Without a working colour, the part shows its original colour again.
            LiveApply("reset");
            // The selected part's wheel colour changes too.
            if (index == _selected) Select(index);
            else ShowAll();
        }

        /// <summary> The colour wheel - the selected part takes the colour in <see cref="CurrentMode"/>. </summary>
        public void ColorPicked(Color c)
        {
            // The mode never changes on a colour pick.
            if (Decor == null || _count == 0)
            {
                if (RuleLog.IsOn()) ModLog.Verbose($"ColorsPage.ColorPicked: returns - inputs (c={c})");
                return;
            }
            // Alpha is forced to fully opaque, so a translucent pick is stored as solid.
            c.a = 1f;
            // The mode comes from CurrentMode. For example, a part with no working colour while
            // the pending mode is Fill is stored as Fill, and a part already in Full keeps Full.
            _working[SelectedSlot.Key] = new PartColor(c, CurrentMode);
            ModLog.Verbose($"ColorsPage: part {_selected} colour #{ColorUtility.ToHtmlStringRGB(c)} ({CurrentMode})");
            ShowAll();
            LiveApply("colour");
        }

        /// <summary>
        /// A mode button - sets the pending mode, and the selected part's mode when it has a
        /// working colour in another mode.
        /// </summary>
        public void ModeClicked(bool full)
        {
            if (Decor == null || _count == 0)
            {
                if (RuleLog.IsOn()) ModLog.Verbose($"ColorsPage.ModeClicked: returns - inputs (full={full})");
                return;
            }
            ColorMode newMode = full ? ColorMode.Full : ColorMode.Tint;
            // The pending mode changes on every click, even when the selected part already has a
            // colour, so the next uncoloured part picked takes this mode.
            _pendingMode = newMode;
            PartColor under;
            string key = SelectedSlot.Key;
            // The chest is re-applied only when a stored colour's mode actually changes; a part
            // without a working colour only moves the pending mode.
            if (_working.TryGetValue(key, out under) && under.Mode != newMode)
            {
                under.Mode = newMode;
                // The changed value is written back into the working set under the same key.
                _working[key] = under;
                LiveApply("mode");
            }
            ModLog.Verbose($"ColorsPage: mode {newMode} for part {_selected}");
            ShowAll();
        }

        /// <summary>
        /// Mode to all - every coloured part takes the current mode (colour untouched); uncoloured
        /// parts are left alone.
        /// </summary>
        public void ModeToAll()
        {
            if (Decor == null || _count == 0)
            {
                if (RuleLog.IsOn()) ModLog.Verbose($"ColorsPage.ModeToAll: returns - when Decor == null || _count == 0: Decor={Decor}, _count={_count}");
                return;
            }
            // The mode is read once before the loop, from the selected part or else the pending
            // mode, and also becomes the pending mode.
            ColorMode mode = CurrentMode;
            _pendingMode = mode;
            // The keys are copied to a list first, because assigning dictionary entries while
            // enumerating its Keys throws an InvalidOperationException.
            foreach (string key in new List<string>(_working.Keys))
            {
                PartColor pc = _working[key];
                pc.Mode = mode;
                _working[key] = pc;
            }
            ModLog.Verbose($"ColorsPage: mode {mode} given to {_working.Count} coloured part(s)");
            LiveApply("mode to all");
            ShowAll();
        }

        /// <summary> The Preview button - shows the working colours on the chest. </summary>
        public void Preview()
        {
            if (Decor == null) { if (RuleLog.IsOn()) ModLog.Verbose($"ColorsPage.Preview: returns - when Decor == null: Decor={Decor}"); return; }
            // Preview applies the working set whatever the Live preview setting is, so with Live
            // preview off this is how edits reach the chest before saving.
            Decor.Apply(_working);
            ModLog.Verbose($"ColorsPage: preview of {_working.Count} colour(s)");
        }

        /// <summary> The Save button - the working colours are saved to the chest; a failed save shows a toast. </summary>
        public void Save()
        {
            // When the guards refuse a write, the save is skipped with no toast; only the RuleLog
            // line records it.
            if (Decor == null || !EditorGuards.CanWriteToChest()) { if (RuleLog.IsOn()) ModLog.Verbose("ColorsPage.Save: returns - when Decor == null || !EditorGuards.CanWriteToChest(): " + string.Format("Decor={0}", Decor)); return; }
            if (Decor.Save(_working))
            {
                // After a successful save the saved set is rebuilt from the working set, so
                // ShowAll's status compares against what was just written.
                _saved = ChestColorData.Clone(_working);
                ModLog.Verbose($"ColorsPage: {_saved.Count} colour(s) saved");
                ShowAll();
                ChestDecorUI.Toast(ChestDecorUI.T("chestdecor_toast_colours_saved"));
            }
            else
            {
                // On failure the saved set stays as it was, so the page keeps showing unsaved
                // changes.
                ModLog.Warn($"ColorsPage: saving the colours to the chest failed ({_working.Count} working colour(s))");
                ChestDecorUI.Toast(ChestDecorUI.T("chestdecor_toast_colours_failed"));
            }
        }

        /// <summary>
        /// Puts the working colours back to the saved ones and applies them to the chest.
        /// </summary>
        public void Revert()
        {
            if (Decor == null) { if (RuleLog.IsOn()) ModLog.Verbose($"ColorsPage.Revert: returns - when Decor == null: Decor={Decor}"); return; }
            // The working set is rebuilt from the saved set, and the saved colours are applied to
            // the chest whatever the Live preview setting is.
            _working = ChestColorData.Clone(_saved);
            Decor.Apply(_saved);
            ModLog.Verbose($"ColorsPage: reverted to {_saved.Count} saved colour(s)");
            // Select keeps the same row and reloads the wheel with that part's reverted colour.
            Select(_selected);
        }

        #region 'Page lifecycle'

        /// <summary>
        /// Builds and shows the Colours page for this open window - called by ChestDecorUI.BuildWindow.
        /// Opens on the first part; the pending mode is the first saved part's mode, else the
        /// Default setting.
        /// </summary>
        internal static void Open(ChestDecorator decor, VisualElement page)
        {
            // The page state loads the chest's saved colours once and takes the first mode from
            // them.
            ChestDecorPageState state = new ChestDecorPageState(decor);
            _page = new ColorsPage();
            _page._saved = state.Saved;
            _page._working = ChestColorData.Clone(state.Saved);
            // A chest with no saved colours gets the configured Default mode as its pending mode.
            _page._pendingMode = state.FirstMode ?? ModSettings.DefaultMode.Value;
            // The rows are capped at MaxRows. For example, a chest with 12 parts shows 10 rows,
            // logs the warning below, and leaves parts 11 and 12 uneditable here.
            _page._count = Mathf.Min(decor.Slots.Count, MaxRows);
            if (decor.Slots.Count > MaxRows) ModLog.Warn("Chest has " + decor.Slots.Count + " colourable parts, only the first " + MaxRows + " are shown.");
            // A chest with no colourable parts opens the wheel on white.
            Color first = _page._count > 0 ? _page.ColorOf(0) : Color.white;
            // The page passes itself as the view's action target, so row clicks and buttons call
            // back into the public methods above.
            _page._view = new ColorsView(page, ChestDecorUI.T, _page, "#" + ColorUtility.ToHtmlStringRGB(first));
            // Select(0) draws the first rows and the wheel colour; it reads the chest from
            // ChestDecorUI.Decor, which Open set before the build.
            _page.Select(0);
            ModLog.Verbose($"ColorsPage: opened ({_page._count} part(s), {_page._saved.Count} saved colour(s), new parts get {_page._pendingMode})");
        }

        /// <summary>
        /// Drops the open page - called by ChestDecorUI.Teardown.
        /// </summary>
        internal static void Close()
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"ColorsPage.Close: page open={_page != null}");
            // Once the instance is dropped, Refresh becomes a no-op until the next Open.
            _page = null;
        }

        /// <summary>
        /// Redraws the page from the working colours - called by ChestDecorUI.OnTab; does nothing
        /// while the page is closed.
        /// </summary>
        internal static void Refresh()
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"ColorsPage.Refresh: page open={_page != null}");
            // An OnTab call while the page is closed does nothing.
            if (_page != null) _page.ShowAll();
        }

        #endregion

        #region 'Helpers'

        /// <summary>Part row <paramref name="index"/>'s colour - the working colour when there is one, the original colour otherwise.</summary>
        private Color ColorOf(int index)
        {
            if (RuleLog.IsOn()) ModLog.Every("ColorsPage.ColorOf", RuleLog.StatusSeconds, $"ColorsPage.ColorOf(index={index})");
            PartColor picked;
            ChestDecorator.Slot slot = Decor.Slots[index];
            // A part with no working colour shows its original colour, so a Reset puts the swatch
            // back to the chest's own colour.
            Color result = _working.TryGetValue(slot.Key, out picked) ? picked.Rgb : slot.OriginalColor;
            if (RuleLog.IsOn()) ModLog.Every("ColorsPage.ColorOf:62", RuleLog.StatusSeconds, $"ColorsPage.ColorOf: returns {result}");
            return result;
        }

        /// <summary>
        /// Redraws everything from the working set - every part's row (name, swatch, custom flag),
        /// the active mode, and the unsaved-changes status.
        /// </summary>
        private void ShowAll()
        {
            if (RuleLog.IsOn()) ModLog.Every("ColorsPage.ShowAll", RuleLog.StatusSeconds, $"ColorsPage.ShowAll: {_count} part row(s)");
            List<PartRowData> rows = new List<PartRowData>();
            // Only the first _count slots get a row; parts past MaxRows are not drawn.
            for (int i = 0; i < _count; i++)
            {
                ChestDecorator.Slot slot = Decor.Slots[i];
                rows.Add(new PartRowData { Name = slot.DisplayName, Color = ColorOf(i), Custom = _working.ContainsKey(slot.Key) });
            }
            _view.ShowParts(rows, _selected);
            // ShowMode takes true for Full and false for Fill.
            _view.ShowMode(CurrentMode == ColorMode.Full);
            // Whether the working colours differ from the saved ones.
            _view.ShowStatus(!ChestColorData.SameColors(_working, _saved));
        }

        /// <summary>
        /// Selects part <paramref name="index"/> (clamped to the rows) and shows its colour in the
        /// wheel.
        /// </summary>
        private void Select(int index)
        {
            if (RuleLog.IsOn()) ModLog.Every("ColorsPage.Select", RuleLog.StatusSeconds, $"ColorsPage.Select(index={index})");
            if (Decor == null) { if (RuleLog.IsOn()) ModLog.Every("ColorsPage.Select:82", RuleLog.StatusSeconds, $"ColorsPage.Select: returns - inputs (index={index})"); return; }
            // The index is clamped to the rows. For example, 12 with 10 rows selects row 9, and -1
            // selects row 0; with no rows the selection is 0.
            _selected = _count > 0 ? Mathf.Clamp(index, 0, _count - 1) : 0;
            // With no rows the wheel is left as it is and only the redraw runs.
            if (_count > 0) _view.ShowColor(ColorOf(_selected));
            ShowAll();
        }

        /// <summary>
        /// Applies the working colours to the chest at once when Live preview is on
        /// (<see cref="ModSettings.LivePreview"/>).
        /// </summary>
        private void LiveApply(string why)
        {
            // With Live preview off nothing is applied here, and the chest changes only when
            // Preview or Revert applies the colours.
            if (!ModSettings.LivePreview.Value) { if (RuleLog.IsOn()) ModLog.Verbose($"ColorsPage.LiveApply: returns - inputs (why={why})"); return; }
            Decor.Apply(_working);
            ModLog.Verbose($"ColorsPage: live preview applied ({why})");
        }
        #endregion

        /// <summary>
        /// The chest's saved colours at open, and the mode of the saved part whose key comes first
        /// in ordinal order, or null when nothing is saved.
        /// </summary>
        private sealed class ChestDecorPageState
        {
            /// <summary>
            /// Null when the chest has no saved colours, and Open then falls back to the Default
            /// mode.
            /// </summary>
            internal readonly ColorMode? FirstMode;
            internal readonly Dictionary<string, PartColor> Saved;

            internal ChestDecorPageState(ChestDecorator decor)
            {
                if (RuleLog.IsOn()) ModLog.Every("ChestDecorPageState.ChestDecorPageState", RuleLog.StatusSeconds, $"ChestDecorPageState.ChestDecorPageState(decor={decor})");
                Saved = decor.LoadSaved();
                string firstKey = null;
                // A Dictionary's enumeration order is not defined, so the scan keeps the
                // ordinal-smallest key instead. For example, with keys "lid" and "body" the first
                // key is "body", because 'b' sorts before 'l'.
                foreach (string key in Saved.Keys)
                {
                    if (firstKey == null || string.CompareOrdinal(key, firstKey) < 0) firstKey = key;
                }
                // No saved keys leaves firstKey null, and FirstMode stays null.
                FirstMode = firstKey == null ? null : Saved[firstKey].Mode;
            }
        }
    }
}
