/*
 * Edits the working list of attachments that ChestDecorUI holds for the chest being decorated. One
 * static page instance is created in Open and dropped in Close, and it turns the view's
 * IPositionActions callbacks into changes of the selected attachment's position, rotation or size.
 * After each change the chest is redrawn from WorkAtt through Decor.ShowAttachments, and the
 * status shows whether WorkAtt differs from SavedAtt. Save writes WorkAtt through the chest and
 * then replaces SavedAtt, while Revert copies SavedAtt back. Refresh does nothing until Open has
 * created the page.
 */
using System.Collections.Generic;
using ChestDecor.Ui;
using KydlCore.Common;
using UnityEngine;
using UnityEngine.UIElements;

namespace ChestDecor
{
    /// <summary>
    /// The position page: choosing one of the attached items and sliding it around, turning it and
    /// making it bigger or smaller. The values are kept in the working list of attachments until
    /// they are saved.
    /// </summary>
    internal sealed class PositionPage : IPositionActions
    {
        /// <summary>
        /// The one live page; the static methods reach its view through it, and null means the page
        /// is closed.
        /// </summary>
        private static PositionPage _page;
        private PositionView _view;

        private static ChestDecorator Decor
        {
            get { return ChestDecorUI.Decor; }
        }

        /// <summary>
        /// Index into WorkAtt. It can be 0 while the list is empty, so HasSelection, not this
        /// value, decides whether an item is chosen.
        /// </summary>
        internal static int SelectedIndex;

        internal static bool HasSelection
        {
            get { return SelectedIndex >= 0 && SelectedIndex < ChestDecorUI.WorkAtt.Count; }
        }

        internal static void Open(VisualElement page)
        {
            // Every opening starts at the first attached item.
            SelectedIndex = 0;
            _page = new PositionPage();
            _page._view = new PositionView(page, ChestDecorUI.T, _page);
            Refresh();
            ModLog.Verbose("PositionPage: opened (" + ChestDecorUI.WorkAtt.Count + " attached item(s))");
        }

        internal static void Close()
        {
            _page = null;
        }

        /// <summary>Fills the list and the sliders with the values of the chosen item.</summary>
        internal static bool Refresh()
        {
            // Nothing is drawn without a page or a chest, and the result is false whenever no page
            // exists.
            if (_page == null || Decor == null) return HasSelection && _page != null;
            // An empty list gives 0 instead of clamping to the range 0..-1. With 3 items and
            // SelectedIndex 5, for example after a removal, the index becomes 2.
            SelectedIndex = ChestDecorUI.WorkAtt.Count == 0 ? 0 : Mathf.Clamp(SelectedIndex, 0, ChestDecorUI.WorkAtt.Count - 1);
            _page.ShowItems();
            _page.RefreshSliders();
            _page.ShowStatus();
            return HasSelection;
        }

        private void ShowItems()
        {
            List<string> names = new List<string>();
            foreach (ChestAttachment att in ChestDecorUI.WorkAtt) names.Add(NameOf(att.Prefab));
            _view.ShowItems(names, SelectedIndex);
        }

        private void ShowStatus()
        {
            // The page shows as changed whenever ChestAttachment.Same reports that the working and
            // saved lists differ.
            _view.ShowStatus(!ChestAttachment.Same(ChestDecorUI.WorkAtt, ChestDecorUI.SavedAtt));
        }

        private static string NameOf(string prefab)
        {
            AttachEntry entry = AttachCatalog.Find(prefab);
            // Falls back to the raw prefab name when the catalog has no entry or the entry's
            // display name is empty.
            return (entry != null && !string.IsNullOrEmpty(entry.DisplayName)) ? entry.DisplayName : prefab;
        }

