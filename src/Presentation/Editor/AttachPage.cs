/*
 * Drives the editor's Attach tab through one static page instance, created by Open and dropped by
 * Close, which receives the view's filter, search, paging and attach actions via IAttachActions.
 * RefreshList narrows the catalog to listed entries matching category and search, clamps the page
 * index and calls RefreshRows. RefreshRows fills the visible rows and rebuilds _shown so a clicked
 * row number maps straight back to its entry. Tick repeats RefreshRows on a timer while the tab is
 * visible so affordability stays current. Attaching runs MayAttach, PayFor and Store in order, and
 * Store rolls back and refunds when the chest can't be saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using KydlCore.Common;
using ChestDecor.Core;
using ChestDecor.Configuration;
using ChestDecor.Features.Decoration.Infrastructure;
using ChestDecor.Features.Attachments.Infrastructure;
using ChestDecor.Features.Attachments.Domain;
using ChestDecor.Ui;

namespace ChestDecor.Presentation.Editor
{
    /// <summary>
    /// The Attach tab of the editor: pick something and put it on the chest.
    /// </summary>
    internal sealed class AttachPage : IAttachActions
    {
        /// <summary>
        /// Parallel to FilterValues: the id at each index selects the category at the same index,
        /// e.g. "ammo" at 6 maps to AttachCategory.Ammo, and "all" maps to None, which Passes
        /// treats as no category filter.
        /// </summary>
        private static readonly string[] FilterIds = { "all", "trophy", "trader", "produce", "drop",
                                                       "food", "ammo", "weapon", "armor", "decor" };
        private static readonly AttachCategory[] FilterValues =
        {
            AttachCategory.None, AttachCategory.Trophy, AttachCategory.Trader, AttachCategory.Produce,
            AttachCategory.Drop, AttachCategory.Food, AttachCategory.Ammo, AttachCategory.Weapon,
            AttachCategory.Armor, AttachCategory.Decor
        };
        /// <summary>
        /// Kept out of FilterIds because its button is offered only while the catalog lists
        /// KY-Items.
        /// </summary>
        internal const string KyFilterId = "kyitems";

        /// <summary>
        /// The one open page; null while the editor is closed, which makes every static entry point
        /// return early.
        /// </summary>
        private static AttachPage _page;

        /// <summary>
        /// Every listed entry passing the current filter and search, across all pages.
        /// </summary>
        private readonly List<AttachEntry> _filtered = new List<AttachEntry>();
        /// <summary>
        /// Only the current page's entries, in row order, so Attach can look up a row number
        /// directly.
        /// </summary>
        private readonly List<AttachEntry> _shown = new List<AttachEntry>();
        /// <summary>
        /// Stays false until RefreshList has run once, holding Tick and RefreshRows off before the
        /// tab is first shown.
        /// </summary>
        private bool _built;
        /// <summary>
        /// Unscaled time before which Tick won't refresh rows; pushed forward by each RefreshRows
        /// call.
        /// </summary>
        private float _nextRefresh;
        private string _filter = "all";
        private string _search = "";
        private int _pageIndex;
        private AttachView _view;

        private static ChestDecorator Decor { get { return ChestDecorUI.Decor; } }
        /// <summary>
        /// Read from the settings on each use, so a changed value takes effect at the next refresh.
        /// </summary>
        private static int PerPage { get { return ModSettings.AttachRowsPerPage.Value; } }

        public void Filter(string id)
        {
            ModLog.Verbose("AttachPage: filter '" + id + "' chosen");
            // A new filter or search starts again on the first page.
            _filter = id; _pageIndex = 0; RefreshList();
        }
        public void Search(string text)
        {
            if (RuleLog.IsOn()) ModLog.Verbose("AttachPage.Search(text=" + text + ")");
            _search = text ?? ""; _pageIndex = 0; RefreshList();
        }
        public void Page(int delta)
        {
            if (RuleLog.IsOn()) ModLog.Verbose("AttachPage.Page(delta=" + delta + ")");
            // The index may step past either end here; RefreshList clamps it back into range.
            _pageIndex += delta; RefreshList();
        }
        public void Attach(int row)
        {
            // A row outside the current page, or no decorator, gives a null entry, and then
            // nothing is charged or stored.
            AttachEntry entry = Decor != null && row >= 0 && row < _shown.Count ? _shown[row] : null;
            Player player = Player.m_localPlayer;
            ChestAttachment attachment = null;
            if (entry != null && player != null && MayAttach(entry, player)) attachment = PayFor(entry, player);
            if (attachment != null) Store(entry, player, attachment);
            if (RuleLog.IsOn()) ModLog.Every("AttachPage.Attach", RuleLog.StatusSeconds,
                "AttachPage.Attach: row " + row + ", '" + entry?.Prefab + "', paid and stored " + (attachment != null));
        }

        private bool MayAttach(AttachEntry entry, Player player)
        {
            ModLog.Verbose("AttachPage: attach '" + entry.Prefab + "' clicked (" + entry.Categories + ", cost " + entry.Cost + ")");
            bool ok = false;
            string reason = null;
            // Checks run in order and only the first failure is reported: editor guard, full
            // chest, no valid model, then cost.
            if (EditorGuards.CanChangeAttachments())
            {
                if (ChestDecorUI.SavedAtt.Count >= ChestDecorator.MaxAttachments)
                    ChestDecorUI.Toast(ChestDecorUI.T("chestdecor_toast_chest_full"));
                else if (!AttachVisuals.GetModel(entry.Object).Valid)
                    ChestDecorUI.Toast(entry.DisplayName + " has no model that can be shown.");
                else if (!AttachCost.Evaluate(player, entry, out reason))
                {
                    ChestDecorUI.Toast(string.IsNullOrEmpty(reason) ? "You can't afford that." : reason);
                    // Redraws the rows so the list reflects the affordability that just failed.
                    RefreshRows();
                }
                else ok = true;
            }
            if (RuleLog.IsOn()) ModLog.Every("AttachPage.MayAttach", RuleLog.StatusSeconds,
                "AttachPage.MayAttach: returns " + ok + " - '" + entry.Prefab + "', reason " + (reason ?? "<none>"));
            return ok;
        }

        private ChestAttachment PayFor(AttachEntry entry, Player player)
        {
            // Whether materials are charged is decided before paying, and the cost is captured up
            // front so removal can later refund exactly what was recorded; a free attach records
            // an empty list and Paid false.
            bool paid = !AttachCost.IsFree(player);
            List<PaidMaterial> cost = paid ? AttachCostRecord.CostOf(entry) : new List<PaidMaterial>();
            ChestAttachment attachment = null;
            if (AttachPayment.Pay(player, entry))
            {
                attachment = Decor.CreateDefault(entry.Prefab, ChestDecorUI.SavedAtt.Count);
                attachment.Paid = paid;
                attachment.Cost = cost;
            }
            else
            {
                ModLog.Warn("AttachPage: paying for '" + entry.Prefab + "' failed");
                ChestDecorUI.Toast(ChestDecorUI.T("chestdecor_toast_pay_failed").Replace("{0}", entry.DisplayName));
            }
            if (RuleLog.IsOn()) ModLog.Every("AttachPage.PayFor", RuleLog.StatusSeconds, "AttachPage.PayFor: returns " + attachment +
                " - '" + entry.Prefab + "', charged " + paid + ", " + cost.Count + " material(s)");
            return attachment;
        }

        private void Store(AttachEntry entry, Player player, ChestAttachment attachment)
        {
            // Added to both lists before saving because SaveAttachments is handed SavedAtt itself;
            // the lists grow together to stay index-aligned.
            ChestDecorUI.SavedAtt.Add(attachment);
            ChestDecorUI.WorkAtt.Add(attachment.Clone());
            if (Decor.SaveAttachments(ChestDecorUI.SavedAtt))
            {
                Decor.ShowAttachments(ChestDecorUI.WorkAtt);
                // Selects the attachment just added, the last index of the working list.
                PositionPage.SelectedIndex = ChestDecorUI.WorkAtt.Count - 1;
                ModLog.Check("AttachPage: attachments on the chest after attaching", ChestDecorUI.SavedAtt.Count, ChestDecorUI.WorkAtt.Count);
                ModLog.Verbose("AttachPage: attached '" + entry.Prefab + "' (" +
                               (attachment.Paid ? attachment.Cost.Count + " material(s) paid" : "free") +
                               "), now " + ChestDecorUI.SavedAtt.Count + " / " + ChestDecorator.MaxAttachments);
                ChestDecorUI.Toast(ChestDecorUI.T("chestdecor_toast_attached").Replace("{0}", entry.DisplayName));
            }
            else
            {
                // On a failed save, the just-added last item is dropped from both lists and the
                // payment is handed back at the player's position.
                ChestDecorUI.SavedAtt.RemoveAt(ChestDecorUI.SavedAtt.Count - 1);
                ChestDecorUI.WorkAtt.RemoveAt(ChestDecorUI.WorkAtt.Count - 1);
                AttachHandOut.Refund(player, player.transform.position, attachment);
                ModLog.Warn("AttachPage: saving '" + entry.Prefab + "' to the chest failed - payment returned");
                ChestDecorUI.Toast(ChestDecorUI.T("chestdecor_toast_attach_failed"));
            }
            RefreshRows();
        }

        // The Attach tab's own list and search row live in the UXML; this page only
        // fills them in, so no element is built (or wired) from C#.

        internal static void Open(VisualElement page)
        {
            // Each opening starts a fresh page, so filter, search and page return to their
            // defaults; the list itself waits for RefreshList.
            _page = new AttachPage();
            _page._view = new AttachView(page, ChestDecorUI.T, _page);
            ModLog.Verbose("AttachPage: opened (list is built when the tab is shown, filter=" + _page._filter + ")");
        }

        internal static void Close()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("AttachPage.Close: page open=" + (_page != null));
            _page = null;
        }

        internal static void Tick()
        {
            if (RuleLog.IsOn()) ModLog.Every("AttachPage.Tick", RuleLog.StatusSeconds, "AttachPage.Tick: page open=" + (_page != null));
            // Rows refresh only while the page exists, has been built and the Attach tab is
            // active.
            if (_page == null || !_page._built || ChestDecorUI.Tab != ChestDecorTab.Attach)
            { if (RuleLog.IsOn()) ModLog.Every("AttachPage.Tick:53", RuleLog.StatusSeconds, "AttachPage.Tick: returns - when _page == null || !_page._built || ChestDecorUI.Tab != ChestDecorTab.Attach: _page=" + _page + ", ChestDecorUI.Tab=" + ChestDecorUI.Tab + ", ChestDecorTab.Attach=" + ChestDecorTab.Attach); return; }
            // Limits the timed refresh to once per AttachRefreshSeconds; a RefreshRows call
            // triggered by an action also restarts this wait.
            if (Time.unscaledTime < _page._nextRefresh)
            { if (RuleLog.IsOn()) ModLog.Every("AttachPage.Tick:54", RuleLog.StatusSeconds, "AttachPage.Tick: returns - when Time.unscaledTime < _page._nextRefresh: Time.unscaledTime=" + Time.unscaledTime + ", _page._nextRefresh=" + _page._nextRefresh); return; }
            RefreshRows();
        }

        private static AttachCategory CategoryOf(string id)
        {
            if (RuleLog.IsOn()) ModLog.Every("AttachPage.CategoryOf", RuleLog.StatusSeconds, "AttachPage.CategoryOf(id=" + id + ")");
            // The KY-Items id lies outside the parallel arrays and is handled first; any unknown
            // id falls back to None, meaning no category filter.
            if (id == KyFilterId)
            { if (RuleLog.IsOn()) ModLog.Every("AttachPage.CategoryOf:61", RuleLog.StatusSeconds, "AttachPage.CategoryOf: returns " + AttachCategory.KyItems); return AttachCategory.KyItems; }
            int at = Array.IndexOf(FilterIds, id);
            AttachCategory category = at >= 0 ? FilterValues[at] : AttachCategory.None;
            if (RuleLog.IsOn()) ModLog.Every("AttachPage.CategoryOf:63", RuleLog.StatusSeconds, "AttachPage.CategoryOf: returns " + category);
            return category;
        }

        internal static int RefreshList()
        {
            if (_page == null || Decor == null)
            { if (RuleLog.IsOn()) ModLog.Every("AttachPage.RefreshList:69", RuleLog.StatusSeconds, "AttachPage.RefreshList: returns 0 - when _page == null || Decor == null: _page=" + _page + ", Decor=" + Decor); return 0; }
            AttachPage page = _page;
            page._built = true;
            bool hasKy = AttachCatalog.HasKyItems;
            // Falls back to All when the selected KY-Items filter no longer has entries, since its
            // button is about to disappear.
            if (page._filter == KyFilterId && !hasKy)
            {
                ModLog.Verbose("AttachPage: KY-Items filter gone (no KY-Items listed any more) - back to All (filter was " + page._filter + ")");
                page._filter = "all";
            }
            page._view.ShowFilters(FiltersShown(hasKy), page._filter);
            AttachCategory cat = CategoryOf(page._filter);
            // Trimmed, so a whitespace-only search matches everything.
            string search = page._search != null ? page._search.Trim() : "";

            page._filtered.Clear();
            page._filtered.AddRange(AttachCatalog.Entries.Where(e => e.Listed && Passes(e, cat, search)));
            // Always at least one page: 23 entries at 10 per page give ceil(2.3) = 3, and 0
            // entries still give 1, so the clamp has a valid range; e.g. index 5 with 3 pages
            // becomes 2.
            int pages = Mathf.Max(1, Mathf.CeilToInt(page._filtered.Count / (float)PerPage));
            page._pageIndex = Mathf.Clamp(page._pageIndex, 0, pages - 1);
            page._view.ShowPage(page._pageIndex, pages, page._filtered.Count == 0);
            ModLog.Verbose("AttachPage: filter '" + page._filter + "', search '" + search + "' -> " + page._filtered.Count +
                           " entr(ies), page " + (page._pageIndex + 1) + " / " + pages +
                           (hasKy ? " (KY-Items button shown, " + AttachCatalog.KyListed + " item(s))" : ""));
            RefreshRows();
            int count = page._filtered.Count;
            if (RuleLog.IsOn()) ModLog.Every("AttachPage.RefreshList:96", RuleLog.StatusSeconds, "AttachPage.RefreshList: returns " + count);
            // The number of matching entries across all pages, not the rows shown.
            return count;
        }

        /// <summary>The filter buttons of this build; KY-Items appears only while an item is listed.</summary>
        private static List<AttachFilter> FiltersShown(bool ky)
        {
            List<AttachFilter> shown = FilterIds.Select(id => new AttachFilter(id, ChestDecorUI.T("chestdecor_filter_" + id))).ToList();
            if (ky) shown.Add(new AttachFilter(KyFilterId, ChestDecorUI.T("chestdecor_filter_kyitems")));
            ModLog.Verbose("AttachPage.FiltersShown: returns " + shown.Count + " filter(s), KY-Items " + ky);
            return shown;
        }

        private static bool Passes(AttachEntry entry, AttachCategory cat, string search)
        {
            // Categories is tested as a bit set, so an entry in several categories passes any of
            // them, and None passes every entry.
            bool fits = cat == AttachCategory.None || (entry.Categories & cat) != 0;
            // An empty search matches all; otherwise a case-insensitive substring of the display
            // name or prefab is enough.
            bool matches = search.Length == 0 || Mentions(entry.DisplayName, search) || Mentions(entry.Prefab, search);
            bool passes = fits && matches;
            if (RuleLog.IsOn()) ModLog.Every("AttachPage.Passes", RuleLog.StatusSeconds, "AttachPage.Passes: returns " + passes + " - '" + entry.Prefab +
                "', category " + fits + ", search " + matches);
            return passes;
        }

        private static bool Mentions(string text, string search)
        {
            bool found = text.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0;
            if (RuleLog.IsOn()) ModLog.Every("AttachPage.Mentions", RuleLog.StatusSeconds, "AttachPage.Mentions: returns " + found + " - '" + search + "' in '" + text + "'");
            return found;
        }

        private static AttachRowData RowOf(Player player, AttachEntry entry, bool full)
        {
            string shortfall;
            bool affordable = AttachCost.Evaluate(player, entry, out shortfall);
            string priced = AttachCostText.Describe(entry);
            var row = new AttachRowData
            {
                Icon = entry.Icon,
                Name = entry.RowLabel ?? entry.DisplayName,
                Cost = affordable || string.IsNullOrEmpty(shortfall) ? priced : priced + "\n" + shortfall,
                Affordable = affordable,
                CanAttach = affordable && !full
            };
            if (RuleLog.IsOn()) ModLog.Every("AttachPage.RowOf", RuleLog.StatusSeconds, "AttachPage.RowOf: returns '" + row.Name + "', affordable " + affordable + ", can attach " + row.CanAttach);
            return row;
        }

        internal static int RefreshRows()
        {
            if (RuleLog.IsOn()) ModLog.Every("AttachPage.RefreshRows", RuleLog.StatusSeconds, "AttachPage.RefreshRows: page open=" + (_page != null) +
                ", refresh every " + ModSettings.AttachRefreshSeconds.Value + " s");
            if (_page == null || Decor == null || !_page._built)
            { if (RuleLog.IsOn()) ModLog.Every("AttachPage.RefreshRows:103", RuleLog.StatusSeconds, "AttachPage.RefreshRows: returns 0 - when _page == null || Decor == null || !_page._built: _page=" + _page + ", Decor=" + Decor); return 0; }
            AttachPage page = _page;
            // Set first, so every call, whether from Tick or an action, restarts the timed wait.
            page._nextRefresh = Time.unscaledTime + ModSettings.AttachRefreshSeconds.Value;

            Player player = Player.m_localPlayer;
            int limit = ChestDecorator.MaxAttachments;
            // Fullness is judged on the saved list, the same count MayAttach checks.
            bool full = ChestDecorUI.SavedAtt.Count >= limit;

            page._shown.Clear();
            List<AttachRowData> rows = new List<AttachRowData>();
            // Starts at the first entry of the current page and stops at PerPage rows or the end
            // of the list, e.g. page index 1 at 10 per page covers entries 10 to 19.
            for (int i = page._pageIndex * PerPage; i < page._filtered.Count && rows.Count < PerPage; i++)
            {
                rows.Add(RowOf(player, page._filtered[i], full));
                // _shown is rebuilt in step with rows, so row i is _shown[i].
                page._shown.Add(page._filtered[i]);
            }
            int filled = page._view.ShowRows(rows, PerPage);
            page._view.ShowCount(ChestDecorUI.SavedAtt.Count, limit);
            if (RuleLog.IsOn()) ModLog.Every("AttachPage.RefreshRows:127", RuleLog.StatusSeconds, "AttachPage.RefreshRows: returns " + filled);
            // Returns whatever ShowRows reports as filled.
            return filled;
        }
    }
}
