/*
 * Keeps the materials paid for a chest's attachments recorded in the chest's synced data, and
 * hands them back when the chest goes. RecordUnrecordedCosts runs from the decorator's poll. When
 * the attachment string is new and this client owns the chest with no edit lock held, it lets the
 * attachment ledger price entries and writes them back. RefundOnDestroy asks AttachmentsToRefund,
 * which first asks RefundSkipReason, whether a refund is due. It then refunds one attachment at a
 * time and rewrites the saved string after each one. Both paths report every string they write to
 * the owning decorator as already seen.
 */
using System.Collections.Generic;
using ChestDecor.Features.Attachments.Domain;
using ChestDecor.Features.Attachments.Infrastructure;
using UnityEngine;
using KydlCore.Common;
using ChestDecor.Core;

namespace ChestDecor.Features.Decoration.Infrastructure
{
    /// <summary>
    ///   The attachments' cost accounting: recording the paid materials of attachments that have
    ///   none recorded yet, and handing them back when the chest is destroyed or removed. The
    ///   ledger rules live in the attachment ledger.
    /// </summary>
    internal sealed class ChestAttachmentAccounts
    {
        /// <summary>
        /// The decorator this accounting serves; it supplies the ZNetView, the lock holder and the
        /// chest's position.
        /// </summary>
        private readonly ChestDecorator _owner;

        /// <summary>
        /// Attachment string that last went through the cost pass, so equal data is skipped. It is
        /// null until a first pass runs, so any non-empty string counts as changed at first.
        /// </summary>
        private string _costCheckedFor;

        internal ChestAttachmentAccounts(ChestDecorator owner)
        {
            if (RuleLog.IsOn()) ModLog.Every("ChestAttachmentAccounts.ChestAttachmentAccounts", RuleLog.StatusSeconds, $"ChestAttachmentAccounts.ChestAttachmentAccounts(owner={owner})");
            _owner = owner;
        }
        /// <summary>
        ///   Once per set of attachments, records the paid cost of attachments that have none
        ///   recorded yet. Only the owner does this, once the catalog is built and while nobody
        ///   holds the edit lock.
        /// </summary>
        internal void RecordUnrecordedCosts(ZDO zdo, string data)
        {
            // When the pass is not due, _costCheckedFor keeps its old value, so the same data is
            // checked again on a later poll, for example once the lock is released.
            if (!CostCheckDue(data))
            {
                if (RuleLog.IsOn()) ModLog.Verbose($"ChestAttachmentAccounts.RecordUnrecordedCosts: returns, not due - inputs (zdo={zdo}, data={data})");
                return;
            }

            List<ChestAttachment> items = ChestAttachment.Parse(data, ChestDecorator.HardMaxAttachments);
            int newlyPriced = AttachmentLedger.RecordCosts(items);
            // The list is serialized and written back only when the ledger priced something;
            // otherwise the ZDO is left as it was.
            if (newlyPriced > 0)
            {
                data = ChestAttachment.Serialize(items);
                zdo.Set(ChestDecorator.AttachZdoKey, data);
                // The rewritten string is marked as seen, so the next poll does not re-apply this
                // client's own write as a remote change.
                _owner.NoteAttachSeen(data);
                ModLog.Verbose($"Recorded the paid cost of {newlyPriced} older attachment(s) on a chest.");
            }

            // Holds the rewritten string when something was priced, so the next poll, which reads
            // that same string, finds the pass already done.
            _costCheckedFor = data;
        }
        /// <summary>
        ///   Whether this data still needs its cost pass: it is new, the catalog is built, this
        ///   client owns the chest and nobody holds the edit lock.
        /// </summary>
        private bool CostCheckDue(string data)
        {
            // Null or empty data is never due, whatever the other conditions are.
            bool changed = !string.IsNullOrEmpty(data) && data != _costCheckedFor;
            // Only the owning client writes costs, and not while anyone holds the edit lock,
            // because that editor's save could replace the list.
            bool due = changed && AttachCatalog.IsBuilt && _owner.NView.IsOwner() && _owner.LockHolderName() == null;
            if (RuleLog.IsOn()) ModLog.Verbose($"ChestAttachmentAccounts.CostCheckDue: returns {due} (changed {changed}, catalog {AttachCatalog.IsBuilt})");
            return due;
        }

