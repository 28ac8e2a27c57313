using System;
using System.Collections.Generic;
using KydlCore.Ui;
using UnityEngine;
using UnityEngine.UIElements;
using static ChestDecor.Common.Loc;
namespace ChestDecor.Ui
{
    /// <summary>
    /// The Colours tab: part buttons, HSV colour picker, tint/full-colour mode, action row. Everything that
    /// says what to do is on the window controller.
    /// </summary>
    internal sealed class ColorsView // component: build and refresh the Colours page controls without saving or applying anything
    {
        private readonly Func<string, string> _text;
        private readonly IColorsActions _act;
        private readonly VisualElement _parts;
        private readonly VisualElement _mode;
        private readonly UiColorPicker _picker;
        private readonly Label _status;
        private bool _setting;

        internal ColorsView(VisualElement page, Func<string, string> text, IColorsActions act, string startHex)
        {
            _text = text;
            _act = act;
            page.Add(UiControls.Heading(text("chestdecor_parts")));
            _parts = new VisualElement();
            _parts.style.flexShrink = 0;
            page.Add(_parts);
            page.Add(UiControls.Heading(text("chestdecor_colour")));
            _picker = new UiColorPicker(startHex, OnPicked, true);
            page.Add(_picker.Root);
            page.Add(UiControls.Heading(text("chestdecor_mode")));
            _mode = new VisualElement();
            _mode.style.flexShrink = 0;
            page.Add(_mode);
            var preview = UiControls.Button(text("chestdecor_preview"), () => _act.Preview());
            var save = UiControls.Button(text("chestdecor_save"), () => _act.Save(), primary: true);
            var revert = UiControls.Button(text("chestdecor_revert"), () => _act.Revert());
            page.Add(DecorWindowView.Actions(preview, save, revert));
            _status = DecorWindowView.Status("");
            page.Add(_status);
            page.Add(DecorWindowView.Notes(text, new[] { "chestdecor_note_tint", "chestdecor_note_full" }));
            UiLog.Verbose("ColorsView: built");
        }

        /// <summary> Imperative edits set <see cref="UiColorPicker.Set"/> with <see cref="_setting"/> raised. </summary>
        private void OnPicked(string hex)
        {
            // The flag is raised only by ShowColor, so a colour pushed from code is not echoed
            // back to the controller as a user pick; an unparsable hex is dropped.
            if (!_setting && ColorUtility.TryParseHtmlString(hex, out var color))
                _act.ColorPicked(color);
        }

        // ----------------------------------------------------------------- the refresh surface

        internal int ShowParts(IList<PartRowData> rows, int selected)
        {
            // Rows are rebuilt from scratch on each refresh, and each closure captures its own
            // copy of the index, so a click reports the row it was built for.
            _parts.Clear();
            if (rows.Count == 0)
            {
                _parts.Add(UiControls.Note(_text("chestdecor_no_parts")));
                // With no rows only the note is present, so this returns 0, matching the count of
                // part rows shown.
                return _parts.childCount - 1;
            }
            for (int i = 0; i < rows.Count; i++)
            {
                var idx = i;
                var line = new VisualElement();
                line.style.flexDirection = FlexDirection.Row;
                line.style.flexShrink = 0;
                line.Add(DecorWindowView.RowButton(rows[i].Name, i == selected, rows[i].Color,
                    () => _act.SelectPart(idx)));
                var reset = UiControls.Button(_text("chestdecor_reset"), () => _act.ResetPart(idx));
                reset.style.width = 100;
                // Reset is only clickable on parts that carry a custom colour.
                DecorWindowView.SetEnabled(reset, rows[i].Custom);
                line.Add(reset);
                _parts.Add(line);
            }
            return _parts.childCount;
        }

        /// <summary> Show Core's current colour in the picker without raising its handlers. </summary>
        internal bool ShowColor(Color c)
        {
            // Raised for the duration of Set and lowered in finally, so an exception from the
            // picker cannot leave later user picks silenced.
            _setting = true;
            try { return _picker.Set(c); }
            finally { _setting = false; }
        }

        internal void ShowMode(bool full)
        {
            _mode.Clear();
            // The third argument marks the active mode, so exactly one of Tint and Full colour
            // shows as selected.
            var tint = UiControls.Button(_text("chestdecor_mode_tint"), () => _act.ModeClicked(false), !full);
            var fullBtn = UiControls.Button(_text("chestdecor_mode_full"), () => _act.ModeClicked(true), full);
            var toAll = UiControls.Button(_text("chestdecor_mode_all"), () => _act.ModeToAll());
            tint.style.flexGrow = 1;
            fullBtn.style.flexGrow = 1;
            var row = UiControls.Line(tint, fullBtn);
            // Tint and Full colour stay on one line; "apply to all" gets its own line below.
            row.style.flexWrap = Wrap.NoWrap;
            _mode.Add(row);
            _mode.Add(UiControls.Line(toAll));
        }

        internal void ShowStatus(bool dirty)
        { DecorWindowView.SetStatus(_status, dirty, _text); }
    }
}
