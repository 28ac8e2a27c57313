using System;
using System.Collections.Generic;
using ChestDecor.Ui;
using KydlCore.Common;
using UnityEngine;
using UnityEngine.UIElements;

namespace ChestDecor
{
    /// <summary>
    /// The Attach-items tab.
    ///
    /// The catalogue is every object type that can actually be shown on a chest - see
    /// <see cref="AttachCatalog"/>. The only optional piece is an extra item pack; the button that
    /// shows its items appears only once that pack is listed.
    /// </summary>
    internal sealed class AttachPage : IAttachActions
    {
        /// <summary>
        /// The single open Attach tab. It is null while the window is closed, and every static
        /// entry point returns early on null.
        /// </summary>
        static AttachPage _page;

        // "kyitems" is the reserved ID of the KY-Items button - none of these filters uses it.
        static readonly string[] FilterIds = { "all", "trophy", "trader", "produce", "drop", "food", "ammo", "weapon", "armor", "decor" };

        /// <summary>
        /// Parallel to FilterIds: the filter at index i selects FilterValues[i]. Both arrays must
        /// keep the same length and order, or a filter click selects the wrong category.
        /// </summary>
        static readonly AttachCategory[] FilterValues =
        {
            AttachCategory.None, AttachCategory.Trophy, AttachCategory.Trader, AttachCategory.Produce, AttachCategory.Drop,
            AttachCategory.Food, AttachCategory.Ammo, AttachCategory.Weapon, AttachCategory.Armor, AttachCategory.Decor
        };

        /// <summary>
        /// Kept outside FilterIds so the KY-Items button can be added only when the pack is listed.
        /// CategoryOf maps it on its own.
        /// </summary>
        internal const string KyFilterId = "kyitems";

        /// <summary>
        /// The chest being decorated. It belongs to the editor session
        /// (<see cref="ChestDecorUI.Decor"/>).
        /// </summary>
        static ChestDecorator Decor => ChestDecorUI.Decor;

        /// <summary>
        /// Read on every use, so a changed setting takes effect on the next refresh without
        /// reopening the tab.
        /// </summary>
        static int PerPage => ModSettings.AttachRowsPerPage.Value;

        /// <summary>
        /// Every catalogue entry that passes the current filter and search, across all pages. It is
        /// rebuilt only by RefreshList.
        /// </summary>
        readonly List<AttachEntry> _filtered = new List<AttachEntry>();
        /// <summary>
        /// The entries behind the rows on screen, in row order. Attach(row) indexes this list, so
        /// it must be rebuilt together with the rows.
        /// </summary>
        readonly List<AttachEntry> _shown = new List<AttachEntry>();
        AttachView _view;

        string _filter = "all";
        string _search = "";
        /// <summary>
        /// Zero-based page. Page() can push it out of range; RefreshList clamps it back.
        /// </summary>
        int _pageIndex;
        /// <summary>
        /// Unscaled time at which Tick may next run RefreshRows.
        /// </summary>
        float _nextRefresh;
        /// <summary>
        /// False until the tab is first shown. Until then Tick and RefreshRows do nothing, so no
        /// rows are costed for a tab nobody has seen.
        /// </summary>
        bool _built;

        /// <summary>
        /// The view is created here, but no list is built until RefreshList runs when the tab is
        /// entered.
        /// </summary>
        internal static void Open(VisualElement page)
        {
            _page = new AttachPage();
            _page._view = new AttachView(page, ChestDecorUI.T, _page);
            ModLog.Verbose("AttachPage: opened (list is built when the tab is shown)");
        }

        internal static void Close()
        {
            _page = null;
        }

        internal static void Tick()
        {
            // Payability is re-evaluated only while this tab is visible and built.
            if (_page == null || !_page._built || ChestDecorUI.Tab != ChestDecorTab.Attach)
            {
                return;
            }

            // Every AttachRefreshSeconds the rows on screen are re-evaluated (payability of the
            // displayed buttons). The full list is rebuilt only on request or a filter click.
            if (Time.unscaledTime < _page._nextRefresh)
            {
                return;
            }

            RefreshRows();
        }

        /// <summary>
        /// Maps a filter ID to its category. An unknown ID gives None, which RefreshList treats as
        /// "no category filter", so a stray ID shows everything.
        /// </summary>
        static AttachCategory CategoryOf(string id)
        {
            if (id == KyFilterId)
            {
                return AttachCategory.KyItems;
            }

            int i = Array.IndexOf(FilterIds, id);
            return i < 0 ? AttachCategory.None : FilterValues[i];
        }

