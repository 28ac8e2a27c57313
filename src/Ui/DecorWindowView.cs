/*
 * Builds the chest window once: a framed window, a fixed header with the chest name and a tab bar,
 * and three page containers inside the scroll body for the tab views to fill. Only the current
 * page is displayed. ShowTab repaints the tab buttons, moves the current tab onto an enabled page
 * and reports the choice to onTab when asked. The static helpers give the tab views a shared look
 * for status lines, action rows, swatch rows, greyed buttons and notes.
 */
using System;
using System.Collections.Generic;
using KydlCore.Ui;
using UnityEngine;
using UnityEngine.UIElements;

namespace ChestDecor.Ui
{
    // The chest window: the chest's name + a tab bar (Colours / Attach items /
    // Position items) over three mutually exclusive pages — one selectable view at a time.
    // The chrome and the three pages are built once; switching tabs only
    // shows and hides them. It runs nothing and decides nothing.
    internal sealed class DecorWindowView
    {
        private const float HeaderPadVertical = 8f, HeaderPadHorizontal = 18f, HeaderNameGap = 6f;
        private const float StatusGap = 8f, ActionsGap = 12f, ActionButtonHeight = 44f, RowButtonHeight = 38f;
        private const float SwatchIndent = 46f, SwatchLeft = 8f, SwatchTop = 7f;
        private const float SwatchWidth = 28f, SwatchHeight = 22f, SwatchRadius = 3f;
        private const float DisabledOpacity = 0.45f, NotesGap = 10f;
        /// <summary>
        /// Caption keys in page order: index i names Pages[i], so the length must match TabCount.
        /// </summary>
        private static readonly string[] TabKeys = { "chestdecor_tab_colors", "chestdecor_tab_attach", "chestdecor_tab_position" };

        internal const int TabCount = 3;

        internal readonly UiScroll Body;
        internal readonly VisualElement Window;
        internal readonly VisualElement[] Pages = new VisualElement[TabCount];

        /// <summary>
        /// Starts all true, and the constructor overwrites only as many entries as pagesShown
        /// supplies, so a shorter array leaves the remaining tabs enabled.
        /// </summary>
        private readonly bool[] _shown = { true, true, true };   // which pages are enabled for this chest
        private readonly Action<int> _onTab;
        private readonly VisualElement _tabs;
        private readonly Func<string, string> _text;
        private int _tab;
        internal int Tab => _tab;

        internal DecorWindowView(Func<string, string> text, string chestName, Action onClose, Action<int> onTab, bool[] pagesShown = null, bool cameraOn = true)
        {
            _text = text;
            _onTab = onTab;
            if (pagesShown != null)
            {
                for (int i = 0; i < TabCount && i < pagesShown.Length; i++)
                    _shown[i] = pagesShown[i];
            }
            // If pagesShown is all false, IndexOf returns -1 and page 0 is used; with {false,
            // true, true} the window opens on tab 1.
            int first = Array.IndexOf(_shown, true);   // the first enabled tab; the first page when none is
            if (first < 0) first = 0;
            Window = UiKit.Window(text("chestdecor_title"),
                text(cameraOn ? "chestdecor_footer" : "chestdecor_footer_nocam"), onClose, out Body);
            Window.name = "chestdecor-window";

            // The chest's name, then the tab bar under it — fixed header before the scroll.
            var header = new VisualElement();
            header.style.flexShrink = 0f;
            UiKit.Pad(header, HeaderPadVertical, HeaderPadHorizontal);
            header.style.borderBottomWidth = 1f;
            header.style.borderBottomColor = UiKit.Border;
            var title = UiKit.TextLabel(chestName ?? "", TextRole.Body);   // the chest's name, or "" while the presenter has none
            title.style.unityTextAlign = TextAnchor.MiddleCenter;
            title.style.marginBottom = HeaderNameGap;
            header.Add(title);
            _tabs = new VisualElement();
            _tabs.style.flexDirection = FlexDirection.Row;
            _tabs.style.flexShrink = 0f;
            header.Add(_tabs);
            // Inserting at index 1 places the header directly after the window's first child
            // rather than at the end.
            Window.Insert(1, header);

            // The pages: mutually exclusive, all built inside the body's scroll, which
            // starts each tab at the top.
            for (int i = 0; i < TabCount; i++)
            {
                var page = new VisualElement { name = "chestdecor-page-" + i };
                page.style.flexShrink = 0f;
                Pages[i] = page;
                Body.Content.Add(page);
            }
            // notify is false here, so building the window does not call onTab.
            ShowTab(first, notify: false);
            KydlCore.Common.ModLog.Verbose("DecorWindowView: built for '" + chestName + "', first page " + first);
        }

