using System;
using System.Collections.Generic;
using KydlCore.Ui;
using UnityEngine;
using UnityEngine.UIElements;
namespace ChestDecor.Ui
{
    /// <summary>
    /// The decorate window: shell, tab row and the shared row helpers (status line, action buttons, indented
    /// part/item rows). Pages live in <see cref="ColorsView"/>, <see cref="AttachView"/> and
    /// <see cref="PositionView"/>; all decisions live on the window controller.
    /// </summary>
    internal sealed class DecorWindowView // component: pure UI-tree construction, no game types, no logic
    {
        /// <summary>
        /// Sizes Pages, TabKeys and the shown flags; all three must agree when a tab is added.
        /// </summary>
        internal const int TabCount = 3;

        internal readonly VisualElement Window;
        internal readonly UiScroll Body;
        internal readonly VisualElement[] Pages = new VisualElement[TabCount];
        internal int Tab => _tab;

        /// <summary> Shared hues: green for good, red for bad. </summary>
        internal static readonly Color Good = new Color(0.62f, 0.92f, 0.50f);
        internal static readonly Color Bad = new Color(1f, 0.50f, 0.45f);

        private static readonly string[] TabKeys = { "chestdecor_tab_colors", "chestdecor_tab_attach", "chestdecor_tab_position" };
        private readonly bool[] _shown = { true, true, true };
        private readonly Func<string, string> _text;
        private readonly Action<int> _onTab;
        private readonly VisualElement _tabs;
        private int _tab;

        internal DecorWindowView(Func<string, string> text, string chestName, Action onClose, Action<int> onTab,
            bool[] pagesShown = null, bool cameraOn = true)
        {
            _text = text;
            _onTab = onTab;
            if (pagesShown != null)
                for (int i = 0; i < TabCount && i < pagesShown.Length; i++) _shown[i] = pagesShown[i];
            var first = Array.IndexOf(_shown, true);
            // With every page hidden, IndexOf returns -1, and the window falls back to page 0
            // rather than showing nothing.
            if (first < 0) first = 0; // every page hidden: stay usable on the first one
            Window = FensaroCore.Ui.UiKit.Window(text("chestdecor_title"),
                text(cameraOn ? "chestdecor_footer" : "chestdecor_footer_nocam"), onClose, out Body);
            Window.name = "chestdecor-window";
            // tab row + the chest's name, between the header band and the padded body
            var strip = new VisualElement();
            strip.style.flexShrink = 0;
            UiKit.Pad(strip, 8f, 18f);
            strip.style.borderBottomWidth = 1f;
            strip.style.borderBottomColor = UiKit.Border;
            var name = UiKit.Label(chestName ?? "", 22f, UiKit.Text, false);
            name.style.unityTextAlign = TextAnchor.MiddleCenter;
            name.style.marginBottom = 6f;
            strip.Add(name);
            _tabs = new VisualElement();
            _tabs.style.flexDirection = FlexDirection.Row;
            _tabs.style.flexShrink = 0;
            strip.Add(_tabs);
            // Index 1 puts the strip right after the window's first child, which the comment above
            // calls the header band, and before the body.
            Window.Insert(1, strip);
            for (int i = 0; i < TabCount; i++)
            {
                var page = new VisualElement { name = "chestdecor-page-" + i };
                page.style.flexShrink = 0;
                Pages[i] = page;
                Body.Content.Add(page);
            }
            // No notify on the initial tab, so the controller is not called back while the window
            // is still being built.
            ShowTab(first, false);
            UiLog.Verbose($"DecorWindowView: built for '{chestName}', first page {first}");
        }

