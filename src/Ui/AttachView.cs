/*
 * Builds the item tab's widgets once and then repaints them from data the controller hands in:
 * category buttons, a search field beside previous/next page buttons and a page label, a board of
 * item rows, a count status line and notes. Every click or keystroke goes straight to the
 * IAttachActions it was given; the view keeps no page, filter or selection state of its own. Board
 * rows come from a pool that only grows, so repaints reuse the same elements.
 */
using System;
using System.Collections.Generic;
using KydlCore.Ui;
using UnityEngine;
using UnityEngine.UIElements;

namespace ChestDecor.Ui
{
    // One row of the select for items tab — pure data, the controller's translation.
    internal sealed class AttachRowData
    {
        /// <summary>
        /// Filled by the caller: a null Name or Cost shows as empty text, and Cost is shown exactly
        /// as given. Affordable only picks the cost tint, and CanAttach only greys or enables the
        /// Attach button.
        /// </summary>
        internal string Name;
        internal Sprite Icon;
        internal string Cost;
        internal bool Affordable;
        internal bool CanAttach;
    }

    // Item domain vocabulary: a curated category filter.
    internal sealed class AttachFilter
    {
        /// <summary>
        /// Id is what a click sends back through Filter, and it is what ShowFilters compares with
        /// the current id to mark the selected button; Text is only the caption.
        /// </summary>
        internal AttachFilter(string id, string text) { Id = id; Text = text; }
        internal string Id { get; }
        internal string Text { get; }
    }

    // The Attach items tab: the category buttons + one search field, the item
    // board (a fixed pool of board rows, shown per need), and the paging. It runs
    // nothing and decides nothing.
    internal sealed class AttachView
    {
        private const float SectionGap = 6f, BarGap = 8f;
        private const int SearchMaxLength = 40;
        private const float PageLabelWidth = 110f, SearchLabelWidth = 90f;
        private const float FilterButtonMinWidth = 108f;
        private const float RowRadius = 4f, RowPadVertical = 4f, RowPadHorizontal = 6f, RowGap = 3f;
        private const float IconSize = 40f, IconGap = 8f;
        private const float NameWidth = 230f, AttachButtonWidth = 110f;
        private sealed class Row
        {
            internal VisualElement Root, Icon;  // Root = the row ITSELF in the board: padded + full width, so the board background shows around everything
            internal Label Name, Cost;
            internal Button Attach;
        }

        private readonly IAttachActions _act;
        private readonly VisualElement _filters, _rowsBox;
        private readonly Label _pageLabel, _status;
        private readonly Func<string, string> _text;
        private readonly List<Row> _rows = new List<Row>();

        /// <summary>
        /// Children are added to the page in build order, which is also their order on screen. The
        /// filter and board containers stay empty until ShowFilters and ShowRows fill them.
        /// </summary>
        internal AttachView(VisualElement page, Func<string, string> text, IAttachActions act)
        {
            _text = text;
            _act = act;

            _filters = new VisualElement();
            _filters.style.flexShrink = 0f;
            _filters.style.marginTop = SectionGap;
            page.Add(_filters);

            // The search field with its label, beside the page buttons.
            SearchField = UiControls.TextField(string.Empty, SearchMaxLength, act.Search);
            // The page buttons send only a step of -1 or +1, and keeping the page in range is left
            // to the receiver.
            var prev = UiControls.Button(text("chestdecor_page_prev"), () => act.Page(-1));
            var next = UiControls.Button(text("chestdecor_page_next"), () => act.Page(1));
            _pageLabel = UiKit.TextLabel(string.Empty, TextRole.Body);
            _pageLabel.style.width = PageLabelWidth;
            _pageLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
            _pageLabel.style.flexShrink = 0f;
            var bar = new VisualElement();
            bar.style.flexDirection = FlexDirection.Row;
            bar.style.alignItems = Align.Center;
            bar.style.flexShrink = 0f;
            bar.style.marginTop = BarGap;
            var search = UiControls.Row(text("chestdecor_search"), SearchField);
            search.style.flexGrow = 1f;
            search.style.flexShrink = 1f;   // the search yields when the bar narrows
            search.Q<Label>().style.width = SearchLabelWidth;   // side by side, like the colours tab rows
            bar.Add(search);
            bar.Add(prev);
            bar.Add(_pageLabel);
            bar.Add(next);
            page.Add(bar);

            // The item board: a fixed pool of board rows, shown per need.
            _rowsBox = new VisualElement();
            _rowsBox.style.flexShrink = 0f;
            _rowsBox.style.marginTop = SectionGap;
            page.Add(_rowsBox);

            _status = DecorWindowView.Status(string.Empty);
            page.Add(_status);
            page.Add(DecorWindowView.Notes(text, new[]
                { "chestdecor_note_attach1", "chestdecor_note_attach2", "chestdecor_note_attach3" }));

            KydlCore.Common.ModLog.Verbose("AttachView: built");
        }

        internal TextField SearchField { get; }

