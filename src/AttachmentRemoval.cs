using System.Collections.Generic;
using KydlCore.Common;
using UnityEngine;

namespace ChestDecor
{
    /// <summary>Removal of an attachment from the remove page. The save comes first: the
    /// attachment is removed only once the ZDO keeps the smaller list; when its materials
    /// cannot all be returned, it is put back with the remainder as its cost.</summary>
    internal static class AttachmentRemoval
    {
        private static ChestDecorator Decor { get { return ChestDecorUI.Decor; } }

        internal static void Remove(int index)
        {
            if (Decor == null)
                return;
            // Checked before CanChangeAttachments and again after, since that call may change both
            // lists.
            if (index < 0 || index >= ChestDecorUI.SavedAtt.Count
                || index >= ChestDecorUI.WorkAtt.Count)
            {
                return;
            }
            if (!ChestDecorUI.CanChangeAttachments())
                return;
            if (index >= ChestDecorUI.SavedAtt.Count || index >= ChestDecorUI.WorkAtt.Count)
                return;

            ChestAttachment removed = ChestDecorUI.SavedAtt[index];
            ChestAttachment removedWork = ChestDecorUI.WorkAtt[index];
            string prefab = removed.Prefab;
            int selectionBefore = PositionPage.SelectedIndex;

            List<ChestAttachment> smaller = ChestAttachment.CloneList(ChestDecorUI.SavedAtt);
            smaller.RemoveAt(index);
            // The save comes first; on failure nothing local has changed and no refund has been
            // paid.
            if (!Decor.SaveAttachments(smaller))
            {
                ChestDecorUI.Toast("Could not remove the attachment.");
                return;
            }
            ChestDecorUI.SavedAtt = smaller;
            ChestDecorUI.WorkAtt.RemoveAt(index);
            Decor.ShowAttachments(ChestDecorUI.WorkAtt);
            // Keeps the same attachment selected after the list shifts down by one.
            if (index < PositionPage.SelectedIndex)
                PositionPage.SelectedIndex--;

            // Looked up after the save, only for the name shown and the no-cost message.
            AttachEntry entry = AttachCatalog.Find(prefab);
            string shownName = entry != null ? entry.DisplayName : prefab;

            // paid attachments return their materials to the local player; whatever cannot be
            // returned keeps the attachment on the chest
            if (ModSettings.RefundOnRemove.Value && removed.Paid)
            {
                Player refundRecipient = Player.m_localPlayer;
                List<PaidMaterial> outstanding = refundRecipient != null
                    ? AttachPayment.Refund(refundRecipient, refundRecipient.transform.position, removed)
                    : AttachPayment.OwedMaterials(removed);
                if (outstanding.Count > 0)
                {
                    PutBackWithOutstanding(index, removed, removedWork, outstanding, shownName, selectionBefore);
                    return;
                }
                // no cost recorded and the item is unknown: nothing could be returned; say why
                if (removed.Cost == null && entry == null)
                    ChestDecorUI.Toast("Removed " + shownName + ". Its cost was not recorded and "
                        + "the item no longer exists, so nothing could be returned.");
                else
                    ChestDecorUI.Toast("Removed " + shownName);
            }
            else
            {
                ChestDecorUI.Toast("Removed " + shownName);
            }
            PositionPage.Refresh();
        }

        /// <summary>The retry path: put both records back at their index with the
        /// not-yet-returned remainder as costs, so the next removal offers it for another
        /// return attempt.</summary>
        private static void PutBackWithOutstanding(int index, ChestAttachment removed,
            ChestAttachment removedWork, List<PaidMaterial> outstanding, string shownName,
            int selectionBefore)
        {
            ChestAttachment kept = removed.Clone();
            kept.Cost = outstanding;

            // Falls back to the saved record when there is no working copy.
            ChestAttachment keptWork = (removedWork ?? removed).Clone();
            keptWork.Paid = kept.Paid;      // the classification stays
            keptWork.Cost = new List<PaidMaterial>(outstanding);

            List<ChestAttachment> restored = ChestAttachment.CloneList(ChestDecorUI.SavedAtt);
            // Clamped, because the list may have become shorter than index since the removal.
            restored.Insert(Mathf.Min(index, restored.Count), kept);
            if (Decor.SaveAttachments(restored))
            {
                ChestDecorUI.SavedAtt = restored;
                ChestDecorUI.WorkAtt.Insert(
                    Mathf.Min(index, ChestDecorUI.WorkAtt.Count), keptWork);
                PositionPage.SelectedIndex = selectionBefore;
                Decor.ShowAttachments(ChestDecorUI.WorkAtt);
                ChestDecorUI.Toast("Could not return all materials for " + shownName
                    + ". It stays on the chest; remove it again to retry.");
            }
            else
            {
                // The refund is already partly paid, but the chest no longer lists the rest, so
                // that remainder is lost.
                ModLog.Warn("Refund of '" + removed.Prefab + "' was incomplete and the attachment could not be put back on the chest.");
                ChestDecorUI.Toast("Could not return all materials for " + shownName + ".");
            }
            PositionPage.Refresh();
        }
    }
}
