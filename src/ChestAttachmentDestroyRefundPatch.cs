/*
 * Refunds a decorated chest's stored attachments when WearNTear.Destroy(HitData, bool) runs on it.
 * The prefix returns void, so the original destroy always runs afterwards. Objects without a
 * Container, or without a ChestDecorator next to it, are skipped.
 */
using System;
using HarmonyLib;
using KydlCore.Common;

namespace ChestDecor
{
    /// <summary>Patches <c>WearNTear.Destroy(HitData, bool)</c> to refund stored
    /// attachments on hit-based destruction.</summary>
    [HarmonyPatch]
    internal static class ChestAttachmentDestroyRefundPatch
    {
        [HarmonyPatch(typeof(WearNTear), "Destroy", new Type[] { typeof(HitData), typeof(bool) })]
        [HarmonyPrefix]
        private static void DestroyPrefix(WearNTear __instance, HitData hitData, bool blockDrop)
        {
            try
            {
                Container chest = __instance != null ? __instance.GetComponent<Container>() : null;
                if (chest == null)
                    return;
                ChestDecorator decor = chest.GetComponent<ChestDecorator>();
                if (decor == null)
                    return;             // not a decorated chest
                // The hit supplies both the refund recipient and the cause text for the log. With
                // a null recipient, RefundAttachmentsOnDestroy drops every material on the ground
                // at the chest.
                Player recipient = RefundRecipient.FromHit(hitData, out string cause);
                decor.RefundAttachmentsOnDestroy(recipient, cause);     // owner + config gates inside
            }
            catch (Exception e)
            {
                // Any failure is only logged, so a refund problem never blocks the destruction.
                ModLog.Warn(
                    "Could not refund attachments on chest destruction: " + e.Message);
            }
        }
    }
}
