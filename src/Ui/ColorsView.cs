/*
 * Builds the colours tab once: a part list, a shared colour picker with recent colours, a mode
 * area, Preview/Save/Revert buttons, a status line and notes. Clicks go to IColorsActions, and the
 * controller repaints through ShowParts, ShowColor, ShowMode and ShowStatus. The _setting flag,
 * raised only inside ShowColor, stops the picker's callback from reporting back a colour the
 * controller itself pushed in.
 */
using System;
using System.Collections.Generic;
using KydlCore.Ui;
using UnityEngine;
using UnityEngine.UIElements;

namespace ChestDecor.Ui
{
    // One part row's data: the name the hierarchy gave the part, its current effective
    // colour (default or overridden), whether it carries an override — pure data.
    internal sealed class PartRowData
    {
        /// <summary>
        /// Color fills the row's swatch, and Custom only decides whether the row's Reset button is
        /// enabled.
        /// </summary>
        internal string Name;
        internal Color Color;
        internal bool Custom;
    }

    // The colours tab plus its chrome: a pickable part list, the shared colour picker
    // (with recent colours), the mode toggle, and Preview/Save/Revert. It runs nothing
    // and decides nothing.
    internal sealed class ColorsView
    {
        private const float ResetButtonWidth = 100f;

        private readonly IColorsActions _act;
        private readonly VisualElement _parts, _mode;
        private readonly UiColorPicker _picker;
        private readonly Label _status;
        private readonly Func<string, string> _text;
        /// <summary>
        /// True only while ShowColor pushes a colour into the picker; OnPicked drops any callback
        /// that arrives in that window.
        /// </summary>
        private bool _setting;

        internal ColorsView(VisualElement page, Func<string, string> text, IColorsActions act, string startHex)
        {
            _text = text;
            _act = act;

            page.Add(UiControls.Heading(text("chestdecor_parts")));
            _parts = new VisualElement();
            _parts.style.flexShrink = 0f;
            page.Add(_parts);

            page.Add(UiControls.Heading(text("chestdecor_colour")));
            _picker = new UiColorPicker(startHex, OnPicked, showRecent: true);
            page.Add(_picker.Root);

            page.Add(UiControls.Heading(text("chestdecor_mode")));
            _mode = new VisualElement();
            _mode.style.flexShrink = 0f;
            page.Add(_mode);

            var preview = UiControls.Button(text("chestdecor_preview"), () => act.Preview());
            var save = UiControls.Button(text("chestdecor_save"), () => act.Save(), primary: true);
            var revert = UiControls.Button(text("chestdecor_revert"), () => act.Revert());
            page.Add(DecorWindowView.Actions(preview, save, revert));

            _status = DecorWindowView.Status(string.Empty);
            page.Add(_status);
            page.Add(DecorWindowView.Notes(text, new[] { "chestdecor_note_tint", "chestdecor_note_full" }));

            KydlCore.Common.ModLog.Verbose("ColorsView: built");
        }

        private void OnPicked(string hex)
        {
            if (_setting) return;   // programmatic update echoing back
            // Hex strings that ColorUtility cannot parse are dropped without calling the
            // controller.
            if (ColorUtility.TryParseHtmlString(hex, out var c))
                _act.ColorPicked(c);
        }

        // A part list: one row selects (the highlight), a second "Reset" reverts that part to
        // the prefab look.
        internal int ShowParts(IList<PartRowData> rows, int selected)
        {
            _parts.Clear();
            // With no parts, a single note is added and the result is the child count minus one,
            // so the method reports 0 part rows.
            if (rows.Count == 0)
            {
                _parts.Add(UiControls.Note(_text("chestdecor_no_parts")));
                return _parts.childCount - 1;
            }
            for (int i = 0; i < rows.Count; i++)
            {
                // Each row's lambdas capture their own idx, so Select and Reset send that row's
                // list position.
                int idx = i;
                var line = new VisualElement();
                line.style.flexDirection = FlexDirection.Row;
                line.style.flexShrink = 0f;
                line.Add(DecorWindowView.RowButton(rows[i].Name, i == selected, rows[i].Color, () => _act.SelectPart(idx)));
                var reset = UiControls.Button(_text("chestdecor_reset"), () => _act.ResetPart(idx));
                reset.style.width = ResetButtonWidth;
                DecorWindowView.SetEnabled(reset, rows[i].Custom);   // greyed while the part carries no override
                line.Add(reset);
                _parts.Add(line);
            }
            // There is one line per part, so this equals rows.Count.
            return _parts.childCount;
        }

        internal bool ShowColor(Color c)
        {
            _setting = true;
            // The finally lowers the flag even if Set throws; otherwise every later pick would be
            // swallowed. Set's result is returned unchanged.
            try { return _picker.Set(c); }
            finally { _setting = false; }
        }

        internal void ShowMode(bool full)
        {
            // The area is rebuilt on each call. The tint button is selected when full is false and
            // the full button when it is true, and the apply-to-all button sits on its own line
            // below.
            _mode.Clear();
            var tint = UiControls.Button(_text("chestdecor_mode_tint"), () => _act.ModeClicked(false), !full);
            var allOfIt = UiControls.Button(_text("chestdecor_mode_full"), () => _act.ModeClicked(true), full);
            var toAll = UiControls.Button(_text("chestdecor_mode_all"), () => _act.ModeToAll());
            tint.style.flexGrow = 1f;
            allOfIt.style.flexGrow = 1f;
            var modes = UiControls.Line(tint, allOfIt);
            modes.style.flexWrap = Wrap.NoWrap;   // two halves share the width rather than wrapping
            _mode.Add(modes);
            _mode.Add(UiControls.Line(toAll));
        }

        internal void ShowStatus(bool dirty)
        {
            DecorWindowView.SetStatus(_status, dirty, _text);
        }
    }
}