        // Shows page #tab (the tab bar repaints); returns whether it is the tab asked for.
        internal bool ShowTab(int tab, bool notify)
        {
            // Out-of-range requests are clamped first, so ShowTab(5) becomes tab 2. If that page
            // is disabled, the first enabled tab stands in: with {true, false, false}, a request
            // for 2 lands on 0. If no tab is enabled, the clamped tab is kept.
            _tab = Mathf.Clamp(tab, 0, TabCount - 1);
            if (!_shown[_tab])   // a disabled page sits out, the first enabled tab stands in
            {
                int fallback = Array.IndexOf(_shown, true);
                if (fallback >= 0)
                    _tab = fallback;
            }

            for (int i = 0; i < TabCount; i++)
                Pages[i].style.display = i == _tab ? DisplayStyle.Flex : DisplayStyle.None;

            // The buttons are rebuilt so the selected highlight follows _tab. Each button calls
            // ShowTab with notify true, which is how a click reaches onTab.
            _tabs.Clear();
            for (int i = 0; i < TabCount; i++)   // only the enabled tabs get a button
            {
                if (!_shown[i]) continue;
                int idx = i;
                var b = UiControls.Button(_text(TabKeys[i]), () => ShowTab(idx, notify: true), i == _tab);
                b.style.flexGrow = 1f;
                _tabs.Add(b);
            }
            Body.ScrollTo(0f);   // a fresh tab starts at the top

            if (notify)
            {
                KydlCore.Common.ModLog.Verbose("DecorWindowView: tab " + _tab + " chosen");
                _onTab?.Invoke(_tab);
            }
            // This is false when clamping or the fallback moved the tab, as with ShowTab(5) or a
            // disabled tab; Tab then gives the page actually shown.
            return _tab == tab;
        }

        // A centred "5 / 8" status line; only its text moves between repaints.
        internal static Label Status(string text)
        {
            var l = UiKit.TextLabel(text, TextRole.Body);
            l.style.unityTextAlign = TextAnchor.MiddleCenter;
            l.style.marginTop = StatusGap;
            l.style.flexShrink = 0f;
            return l;
        }

        internal static void SetStatus(Label l, bool dirty, Func<string, string> text)
        {
            l.text = text(dirty ? "chestdecor_unsaved" : "chestdecor_saved");
            UiKit.Tint(l, dirty ? TextRole.Muted : TextRole.Success);
        }

        // The page action row: equal-width buttons.
        internal static VisualElement Actions(params Button[] buttons)
        {
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.flexShrink = 0f;
            row.style.marginTop = ActionsGap;
            foreach (var b in buttons)
            {
                // Every button grows equally, so n buttons split the row width evenly at a height
                // of 44 px.
                b.style.flexGrow = 1f;
                b.style.height = ActionButtonHeight;
                UiKit.Size(b, TextRole.Body);
                row.Add(b);
            }
            return row;
        }

        // A full-width list row: label left-aligned; an optional colour swatch on the left,
        // inset 7 and 22 px tall in the 38 px row; the text clears it.
        internal static Button RowButton(string text, bool selected, Color? swatch, Action onClick)
        {
            var b = UiControls.Button(text, onClick, selected);
            b.style.flexGrow = 1f;
            b.style.unityTextAlign = TextAnchor.MiddleLeft;
            b.style.height = RowButtonHeight;
            // The swatch is placed absolutely, so it does not push the label. The 46 px left
            // padding clears its 8 px offset plus its 28 px width with 10 px to spare.
            if (swatch != null)
            {
                b.style.paddingLeft = SwatchIndent;
                var sw = new VisualElement();
                // The swatch ignores the pointer, so clicks on it still reach the button.
                sw.pickingMode = PickingMode.Ignore;
                sw.style.position = Position.Absolute;
                sw.style.left = SwatchLeft;
                sw.style.top = SwatchTop;
                sw.style.width = SwatchWidth;
                sw.style.height = SwatchHeight;
                sw.style.backgroundColor = swatch.Value;
                UiKit.Radius(sw, SwatchRadius);
                UiKit.Borders(sw, 1f, UiKit.OnDark);
                b.Add(sw);
            }
            return b;
        }

        // Greyed, not hidden, while the request does not stand (no saved position, already
        // at the limit, no colour override, ...), so the list keeps its layout.
        internal static void SetEnabled(Button b, bool on)
        {
            b.SetEnabled(on);
            // Both steps go together: SetEnabled stops clicks, and the 0.45 opacity is what makes
            // the state visible.
            b.style.opacity = on ? 1f : DisabledOpacity;
        }

        // The notes block: one note per key, in the given order.
        internal static VisualElement Notes(Func<string, string> text, IEnumerable<string> keys)
        {
            var box = new VisualElement();
            box.style.flexShrink = 0f;
            box.style.marginTop = NotesGap;
            foreach (var k in keys)
                box.Add(UiControls.Note(text(k)));
            return box;
        }
    }
}
