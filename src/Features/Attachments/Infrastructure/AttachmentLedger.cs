/*
 * Records what paid attachments cost, reads a chest's saved attachments back for a refund, and
 * hands owed materials back to a player. RecordCosts fills in a missing cost from the attachment's
 * catalog entry. SavedToRefund parses the saved data. RefundOne gives one attachment's owed
 * materials to the recipient, then hands out any remainder again at the same position with no
 * recipient. The three static methods share no state of their own.
 */
using System.Collections.Generic;
using UnityEngine;
using KydlCore.Common;
using ChestDecor.Features.Attachments.Domain;

namespace ChestDecor.Features.Attachments.Infrastructure
{
    // Keeps track of what was paid for a chest's attachments, so those materials can be
    // handed back later.
    internal static class AttachmentLedger
    {
        // Records the cost on every paid attachment that does not carry one yet, when its
        // catalog entry is already built.
        internal static int RecordCosts(List<ChestAttachment> list)
        {
            int recorded = 0;
            foreach (ChestAttachment a in list)
            {
                // Null, unpaid and already-costed attachments are skipped. FindIfBuilt yields null
                // for an entry that is not built, so that attachment stays uncosted and uncounted,
                // and a later call can still record it. Example: three paid attachments, one
                // already costed and one not yet built, returns 1.
                AttachEntry entry = a != null && a.Paid && a.Cost == null
                    ? AttachCatalog.FindIfBuilt(a.Prefab) : null;
                if (entry != null) { a.Cost = AttachCostRecord.CostOf(entry); recorded++; }
            }
            ModLog.Verbose($"AttachmentLedger.RecordCosts: returns {recorded} of {list.Count} "
                + "attachment(s) recorded");
            return recorded;
        }

        // The attachments a chest saved, each still carrying its recorded cost. Null when
        // there is nothing to refund.
        internal static List<ChestAttachment> SavedToRefund(string data, int maxEntries)
        {
            // Null or empty data is not parsed. A parse that yields no entries also becomes null,
            // so callers need only test for null.
            var parsed = string.IsNullOrEmpty(data)
                ? null : ChestAttachment.Parse(data, maxEntries);
            var result = parsed != null && parsed.Count > 0 ? parsed : null;
            ModLog.Verbose($"AttachmentLedger.SavedToRefund: returns {result?.Count ?? 0} attachment(s)");
            return result;
        }

        // Hands what is owed for one paid attachment to the recipient; whatever could not be
        // given to them is handed out once more at the same position without a recipient.
        // Returns what is still outstanding.
        internal static List<PaidMaterial> RefundOne(ChestAttachment attachment, Player recipient,
                                                     Vector3 position)
        {
            List<PaidMaterial> handedOver = null;
            // When the attachment is null, unpaid or has no prefab, nothing is given and the
            // result is null rather than an empty list.
            if (attachment != null && attachment.Paid && !string.IsNullOrEmpty(attachment.Prefab))
            {
                List<PaidMaterial> owed = AttachCostRecord.OwedMaterials(attachment);
                handedOver = AttachHandOut.Give(attachment.Prefab, owed, recipient, position);
                // The second pass runs only when there was a recipient, because with no recipient
                // the first Give already was the recipient-less hand-out.
                if (handedOver.Count > 0 && recipient != null)
                    handedOver = AttachHandOut.Give(attachment.Prefab, handedOver, null, position);
            }
            ModLog.Verbose(
                $"AttachmentLedger.RefundOne: returns {handedOver?.Count ?? 0} outstanding material(s) - "
                + $"{attachment?.Prefab}, paid {attachment?.Paid}");
            return handedOver;
        }
    }
}