        /// <summary>
        /// Rebuilds the filter buttons and the FILTERED list from the catalogue, the chosen filter and
        /// the search text, then the rows on screen. Returns how many entries pass.
        /// </summary>
        internal static int RefreshList()
        {
            if (_page == null || Decor == null)
            {
                return 0;
            }

            AttachPage page = _page;
            // Set before any early exit below so RefreshRows and Tick start working from the first
            // build on.
            page._built = true;

            bool kyListed = AttachCatalog.HasKyItems;

            // The pack can come and go between opens. If the player had picked its filter and it is
            // no longer there, the empty list it would show is wrong - go back to everything.
            if (page._filter == KyFilterId && !kyListed)
            {
                ModLog.Verbose("AttachPage: KY-Items filter gone (no KY-Items listed any more) - back to All");
                page._filter = "all";
            }

            // The filter buttons come from the table above: one entry there grows a filter here.
            var filters = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < FilterIds.Length; i++)
            {
                // The label of each filter button comes from the localisation key
                // "chestdecor_filter_" plus its ID.
                filters.Add(new KeyValuePair<string, string>(FilterIds[i], ChestDecorUI.T("chestdecor_filter_" + FilterIds[i])));
            }

            if (kyListed)
            {
                filters.Add(new KeyValuePair<string, string>(KyFilterId, ChestDecorUI.T("chestdecor_filter_kyitems")));
            }

            // Called before the list is filled so the selected button matches the filter that was
            // just corrected above.
            page._view.ShowFilters(filters, page._filter);

