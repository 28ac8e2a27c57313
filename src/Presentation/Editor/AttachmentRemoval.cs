/*
 * Takes one attachment off the open chest in three stages. Remove checks the decorator, the index
 * and the editor guard. TakeOff writes the shortened saved list and, only if that write succeeds,
 * mirrors it into the working list, the display and the selection. Settle then decides on the
 * refund. When materials are left unhanded, PutBackWithOutstanding reinserts the attachment at its
 * old index with only those materials as its recorded cost. ChestDecorUI.SavedAtt and
 * ChestDecorUI.WorkAtt are kept index-aligned, so every insert or removal here hits both at the
 * same position.
 */
using System;
using System.Collections.Generic;
using KydlCore.Common;
using ChestDecor.Core;
using ChestDecor.Configuration;
using ChestDecor.Features.Decoration.Infrastructure;
using ChestDecor.Features.Attachments.Infrastructure;
using ChestDecor.Features.Attachments.Domain;

namespace ChestDecor.Presentation.Editor
{
    /// <summary>
    /// Removes one of the chest's attachments, refunds its cost and puts it back if the refund stays incomplete.
    /// </summary>
    internal static class AttachmentRemoval
    {
        private static ChestDecorator Decor { get { return ChestDecorUI.Decor; } }

        /// <summary>Take the attachment at <paramref name="index"/> of the chest's list off.</summary>
        internal static void Remove(int index)
        {
            // Conditions short-circuit left to right, so the guard is consulted only for an index
            // inside both lists, and the range is tested once more after it before TakeOff runs.
            bool ok = Decor != null && InRange(index) && EditorGuards.CanChangeAttachments() && InRange(index);
            if (ok) TakeOff(index);
            if (RuleLog.IsOn()) ModLog.Every("AttachmentRemoval.Remove", RuleLog.StatusSeconds,
                "AttachmentRemoval.Remove: index " + index + ", removable " + ok);
        }

        private static bool InRange(int index)
        {
            // The index must fit both lists, because TakeOff reads and removes the same position
            // from each.
            bool ok = index >= 0 && index < ChestDecorUI.SavedAtt.Count && index < ChestDecorUI.WorkAtt.Count;
            if (RuleLog.IsOn()) ModLog.Every("AttachmentRemoval.InRange", RuleLog.StatusSeconds,
                "AttachmentRemoval.InRange: returns " + ok + " - index " + index + ", saved " + ChestDecorUI.SavedAtt.Count);
            return ok;
        }

        private static void TakeOff(int index)
        {
            ChestAttachment removed = ChestDecorUI.SavedAtt[index];
            ChestAttachment removedWork = ChestDecorUI.WorkAtt[index];
            // Captured before anything changes so a put-back can restore the user's exact
            // selection.
            int selectionBefore = PositionPage.SelectedIndex;

            // A copy is edited and saved, and the shared lists change only after the write
            // succeeds, so a failed save leaves everything as it was.
            List<ChestAttachment> saved = ChestAttachment.CloneList(ChestDecorUI.SavedAtt);
            saved.RemoveAt(index);
            bool wrote = Decor.SaveAttachments(saved);
            if (wrote)
            {
                ChestDecorUI.SavedAtt = saved;
                ChestDecorUI.WorkAtt.RemoveAt(index);
                Decor.ShowAttachments(ChestDecorUI.WorkAtt);
                // Keeps the selection on the same attachment: removing index 1 while 3 is selected
                // moves it to 2. Removing the selected one leaves the number alone, so it now
                // refers to whatever moved into that slot.
                if (index < PositionPage.SelectedIndex) PositionPage.SelectedIndex--;
                Settle(index, removed, removedWork, selectionBefore);
            }
            else ChestDecorUI.Toast(ChestDecorUI.T("chestdecor_toast_remove_failed"));
            ModLog.Verbose("AttachmentRemoval.TakeOff: '" + removed.Prefab + "' at " + index + ", saved " + wrote);
        }