        /// <summary>Puts every slider at the chosen item's values and switches the page on or off.</summary>
        private void RefreshSliders()
        {
            bool has = HasSelection;
            // With nothing selected the controls are switched off, but the sliders are still given
            // ranges below.
            _view.SetEnabled(has);
            // The place limits come from the chest's bounds alone and are the same at every turn and size.
            Bounds chest = Decor.LocalBounds;
            // The stored position is clamped before it is read, so no position slider gets a value
            // outside its own range.
            if (has) KeepInsideLimits(ChestDecorUI.WorkAtt[SelectedIndex], chest);
            // Axes 0..2 are position, 3..5 are rotation and 6 is size. This numbering must match
            // ValueOf, Slider and the view's slider order.
            for (int axis = 0; axis < 7; axis++)
            {
                float low, high;
                if (axis < 3)
                {
                    low = PlacementLimits.Low(chest, axis);
                    high = PlacementLimits.High(chest, axis);
                }
                else if (axis < 6)
                {
                    low = 0f; high = 360f;
                }
                else
                {
                    low = 0.05f; high = 2f;
                }
                // Without a selection each slider sits mid-range, for example 180 for a rotation
                // and 1.025 for the size.
                float value = has ? ValueOf(ChestDecorUI.WorkAtt[SelectedIndex], axis) : (low + high) * 0.5f;
                _view.SetSlider(axis, low, high, value);
            }
            if (has) ModLog.Verbose("PositionPage: sliders for item " + SelectedIndex + " ('" + ChestDecorUI.WorkAtt[SelectedIndex].Prefab + "'), chest bounds " + chest.size.ToString("F2") + " m, middle ranges x " + Range(chest, 0) + ", y " + Range(chest, 1) + ", z " + Range(chest, 2) + " (the same at every rotation and size), position " + ChestDecorUI.WorkAtt[SelectedIndex].Position.ToString("F3"));
        }
        private static string Range(Bounds b, int k) { return PlacementLimits.Low(b, k).ToString("0.00") + ".." + PlacementLimits.High(b, k).ToString("0.00"); }

        /// <summary>A stored position can lie outside the placement limits. Put it back inside.</summary>
        private static bool KeepInsideLimits(ChestAttachment a, Bounds chest)
        {
            // An allowed position is left untouched and nothing is redrawn.
            if (PlacementLimits.Allowed(a.Position, chest)) return true;
            Vector3 was = a.Position;
            a.Position = PlacementLimits.Clamp(a.Position, chest);
            ModLog.Verbose("PositionPage: '" + a.Prefab + "' moved inside the placement limits, " + was.ToString("F3") + " -> " + a.Position.ToString("F3"));
            // The chest is redrawn so it matches the corrected position. The result then checks
            // the clamped value again.
            Decor.ShowAttachments(ChestDecorUI.WorkAtt);
            return PlacementLimits.Allowed(a.Position, chest);
        }

        /// <summary>Turns are shown as 0..360 degrees on the sliders.</summary>
        private static float ValueOf(ChestAttachment a, int axis)
        {
            switch (axis)
            {
                case 0: return a.Position.x;
                case 1: return a.Position.y;
                case 2: return a.Position.z;
                // Rotations go through Wrap360, so -90 shows as 270 and 450 shows as 90.
                case 3: return Wrap360(a.Euler.x);
                case 4: return Wrap360(a.Euler.y);
                case 5: return Wrap360(a.Euler.z);
                default: return a.Scale;
            }
        }

        /// <summary>360 shows as 0.</summary>
        private static float Wrap360(float degrees)
        {
            // C# % keeps the sign of the dividend, so -90 % 360 is -90. The line below lifts that
            // value to 270.
            float value = degrees % 360f;
            return value < 0f ? value + 360f : value;
        }

        // ---------- IPositionActions ----------

        public void Select(int index)
        {
            // Indexes outside the list are ignored, and so is any selection while no chest is
            // open.
            if (Decor == null || index < 0 || index >= ChestDecorUI.WorkAtt.Count) return;
            SelectedIndex = index;
            ModLog.Verbose("PositionPage: item " + index + " selected");
            ShowItems();
            RefreshSliders();
            ShowStatus();
        }