        // Shows the category buttons; returns how many showed.
        internal int ShowFilters(IReadOnlyList<AttachFilter> filters, string current)
        {
            // Clearing first makes each call replace the previous buttons, so it can run whenever
            // the filter list or the current filter changes.
            _filters.Clear();
            var line = UiControls.Line();   // the category buttons wrap to a second line rather than run off the page
            foreach (var f in filters)
            {
                string id = f.Id;
                // The button is drawn as selected when its Id equals current by string equality; a
                // current that matches no Id leaves every button unselected.
                var b = UiControls.Button(f.Text, () => _act.Filter(id), f.Id == current);
                b.style.minWidth = FilterButtonMinWidth;
                line.Add(b);
            }
            _filters.Add(line);
            return line.childCount;
        }

        // Lazily builds the pool; each row is a board row itself: icon, name, cost,
        // Attach. The name has a fixed width; the cost takes the rest of the row.
        private Row MakeRow(int index)
        {
            var row = new Row();
            row.Root = new VisualElement();
            row.Root.style.flexDirection = FlexDirection.Row;
            row.Root.style.alignItems = Align.Center;
            row.Root.style.flexShrink = 0f;
            row.Root.style.backgroundColor = UiKit.PanelLight;  // the board-row colour
            UiKit.Radius(row.Root, RowRadius);
            UiKit.Pad(row.Root, RowPadVertical, RowPadHorizontal);
            row.Root.style.marginTop = RowGap;

            row.Icon = new VisualElement();
            row.Icon.pickingMode = PickingMode.Ignore;
            row.Icon.style.width = IconSize;
            row.Icon.style.height = IconSize;
            row.Icon.style.flexShrink = 0f;
            row.Icon.style.marginRight = IconGap;

            row.Name = UiKit.TextLabel(string.Empty, TextRole.Body);
            row.Name.style.width = NameWidth;
            row.Name.style.flexShrink = 0f;     // a stable slot width
            row.Name.style.whiteSpace = WhiteSpace.Normal;

            row.Cost = UiKit.TextLabel(string.Empty, TextRole.Small);
            row.Cost.style.flexGrow = 1f;       // the slot after the name
            row.Cost.style.flexShrink = 1f;
            row.Cost.style.whiteSpace = WhiteSpace.Normal;

            // The captured index is the slot position within the page, not an item id: slot 2
            // always calls Attach(2), whatever it shows. Mapping the slot to an item is left to
            // the receiver.
            row.Attach = UiControls.Button(_text("chestdecor_attach"), () => _act.Attach(index), primary: true);
            row.Attach.style.width = AttachButtonWidth;

            row.Root.Add(row.Icon);
            row.Root.Add(row.Name);
            row.Root.Add(row.Cost);
            row.Root.Add(row.Attach);
            _rowsBox.Add(row.Root);
            return row;
        }

        // Shows the rows on the board and hides the rest.
        internal int ShowRows(IReadOnlyList<AttachRowData> rows, int perPage)
        {
            // The pool only grows. A first call with perPage 8 builds slots 0 to 7, and a later
            // call with perPage 5 keeps all 8 and hides slots 5 to 7.
            while (_rows.Count < perPage)
                _rows.Add(MakeRow(_rows.Count));

            int shown = 0;
            for (int i = 0; i < _rows.Count; i++)
            {
                var row = _rows[i];
                // A slot shows only if it is within both the data and the page size. With 12 rows
                // and perPage 8, slots 0 to 7 show rows 0 to 7, and rows 8 to 11 are ignored.
                bool on = i < rows.Count && i < perPage;
                row.Root.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
                if (!on) continue;
                var r = rows[i];
                // Reused slots are overwritten field by field, so a null icon must clear the
                // background explicitly or the previous item's sprite would stay.
                row.Icon.style.backgroundImage = r.Icon != null
                    ? new StyleBackground(r.Icon)
                    : new StyleBackground(StyleKeyword.None);
                row.Name.text = r.Name ?? "";
                row.Cost.text = r.Cost ?? "";
                UiKit.Tint(row.Cost, r.Affordable
                    ? TextRole.AffordableCost : TextRole.UnaffordableCost);
                DecorWindowView.SetEnabled(row.Attach, r.CanAttach);
                shown++;
            }
            // This equals the smaller of rows.Count and perPage when perPage is not negative.
            return shown;
        }

        internal void ShowPage(int page, int pages, bool empty)
        {
            // page is zero-based and is shown one-based, so page 0 of 3 puts 1 for {0} and 3 for
            // {1}. When empty is set, the no-items text replaces the whole label and the numbers
            // are ignored.
            _pageLabel.text = empty ? _text("chestdecor_no_items")
                : _text("chestdecor_page").Replace("{0}", (page + 1).ToString()).Replace("{1}", pages.ToString());
        }

        internal void ShowCount(int count, int max)
        {
            // At or above max, the full text and the muted tint are used. A count of 5 with a max
            // of 5 counts as full, and a max of 0 makes any count full.
            bool full = count >= max;
            _status.text = _text(full ? "chestdecor_full" : "chestdecor_attached_count")
                .Replace("{0}", count.ToString()).Replace("{1}", max.ToString());
            UiKit.Tint(_status, full ? TextRole.Muted : TextRole.Body);
        }
    }
}