        /// <summary> Calls the controller back only when <paramref name="notify"/> is set, as on a user click. </summary>
        internal bool ShowTab(int tab, bool notify)
        {
            // An out-of-range tab is clamped first: for example, 5 becomes 2 and -1 becomes 0.
            _tab = Mathf.Clamp(tab, 0, TabCount - 1);
            if (!_shown[_tab])
            {
                var fallback = Array.IndexOf(_shown, true); // tab not shown: first one that is
                // If no tab is shown, the clamped tab is kept even though it is hidden.
                if (fallback >= 0) _tab = fallback;
            }
            for (int i = 0; i < TabCount; i++)
                Pages[i].style.display = i == _tab ? DisplayStyle.Flex : DisplayStyle.None;
            _tabs.Clear();
            // Hidden tabs get no button, but their pages still exist in Body with display None.
            for (int i = 0; i < TabCount; i++) if (_shown[i])
            {
                var idx = i;
                var button = UiControls.Button(_text(TabKeys[i]), () => ShowTab(idx, true), i == _tab);
                button.style.flexGrow = 1;
                _tabs.Add(button);
            }
            // Every tab change starts the body at the top, since pages differ in height.
            Body.ScrollTo(0f);
            if (notify)
            {
                UiLog.Verbose($"DecorWindowView: tab {_tab} chosen");
                _onTab?.Invoke(_tab);
            }
            // False when the request was clamped or redirected, so the caller can tell the shown
            // tab differs from the one asked for.
            return _tab == tab;
        }

        // ----------------------------------------------------------------- shared parts

        internal static Label Status(string text)
        {
            var l = UiKit.Label(text, 22f, UiKit.Text, false);
            l.style.unityTextAlign = TextAnchor.MiddleCenter;
            l.style.marginTop = 8f;
            l.style.flexShrink = 0;
            return l;
        }

        /// <summary> Gold "unsaved changes" / dim "saved" line shared by the colour and position pages. </summary>
        internal static void SetStatus(Label l, bool dirty, Func<string, string> text)
        {
            l.text = text(dirty ? "chestdecor_unsaved" : "chestdecor_saved");
            l.style.color = dirty ? UiKit.Gold : UiKit.TextDim;
        }

        /// <summary> Save / Revert style action row, buttons sharing the line equally. </summary>
        internal static VisualElement Actions(params Button[] buttons)
        {
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.flexShrink = 0;
            row.style.marginTop = 12f;
            foreach (var b in buttons)
            {
                b.style.flexGrow = 1;
                b.style.height = 44f;
                b.style.fontSize = 22f;
                row.Add(b);
            }
            return row;
        }

        /// <summary> A full-width left-aligned clickable row with an optional colour swatch drawn over its indent. </summary>
        internal static Button RowButton(string text, bool selected, Color? swatch, Action onClick)
        {
            var button = UiControls.Button(text, onClick, selected);
            button.style.flexGrow = 1;
            button.style.unityTextAlign = TextAnchor.MiddleLeft;
            button.style.height = 38f;
            if (swatch.HasValue)
            {
                // 8px left offset plus the 28px swatch leaves a 10px gap before the text.
                button.style.paddingLeft = 46f; // room for the 28px swatch
                var swatchElement = new VisualElement();
                swatchElement.pickingMode = PickingMode.Ignore; // clicks go to the button
                swatchElement.style.position = Position.Absolute;
                swatchElement.style.left = 8f;
                swatchElement.style.top = 7f;
                swatchElement.style.width = 28f;
                swatchElement.style.height = 22f;
                swatchElement.style.backgroundColor = swatch.Value;
                UiKit.Radius(swatchElement, 3f); // small corners around the chip, not a circle
                UiKit.Borders(swatchElement, 1f, UiKit.OnDark);
                button.Add(swatchElement);
            }
            return button;
        }

        /// <summary> Enabled state plus a dimmed look when off. </summary>
        internal static void SetEnabled(Button b, bool on)
        {
            b.SetEnabled(on);
            // Opacity is set alongside SetEnabled so the off state is visible whatever the
            // button's own style.
            b.style.opacity = on ? 1f : 0.45f;
        }

        internal static VisualElement Notes(Func<string, string> text, IEnumerable<string> keys)
        {
            var box = new VisualElement();
            box.style.flexShrink = 0;
            box.style.marginTop = 10f;
            foreach (var k in keys) box.Add(UiControls.Note(text(k)));
            return box;
        }
    }
}
