/*
 * Builds the Position tab once, appending these parts under the given page in order: an
 * attached-item list, one slider per axis, Save, Revert and Reset buttons, and a status line. User
 * input leaves only through IPositionActions. Each slider drag, item pick, removal, save, revert
 * and reset calls one of its methods. The owner pushes state back in with ShowItems, SetSlider,
 * SetValue, SetEnabled and ShowStatus. These rebuild only the item list and never recreate the
 * sliders, so the slider rows keep their place.
 */
namespace ChestDecor.Ui;

using System;
using System.Collections.Generic;
using KydlCore.Ui;
using UnityEngine.UIElements;

/// <summary>
/// The <b>Position</b> tab: the chest's attached items and their position
/// sliders.
///
/// <para>
/// Built once and refreshed afterwards, so the sliders keep their place
/// when the item list changes under them.
/// </para>
/// </summary>
internal sealed class PositionView
{
    /// <summary>
    /// Number of sliders, matching the length of AxisKeys and Formats: axes 0–2 are position, 3–5
    /// rotation and 6 size. Every method that takes an axis indexes the arrays directly, so an axis
    /// outside 0–6 throws IndexOutOfRangeException.
    /// </summary>
    internal const int Axes = 7;

    /// <summary>
    /// Width of a slider's axis label, fixed so every slider begins at the
    /// same x.
    /// </summary>
    private const int AxisLabelWidth = 190;

    /// <summary>Width of the Remove button next to each attached item.</summary>
    private const int RemoveButtonWidth = 110;

    /// <summary>Axis label keys.</summary>
    private static readonly string[] AxisKeys =
    {
        "chestdecor_axis_x", "chestdecor_axis_y", "chestdecor_axis_z",
        "chestdecor_axis_tilt", "chestdecor_axis_turn", "chestdecor_axis_roll",
        "chestdecor_axis_size",
    };

    /// <summary>Readout formats: the units line up with the axis label.</summary>
    private static readonly string[] Formats =
    {
        "0.00", "0.00", "0.00",   // metres: centimetre precision
        "0", "0", "0",            // degrees
        "0.00",                   // x factor
    };

    /// <summary>
    /// Marks every 12.5 % across the travel: 9 dots each, the ends at the
    /// track's left and right edge.
    /// </summary>
    private static readonly float[] Marks =
    {
        0f, .125f, .25f, .375f, .5f, .625f, .75f, .875f, 1f,
    };

    private readonly IPositionActions _act;
    /// <summary>
    /// Holds the item rows; each ShowItems call empties it and fills it again.
    /// </summary>
    private readonly VisualElement _items;
    private readonly Label _status;
    /// <summary>
    /// Turns a text key into display text for every heading, label, button and note on the page.
    /// </summary>
    private readonly Func<string, string> _text;

    /// <summary>
    /// Created in the constructor and never replaced; later calls only re-range these sliders or
    /// set their values.
    /// </summary>
    private readonly UiSlider[] _sliders = new UiSlider[Axes];