            page._filtered.Clear();
            AttachCategory wanted = CategoryOf(page._filter);
            // An empty or whitespace-only search matches every entry.
            string needle = page._search == null ? "" : page._search.Trim();
            foreach (AttachEntry e in AttachCatalog.Entries)
            {
                if (!e.Listed)
                {
                    continue;
                }

                // Categories is a bit set, and an entry passes if it has the wanted bit among
                // others. None skips the category test entirely.
                if (wanted != AttachCategory.None && (e.Categories & wanted) == 0)
                {
                    continue;
                }

                // The search runs on the shown name and on the prefab, so both the friendly name and
                // the raw ID find the row.
                if (needle.Length > 0
                    && e.DisplayName.IndexOf(needle, StringComparison.OrdinalIgnoreCase) < 0
                    && e.Prefab.IndexOf(needle, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                page._filtered.Add(e);
            }

            // At least one page, even when nothing passes. For example, 23 entries at 10 per page
            // gives CeilToInt(2.3) = 3 pages, and 0 entries gives 1.
            int pageCount = Mathf.Max(1, Mathf.CeilToInt(page._filtered.Count / (float)PerPage));
            // Here the index from a Page() step or a shrunk list is brought back into range. With
            // 3 pages, an index of 5 becomes 2 and -1 becomes 0.
            page._pageIndex = Mathf.Clamp(page._pageIndex, 0, pageCount - 1);

            page._view.ShowPage(page._pageIndex, pageCount, page._filtered.Count == 0);
            ModLog.Verbose("AttachPage: filter '" + page._filter + "', search '" + needle + "' -> " + page._filtered.Count + " entr(ies), page " + (page._pageIndex + 1) + " / " + pageCount
                + (kyListed ? " (KY-Items button shown, " + AttachCatalog.KyListed + " item(s))" : ""));
            // The rows depend on the filtered list and the page index just set, so they are
            // refreshed last.
            RefreshRows();
            return page._filtered.Count;
        }

        /// <summary>
        /// Updates the rows on the current page only: names, costs and payability, plus the
        /// attachment counter. Returns what the view reports for the rows shown.
        /// </summary>
        internal static int RefreshRows()
        {
            if (_page == null || Decor == null || !_page._built)
            {
                return 0;
            }

            AttachPage page = _page;
            // Any refresh, manual or from Tick, pushes the next automatic one a full interval
            // away.
            page._nextRefresh = Time.unscaledTime + ModSettings.AttachRefreshSeconds.Value;
            Player player = Player.m_localPlayer;
            int max = Decor.MaxAttachments;
            // When the chest already holds its maximum, every row shows as not attachable,
            // including affordable ones.
            bool full = ChestDecorUI.SavedAtt.Count >= max;

            page._shown.Clear();
            var rows = new List<AttachRowData>();
            // The rows start at page index × PerPage and stop at the end of the list or after
            // PerPage rows. For example, page 2 at 10 per page covers entries 20 to 29.
            for (int i = page._pageIndex * PerPage; i < page._filtered.Count && rows.Count < PerPage; i++)
            {
                AttachEntry e = page._filtered[i];

                // Evaluated per row on each refresh, because the player's inventory can change
                // while the window is open.
                bool canAfford = AttachCost.Evaluate(player, e, out string costNote);
                string cost = AttachCost.Describe(e);
                rows.Add(new AttachRowData
                {
                    Icon = e.Icon,

                    // Entries with their own row label use it; everything else keeps the display name.
                    Name = e.RowLabel ?? e.DisplayName,

                    // The price, and - when it cannot be paid - what is missing.
                    Cost = canAfford || string.IsNullOrEmpty(costNote) ? cost : cost + "\n" + costNote,
                    Affordable = canAfford,
                    CanAttach = canAfford && !full
                });
                page._shown.Add(e);
            }

            int usedRows = page._view.ShowRows(rows, PerPage);
            page._view.ShowCount(ChestDecorUI.SavedAtt.Count, max);
            return usedRows;
        }

        // IAttachActions - the window's input surface.

        public void Filter(string id)
        {
            ModLog.Verbose("AttachPage: filter '" + id + "' chosen");
            _filter = id;
            _pageIndex = 0;
            RefreshList();
        }

        public void Search(string text)
        {
            _search = text != null ? text : "";
            _pageIndex = 0;
            RefreshList();
        }

        /// <summary>
        /// The index is not clamped here; RefreshList clamps it, so a step past either end lands on
        /// the first or last page.
        /// </summary>
        public void Page(int delta)
        {
            _pageIndex += delta;
            RefreshList();
        }

        public void Attach(int row)
        {
            // The row index comes from the view and may refer to rows that have since been
            // replaced, so it is bounds-checked against _shown.
            if (Decor == null || row < 0 || row >= _shown.Count)
            {
                return;
            }

            AttachEntry e = _shown[row];
            Player p = Player.m_localPlayer;
            if (e == null || p == null)
            {
                return;
            }

            ModLog.Verbose("AttachPage: attach '" + e.Prefab + "' clicked (" + e.Categories + ", cost " + e.Cost + ")");

            // The attachments are shared by every client, so before a NEW one goes on it must be
            // certain the chest is still ours to edit and the list on it is still the one this window
            // reads - the other side can have changed it, or taken the chest over.
            if (!ChestDecorUI.CanChangeAttachments())
            {
                return;
            }

            // Re-checked at the click too, not just on the buttons: another client's attach can have
            // filled the chest while it was still on screen, and paying for an object that cannot go
            // on would produce nothing.
            if (ChestDecorUI.SavedAtt.Count >= Decor.MaxAttachments)
            {
                ChestDecorUI.Toast("This chest can't hold more attachments.");
                return;
            }

            // Checked before any payment so that an object with no showable model is never paid
            // for.
            var model = AttachVisuals.GetModel(e.Object);
            if (!model.Valid)
            {
                ChestDecorUI.Toast(e.DisplayName + " has no model that can be shown.");
                return;
            }

            // Affordability is checked again NOW, at the click.
            if (!AttachCost.Evaluate(p, e, out string note))
            {
                ChestDecorUI.Toast(string.IsNullOrEmpty(note) ? "You can't afford that." : note);
                // The row is redrawn so its button reflects what the player can actually pay now.
                RefreshRows();
                return;
            }

            // What the payment comes to, per material - read BEFORE it is taken, and recorded on the
            // attachment so it can be refunded.
            bool paid = !AttachCost.IsFree(p);
            List<PaidMaterial> cover = paid ? AttachPayment.CostOf(e) : new List<PaidMaterial>();

            // Now actually taken. The attach is dropped if this fails, so nothing is taken and then vanishes.
            if (!AttachPayment.Pay(p, e))
            {
                ModLog.Warn("AttachPage: paying for '" + e.Prefab + "' failed");
                ChestDecorUI.Toast("Could not pay for " + e.DisplayName + ".");
                return;
            }

            // The current count is passed so the new attachment is created for the next slot in
            // the saved list.
            var attachment = Decor.CreateDefault(e.Prefab, ChestDecorUI.SavedAtt.Count);
            attachment.Paid = paid; // whether it was paid for
            attachment.Cost = cover; // what was paid with - the chest remembers, so it can be refunded

            // Into the live list AND the saved one, then on the chest - so a later save writes a list
            // that still includes this object.
            ChestDecorUI.SavedAtt.Add(attachment);
            // A clone goes into the working list so that later edits to it do not change the saved
            // copy.
            ChestDecorUI.WorkAtt.Add(attachment.Clone());
            // Both lists now end with the new attachment, so removing the last element of each
            // undoes exactly this attach.
            if (!Decor.SaveAttachments(ChestDecorUI.SavedAtt))
            {
                // Saving to the chest failed - take the attach back off the lists and give the price
                // back, or the object would show and then silently vanish on reload.
                ChestDecorUI.SavedAtt.RemoveAt(ChestDecorUI.SavedAtt.Count - 1);
                ChestDecorUI.WorkAtt.RemoveAt(ChestDecorUI.WorkAtt.Count - 1);
                AttachPayment.Refund(p, p.transform.position, attachment);
                ModLog.Warn("AttachPage: saving '" + e.Prefab + "' to the chest failed - payment returned");
                ChestDecorUI.Toast("Could not attach to the chest.");
                RefreshRows();
                return;
            }

            Decor.ShowAttachments(ChestDecorUI.WorkAtt);
            // The new attachment is the last item in the working list; selecting it lets the
            // Position tab start on it.
            PositionPage.SelectedIndex = ChestDecorUI.WorkAtt.Count - 1;
            ModLog.Check("AttachPage: attachments on the chest after attaching", ChestDecorUI.SavedAtt.Count, ChestDecorUI.WorkAtt.Count);
            ModLog.Verbose("AttachPage: attached '" + e.Prefab + "' (" + (paid ? cover.Count + " material(s) paid" : "free") + "), now " + ChestDecorUI.SavedAtt.Count + " / " + Decor.MaxAttachments);
            ChestDecorUI.Toast("Attached " + e.DisplayName);

            // This row's Affordable / CanAttach just changed after the payment; the attach does not
            // change which rows pass the filter, so only the rows and the counter are refreshed.
            RefreshRows();
        }
    }
}