        public void Remove(int index)
        {
            AttachmentRemoval.Remove(index);
        }

        public void Slider(int axis, float value)
        {
            if (Decor == null || !HasSelection) return;
            ChestAttachment a = ChestDecorUI.WorkAtt[SelectedIndex];
            if (axis < 3)
            {
                // p is a copy of the Vector3 struct, so the move takes effect only through the
                // assignment of the clamped result.
                Vector3 p = a.Position;
                p[axis] = value;
                a.Position = PlacementLimits.Clamp(p, Decor.LocalBounds, axis, a.Position);
                for (int k = 0; k < 3; k++)
                    if (k != axis || !Mathf.Approximately(a.Position[k], value)) _view.SetValue(k, a.Position[k]);
                if (!Mathf.Approximately(a.Position[axis], value))
                    ModLog.Verbose("PositionPage: axis " + axis + " stopped at " + a.Position[axis].ToString("0.000") + " m by the placement limit (asked " + value.ToString("0.000") + ")");
            }
            else
            {
                // Rotations are stored as given, with no clamp. The size is clamped to 0.05..2, so
                // 2.4 becomes 2.
                if (axis == 3) a.Euler = new Vector3(value, a.Euler.y, a.Euler.z);
                else if (axis == 4) a.Euler = new Vector3(a.Euler.x, value, a.Euler.z);
                else if (axis == 5) a.Euler = new Vector3(a.Euler.x, a.Euler.y, value);
                else a.Scale = Mathf.Clamp(value, 0.05f, 2f);
                ModLog.Verbose("PositionPage: item " + SelectedIndex + " " + (axis == 6 ? "size " + a.Scale.ToString("0.00") : "rotation " + a.Euler.ToString("F0")) + ", position unchanged " + a.Position.ToString("F3"));
            }
            Decor.ShowAttachments(ChestDecorUI.WorkAtt);
            ShowStatus();
        }

        public void Save()
        {
            // Nothing is saved while no chest is open or while CanChangeAttachments refuses.
            if (Decor == null || !ChestDecorUI.CanChangeAttachments()) return;
            if (Decor.SaveAttachments(ChestDecorUI.WorkAtt))
            {
                // SavedAtt is replaced only after a successful save, so a failed save still shows
                // unsaved changes.
                ChestDecorUI.SavedAtt = ChestAttachment.CloneList(ChestDecorUI.WorkAtt);
                ModLog.Verbose("PositionPage: positions of " + ChestDecorUI.SavedAtt.Count + " item(s) saved");
                ShowStatus();
                ChestDecorUI.Toast("Positions saved");
            }
            else
            {
                ModLog.Warn("PositionPage: saving the positions failed");
                ChestDecorUI.Toast("Could not save the positions.");
            }
        }

        public void Revert()
        {
            if (Decor == null) return;
            // The saved list can hold a different number of items than the working one. Refresh
            // below clamps SelectedIndex to the new count.
            ChestDecorUI.WorkAtt = ChestAttachment.CloneList(ChestDecorUI.SavedAtt);
            Decor.ShowAttachments(ChestDecorUI.WorkAtt);
            ModLog.Verbose("PositionPage: positions reverted to the saved ones");
            Refresh();
        }

        public void ResetItem()
        {
            if (Decor == null || !HasSelection) return;
            ChestAttachment current = ChestDecorUI.WorkAtt[SelectedIndex];
            // A default entry is built for the same prefab at the same index, and the payment data
            // is carried over from the old entry.
            ChestAttachment fresh = Decor.CreateDefault(current.Prefab, SelectedIndex);
            fresh.CopyPaymentFrom(current);
            // The entry is replaced in place, so the index and the selection stay the same.
            ChestDecorUI.WorkAtt[SelectedIndex] = fresh;
            Decor.ShowAttachments(ChestDecorUI.WorkAtt);
            ModLog.Verbose("PositionPage: item " + SelectedIndex + " reset to its default place");
            RefreshSliders();
            ShowStatus();
        }
    }
}