    /// <summary>
    /// Builds the page under <paramref name="page"/>.
    /// </summary>
    internal PositionView(VisualElement page, Func<string, string> text, IPositionActions act)
    {
        _text = text;
        _act = act;

        page.Add(UiControls.Heading(text("chestdecor_attached_items")));

        // Sized to its rows, not grown into the panel, so the Position heading
        // follows straight beneath it.
        _items = new VisualElement();
        _items.style.flexShrink = 0;
        page.Add(_items);

        page.Add(UiControls.Heading(text("chestdecor_tab_position")));

        for (var axis = 0; axis < Axes; axis++)
        {
            // A copy of the loop counter: the for variable is shared across iterations, so a
            // lambda that captured axis directly would see 7 for every slider.
            var a = axis;
            // Starts at 0–1 with value 0.5 until SetSlider re-ranges it; a drag reports the axis
            // and the new value to _act.Slider.
            _sliders[axis] = new UiSlider(0f, 1f, 0.5f, Formats[axis], v => _act.Slider(a, v), Marks);

            // One row per axis
            var row = UiControls.Row(text(AxisKeys[axis]), _sliders[axis].Root);

            // A fixed label width so every slider begins at the same x.
            row.Q<Label>().style.width = AxisLabelWidth;

            page.Add(row);
        }

        page.Add(UiControls.Note(text("chestdecor_note_dots")));

        var save = UiControls.Button(text("chestdecor_save"), () => _act.Save(), primary: true);
        var revert = UiControls.Button(text("chestdecor_revert"), () => _act.Revert());
        var reset = UiControls.Button(text("chestdecor_reset_item"), () => _act.ResetItem());
        // Button order in the action row: Save, Revert, Reset item.
        page.Add(DecorWindowView.Actions(save, revert, reset));

        _status = DecorWindowView.Status(string.Empty);
        page.Add(_status);

        page.Add(DecorWindowView.Notes(text, new[] { "chestdecor_note_pos1", "chestdecor_note_pos2" }));

        KydlCore.Common.ModLog.Verbose("PositionView: built");
    }

    /// <summary>
    /// Fills the item list; returns how many rows it now holds.
    /// </summary>
    internal int ShowItems(IList<string> names, int selected)
    {
        // Clearing first stops repeated calls from stacking rows; only this container changes, and
        // the sliders below it stay put.
        _items.Clear();

        if (names.Count == 0)
        {
            _items.Add(UiControls.Note(_text("chestdecor_nothing_attached")));
            // Returns 0 although the container now holds the note, so callers can tell an empty
            // list from a list with rows.
            return 0;
        }

        for (var i = 0; i < names.Count; i++)
        {
            var idx = i;

            // Item button and its Remove button share one row
            var r = new VisualElement();
            r.style.flexDirection = FlexDirection.Row;
            r.style.flexShrink = 0;

            // Highlights the row whose index equals selected; a selected value outside the range,
            // such as -1, highlights none.
            r.Add(DecorWindowView.RowButton(names[i], i == selected, null, () => _act.Select(idx)));
            var remove = UiControls.Button(_text("chestdecor_remove"), () => _act.Remove(idx));

            // Fixed width
            remove.style.width = RemoveButtonWidth;
            r.Add(remove);

            _items.Add(r);
        }

        // Each name adds exactly one row, so this equals names.Count: three names give 3.
        return _items.childCount;
    }

    /// <summary>
    /// Re-ranges one axis' slider and sets its value without running its
    /// callback.
    /// </summary>
    internal bool SetSlider(int axis, float min, float max, float value)
    {
        var slider = _sliders[axis];
        // The range is set before the value, so the value is placed against the new bounds, not
        // the old ones.
        slider.SetRange(min, max);
        // Set without notify, so values loaded from saved data do not reach _act.Slider as if the
        // user had dragged the slider; passes back UiSlider's result.
        return slider.SetValueWithoutNotify(value);
    }

    /// <summary>Sets a slider's value without running its callback.</summary>
    internal bool SetValue(int axis, float value)
    {
        return _sliders[axis].SetValueWithoutNotify(value);
    }

    /// <summary>Bottom of the slider's current range.</summary>
    internal float Min(int axis)
    { return _sliders[axis].Min; }

    /// <summary>Top of the slider's current range.</summary>
    internal float Max(int axis)
    { return _sliders[axis].Max; }

    /// <summary>
    /// Enables or greys every slider.
    /// </summary>
    internal void SetEnabled(bool on)
    {
        foreach (var slider in _sliders)
        { slider.Enabled = on; }
    }

    internal void ShowStatus(bool dirty)
    {
        // DecorWindowView.SetStatus picks the wording for the dirty flag and writes it into the
        // label built in the constructor.
        DecorWindowView.SetStatus(_status, dirty, _text);
    }
}
