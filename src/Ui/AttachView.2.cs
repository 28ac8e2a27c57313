using System;
using System.Collections.Generic;
using KydlCore.Ui;
using UnityEngine;
using UnityEngine.UIElements;

namespace ChestDecor.Ui
{
    /// <summary>
    /// The Attachments page: the filter buttons, the search box with the page buttons, one page of
    /// items with an icon, a name, what each of them costs and an Attach button, the count of
    /// attached items and the notes.
    /// </summary>
    internal sealed class AttachView
    {
        internal TextField SearchField { get { return _search; } }

        private readonly Func<string, string> _text;
        private readonly IAttachActions _act;
        private readonly VisualElement _filters;
        private readonly VisualElement _rowsBox;
        private readonly List<Row> _rows = new List<Row>();
        private readonly Label _pageLabel;
        private readonly Label _status;
        private readonly TextField _search;

        internal AttachView(VisualElement page, Func<string, string> text, IAttachActions act)
        {
            _text = text;
            _act = act;

            _filters = new VisualElement();
            _filters.style.flexShrink = 0f;
            _filters.style.marginTop = 6f;
            page.Add(_filters);

            // Search
            _search = UiControls.TextField("", 40, (s) => _act.Search(s));
            // The page buttons only send -1 or +1; bounds checks on the page and the page count
            // are left to the actions.
            Button prev = UiControls.Button("<", () => _act.Page(-1), false);
            Button next = UiControls.Button(">", () => _act.Page(1), false);
            _pageLabel = UiKit.Label("", 22f, UiKit.Text, false);
            _pageLabel.style.width = 110f;
            _pageLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
            _pageLabel.style.flexShrink = 0f;

            VisualElement search = new VisualElement();
            search.style.flexDirection = FlexDirection.Row;
            search.style.alignItems = Align.Center;
            search.style.flexShrink = 0f;
            search.style.marginTop = 8f;
            VisualElement searchRow = UiControls.Row(text("chestdecor_search"), _search);
            searchRow.style.flexGrow = 1f;
            searchRow.style.flexShrink = 1f;
            searchRow.Q<Label>().style.width = 90f;
            search.Add(searchRow);
            search.Add(prev);
            search.Add(_pageLabel);
            search.Add(next);
            page.Add(search);

            _rowsBox = new VisualElement();
            _rowsBox.style.flexShrink = 0f;
            _rowsBox.style.marginTop = 6f;
            page.Add(_rowsBox);

            // Status and notes
            _status = DecorWindowView.Status("");
            page.Add(_status);
            page.Add(DecorWindowView.Notes(text, new[] { "chestdecor_note_attach1", "chestdecor_note_attach2", "chestdecor_note_attach3" }));

            UiLog.Verbose("AttachView: built");
        }

        /// <summary>Fills the filter buttons and returns how many there are.</summary>
        internal int ShowFilters(IList<KeyValuePair<string, string>> filters, string current)
        {
            _filters.Clear();
            VisualElement line = UiControls.Line();
            foreach (KeyValuePair<string, string> f in filters)
            {
                // The key is copied into a local variable inside the loop so that each button's
                // lambda captures its own filter id.
                string id = f.Key;
                Button b = UiControls.Button(f.Value, () => _act.Filter(id), id == current);
                b.style.minWidth = 108f;
                line.Add(b);
            }
            _filters.Add(line);
            return line.childCount;
        }

        // ---------- Rows ----------

        private Row MakeRow(int index)
        {
            Row row = new Row();
            row.Root = new VisualElement();
            row.Root.style.flexDirection = FlexDirection.Row;
            row.Root.style.alignItems = Align.Center;
            row.Root.style.flexShrink = 0f;
            row.Root.style.backgroundColor = UiKit.PanelLight;
            UiKit.Radius(row.Root, 4f);
            UiKit.Pad(row.Root, 4f, 6f);
            row.Root.style.marginTop = 3f;

            row.Icon = new VisualElement();
            row.Icon.pickingMode = PickingMode.Ignore;
            row.Icon.style.width = 40f;
            row.Icon.style.height = 40f;
            row.Icon.style.flexShrink = 0f;
            row.Icon.style.marginRight = 8f;

            row.Name = UiKit.Label("", 22f, UiKit.Text, false);
            row.Name.style.width = 230f;
            row.Name.style.flexShrink = 0f;
            row.Name.style.whiteSpace = WhiteSpace.Normal;

            row.Cost = UiKit.Label("", 18f, UiKit.Text, false);
            row.Cost.style.flexGrow = 1f;
            row.Cost.style.flexShrink = 1f;
            row.Cost.style.whiteSpace = WhiteSpace.Normal;

            // Each row is bound to its slot number, not to an item; Attach passes the slot on the
            // current page, so the actions must turn it into an item.
            row.Attach = UiControls.Button(_text("chestdecor_attach"), () => _act.Attach(index), true);
            row.Attach.style.width = 110f;

            row.Root.Add(row.Icon);
            row.Root.Add(row.Name);
            row.Root.Add(row.Cost);
            row.Root.Add(row.Attach);
            _rowsBox.Add(row.Root);
            return row;
        }

        internal int ShowRows(IList<AttachRowData> rows, int perPage)
        {
            while (_rows.Count < perPage) _rows.Add(MakeRow(_rows.Count));
            int shown = 0;
            for (int k = 0; k < _rows.Count; k++)
            {
                Row row = _rows[k];
                // A row shows only when there is data for it and it is within this page size;
                // extra rows left over from a larger page size stay hidden.
                bool show = k < rows.Count && k < perPage;
                row.Root.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
                if (!show) continue;

                AttachRowData d = rows[k];
                // Clearing the image on rows without an icon stops a reused row from showing the
                // icon of a previous item.
                row.Icon.style.backgroundImage = d.Icon != null ? new StyleBackground(d.Icon) : new StyleBackground(StyleKeyword.None);
                row.Name.text = d.Name ?? "";
                row.Cost.text = d.Cost ?? "";
                row.Cost.style.color = d.Affordable ? DecorWindowView.Good : DecorWindowView.Bad;
                DecorWindowView.SetEnabled(row.Attach, d.CanAttach);
                shown++;
            }
            return shown;
        }

        internal void ShowPage(int page, int pages, bool empty)
        {
            // The page number is zero-based in code and shown from one, so page 0 of 3 reads as 1
            // and 3.
            _pageLabel.text = empty ? _text("chestdecor_no_items") : _text("chestdecor_page").Replace("{0}", (page + 1).ToString()).Replace("{1}", pages.ToString());
        }

        internal void ShowCount(int count, int max)
        {
            // A count at or above the maximum shows the full text in gold; for example, 5 of 5 is
            // full.
            bool full = count >= max;
            _status.text = _text(full ? "chestdecor_full" : "chestdecor_attached_count").Replace("{0}", count.ToString()).Replace("{1}", max.ToString());
            _status.style.color = full ? UiKit.Gold : UiKit.Text;
        }

        private sealed class Row
        {
            internal VisualElement Root;
            internal VisualElement Icon;
            internal Label Name;
            internal Label Cost;
            internal Button Attach;
        }
    }
}
