using System;
using System.Collections.Generic;
using KydlCore.Ui;
using UnityEngine;
using UnityEngine.UIElements;
using static ChestDecor.Common.Loc;
namespace ChestDecor.Ui
{
    /// <summary>
    /// The Position tab: attached item rows, axis sliders, reset / save / revert and the notes. Everything that
    /// says what to do is on the window controller.
    /// </summary>
    internal sealed class PositionView // component: build and refresh the Position page controls without saving or applying anything
    {
        /// <summary>
        /// Axis order is x, y, z, tilt, turn, roll, size; AxisKeys and Formats are indexed by it,
        /// and so is the axis number passed to the controller.
        /// </summary>
        internal const int Axes = 7;

        private static readonly string[] AxisKeys = { "chestdecor_axis_x", "chestdecor_axis_y", "chestdecor_axis_z",
            "chestdecor_axis_tilt", "chestdecor_axis_turn", "chestdecor_axis_roll", "chestdecor_axis_size" };
        /// <summary> Value format per axis: two decimals for offsets and size, whole degrees for the angles. </summary>
        private static readonly string[] Formats = { "0.00", "0.00", "0.00", "0", "0", "0", "0.00" };
        /// <summary> One snap dot every eighth of the range, the same on every axis. </summary>
        private static readonly float[] Marks = { 0f, .125f, .25f, .375f, .5f, .625f, .75f, .875f, 1f };

        private readonly Func<string, string> _text;
        private readonly IPositionActions _act;
        private readonly VisualElement _items;
        private readonly Label _status;
        private readonly UiSlider[] _sliders = new UiSlider[Axes];

        internal PositionView(VisualElement page, Func<string, string> text, IPositionActions act)
        {
            _text = text;
            _act = act;
            page.Add(UiControls.Heading(text("chestdecor_attached_items")));
            _items = new VisualElement();
            _items.style.flexShrink = 0;
            page.Add(_items);
            page.Add(UiControls.Heading(text("chestdecor_tab_position")));
            for (int a = 0; a < Axes; a++)
            {
                var axis = a;
                // Sliders start on 0..1 at the midpoint; real ranges come later through SetSlider.
                _sliders[a] = new UiSlider(0f, 1f, 0.5f, Formats[a], v => _act.Slider(axis, v), Marks);
                var row = UiControls.Row(text(AxisKeys[a]), _sliders[a].Root);
                // A fixed label width lines up all seven sliders.
                row.Q<Label>().style.width = 190;
                page.Add(row);
            }
            page.Add(UiControls.Note(text("chestdecor_note_dots")));
            var save = UiControls.Button(text("chestdecor_save"), () => _act.Save(), primary: true);
            var revert = UiControls.Button(text("chestdecor_revert"), () => _act.Revert());
            var reset = UiControls.Button(text("chestdecor_reset_item"), () => _act.ResetItem());
            page.Add(DecorWindowView.Actions(save, revert, reset));
            _status = DecorWindowView.Status("");
            page.Add(_status);
            page.Add(DecorWindowView.Notes(text, new[] { "chestdecor_note_pos1", "chestdecor_note_pos2" }));
            UiLog.Verbose("PositionView: built");
        }

        // ----------------------------------------------------------------- the refresh surface

        /// <summary> Replace the attached-item rows; returns the number of rows shown. </summary>
        internal int ShowItems(IList<string> names, int selected)
        {
            _items.Clear();
            if (names.Count == 0)
            {
                _items.Add(UiControls.Note(_text("chestdecor_nothing_attached")));
                // Returns 0 even though the note was added, so the result counts item rows only.
                return 0;
            }
            for (int i = 0; i < names.Count; i++)
            {
                var idx = i;
                var line = new VisualElement();
                line.style.flexDirection = FlexDirection.Row;
                line.style.flexShrink = 0;
                line.Add(DecorWindowView.RowButton(names[i], i == selected, null, () => _act.Select(idx)));
                var remove = UiControls.Button(_text("chestdecor_remove"), () => _act.Remove(idx));
                remove.style.width = 110;
                line.Add(remove);
                _items.Add(line);
            }
            return _items.childCount;
        }

        /// <summary> Re-range one slider (type-dependent ranges) and put <paramref name="value"/> on it silently. </summary>
        internal bool SetSlider(int axis, float min, float max, float value)
        {
            var s = _sliders[axis];
            // The range is set before the value, so the value is judged against the new limits
            // rather than the old ones.
            s.SetRange(min, max);
            return s.SetValueWithoutNotify(value);
        }

        /// <summary> Put <paramref name="value"/> on a slider without raising its handler. </summary>
        internal bool SetValue(int axis, float value) => _sliders[axis].SetValueWithoutNotify(value);
        internal float Min(int axis) => _sliders[axis].Min;
        internal float Max(int axis) => _sliders[axis].Max;

        internal void SetEnabled(bool on)
        {
            // Only the sliders are toggled; the item rows and the action buttons stay active.
            foreach (var s in _sliders) s.Enabled = on;
        }

        internal void ShowStatus(bool dirty)
        { DecorWindowView.SetStatus(_status, dirty, _text); }
    }
}