        /// <summary>
        ///   Hands the materials of this chest's attachments back once, to `recipient` - or drops
        ///   them on the ground at the chest when there is no recipient. `cause` ("taking the
        ///   chest apart", "the chest being destroyed") reads in the log. What was handed over is
        ///   taken off the chest, so a second call finds nothing left to refund.
        /// </summary>
        internal void RefundOnDestroy(Player recipient, string cause)
        {
            // A null list means no refund, and skipped then holds the reason for the log.
            List<ChestAttachment> toRefund = AttachmentsToRefund(out ZDO zdo, out string skipped);
            if (toRefund == null)
            {
                ModLog.Verbose($"ChestAttachmentAccounts.RefundOnDestroy: nothing to do ({skipped})"
                    + $" - cause={cause}, recipient={recipient}");
                return;
            }

            // The chest's visual root is where materials are dropped when there is no recipient.
            Vector3 spot = _owner.ModelRoot.position;
            ModLog.Verbose($"Chest {cause}: refunding {toRefund.Count} attachment(s) "
                + (recipient != null ? $"to {recipient.GetPlayerName()}" : "on the ground at the chest") + ".");

            // Materials the game could not accept stay recorded so another attempt can still
            // hand them over; recording the whole attachment would lose them for good.
            List<ChestAttachment> stillRecorded = new List<ChestAttachment>(toRefund);
            // Example: with A, B and C saved and one of B's materials not granted, the saved list
            // goes from [B, C] to [B', C], where B' holds only that material, and then to [B'].
            foreach (ChestAttachment attachment in toRefund)
            {
                List<PaidMaterial> notGranted = AttachmentLedger.RefundOne(attachment, recipient, spot);

                // A null or empty list means the whole cost of this attachment was handed over.
                if (notGranted is { Count: > 0 })
                {
                    // A clone carries the leftover, so the attachment in toRefund keeps its full
                    // cost while the loop runs.
                    ChestAttachment rest = attachment.Clone();
                    rest.Cost = notGranted;
                    // The clone takes the original's place, so the remaining attachments keep
                    // their order.
                    stillRecorded[stillRecorded.IndexOf(attachment)] = rest;
                    ModLog.Warn($"Refund of '{attachment.Prefab}' is incomplete; {notGranted.Count} material(s) are kept on the "
                        + "chest for another attempt.");
                }
                else
                {
                    stillRecorded.Remove(attachment);
                }

                // Saved after each attachment, so if a later refund throws, the attachments
                // already handed over are already off the chest.
                string left = ChestAttachment.Serialize(stillRecorded);
                zdo.Set(ChestDecorator.AttachZdoKey, left);
                _owner.NoteAttachSeen(left);
            }
        }

        /// <summary>
        ///   Decides whether this chest hands its attachment materials back now. Returns the
        ///   attachments to refund and the ZDO to record the refund on, or null: `skipped` names
        ///   why, for the log.
        /// </summary>
        private List<ChestAttachment> AttachmentsToRefund(out ZDO zdo, out string skipped)
        {
            zdo = null;
            skipped = RefundSkipReason();
            List<ChestAttachment> toRefund = null;
            if (skipped == null)
            {
                // The ZDO is read only after the chest passed every check; SavedToRefund receives
                // null when there is no ZDO.
                zdo = _owner.NView.GetZDO();
                toRefund = AttachmentLedger.SavedToRefund(zdo?.GetString(ChestDecorator.AttachZdoKey), ChestDecorator.HardMaxAttachments);
                if (toRefund == null)
                {
                    // A null result from the ledger covers both a missing ZDO and nothing left to
                    // refund; this reason tells the two apart in the log.
                    skipped = zdo is null ? "no ZDO" : "nothing attached";
                }
            }

            ModLog.Verbose($"ChestAttachmentAccounts.AttachmentsToRefund: returns {toRefund?.Count ?? 0} attachment(s) - skipped={skipped ?? "<no>"}");
            return toRefund;
        }

        /// <summary>
        ///   Why this chest doesn't hand its attachments back - refunds are off, the chest isn't
        ///   valid, or this client isn't the owner. Null means refund.
        /// </summary>
        private string RefundSkipReason()
        {
            string skipped = null;
            // The setting and validity are checked before ownership, and only the owning client
            // gets a null reason, so the refund runs on the owner's client.
            if (!ChestDecor.Configuration.ModSettings.RefundOnRemove.Value
                || !_owner.ValidZdo)
            {
                skipped = "refunds off or chest not valid";
            }
            else if (!_owner.NView.IsOwner())
            {
                skipped = "not the owner";
            }

            ModLog.Verbose($"ChestAttachmentAccounts.RefundSkipReason: returns {skipped ?? "<none>"}");
            return skipped;
        }
    }
}