        private static void Settle(int index, ChestAttachment removed, ChestAttachment removedWork, int selectionBefore)
        {
            AttachEntry entry = AttachCatalog.Find(removed.Prefab);
            string shownName = entry != null ? entry.DisplayName : removed.Prefab;
            // No refund is due when the setting is off or the attachment was free; the outstanding
            // list is then empty and the removal stands.
            bool refunds = ModSettings.RefundOnRemove.Value && removed.Paid;
            List<PaidMaterial> outstanding = refunds ? Refund(removed) : new List<PaidMaterial>();
            if (outstanding.Count > 0)
                PutBackWithOutstanding(index, removed, removedWork, outstanding, shownName, selectionBefore);
            else
            {
                // Chooses the no-refund message when a refund was due but neither a recorded cost
                // nor a catalog entry exists for the prefab.
                bool uncosted = refunds && removed.Cost == null && entry == null;
                ChestDecorUI.Toast(ChestDecorUI.T(uncosted ? "chestdecor_toast_removed_no_refund"
                                                           : "chestdecor_toast_removed").Replace("{0}", shownName));
                PositionPage.Refresh();
            }
            ModLog.Verbose("AttachmentRemoval.Settle: '" + removed.Prefab + "' refund " + refunds + ", " + outstanding.Count + " owed");
        }

        /// <summary>Give the removed attachment's cost back; returns what could not be handed out.</summary>
        private static List<PaidMaterial> Refund(ChestAttachment removed)
        {
            Player player = Player.m_localPlayer;
            // Without a local player nothing is handed out, so everything OwedMaterials reports
            // counts as outstanding and, if non-empty, sends the attachment back on.
            List<PaidMaterial> outstanding = player != null
                ? AttachHandOut.Refund(player, player.transform.position, removed)
                : AttachCostRecord.OwedMaterials(removed);
            if (RuleLog.IsOn()) ModLog.Every("AttachmentRemoval.Refund", RuleLog.StatusSeconds,
                "AttachmentRemoval.Refund: returns " + outstanding.Count + " outstanding - player " + (player != null));
            return outstanding;
        }

        private static void PutBackWithOutstanding(int index, ChestAttachment removed, ChestAttachment removedWork,
                                                   List<PaidMaterial> outstanding, string shownName, int selectionBefore)
        {
            // The restored copy records only the outstanding materials as its cost, so a later
            // removal refunds just that remainder.
            ChestAttachment kept = removed.Clone();
            kept.Cost = outstanding;
            // Falls back to the saved copy when there is no working copy; the cost list is copied
            // so the two attachments never share one list.
            ChestAttachment keptWork = (removedWork ?? removed).Clone();
            keptWork.Paid = kept.Paid;
            keptWork.Cost = new List<PaidMaterial>(outstanding);
            List<ChestAttachment> saved = ChestAttachment.CloneList(ChestDecorUI.SavedAtt);
            // Clamped so the insert never passes the end, e.g. index 4 into a list of 4 inserts at
            // the end.
            saved.Insert(Math.Min(index, saved.Count), kept);
            if (Decor.SaveAttachments(saved))
            {
                ChestDecorUI.SavedAtt = saved;
                ChestDecorUI.WorkAtt.Insert(Math.Min(index, ChestDecorUI.WorkAtt.Count), keptWork);
                PositionPage.SelectedIndex = selectionBefore;
                Decor.ShowAttachments(ChestDecorUI.WorkAtt);
                ChestDecorUI.Toast(ChestDecorUI.T("chestdecor_toast_refund_kept").Replace("{0}", shownName));
            }
            else
            {
                // If this second write fails, the attachment stays removed even though part of its
                // cost was not returned.
                ModLog.Warn("Refund of '" + removed.Prefab + "' was incomplete and the attachment could not be put back on the chest.");
                ChestDecorUI.Toast(ChestDecorUI.T("chestdecor_toast_refund_incomplete").Replace("{0}", shownName));
            }
            PositionPage.Refresh();
        }
    }
}
