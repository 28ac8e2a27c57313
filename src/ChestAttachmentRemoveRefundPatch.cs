/*
 * Refunds a decorated chest's stored attachments at the start of WearNTear.RPC_Remove, before the
 * original removal runs. Objects without a Container, or without a ChestDecorator beside it, are
 * skipped. Exceptions are logged as warnings and never stop the removal.
 */
using System;
using HarmonyLib;
using KydlCore.Common;

namespace ChestDecor
{
    /// <summary>Patches <c>WearNTear.RPC_Remove</c> to refund stored attachments
    /// before the chest is removed with the hammer.</summary>
    [HarmonyPatch]
    internal static class ChestAttachmentRemoveRefundPatch
    {
        [HarmonyPatch(typeof(WearNTear), "RPC_Remove")]
        [HarmonyPrefix]
        private static void RpcRemovePrefix(WearNTear __instance, long sender, bool blockDrop)
        {
            try
            {
                Container chest = __instance != null ? __instance.GetComponent<Container>() : null;
                if (chest == null)
                    return;
                ChestDecorator decor = chest.GetComponent<ChestDecorator>();
                if (decor == null)
                    return;             // not a decorated chest
                // The RPC sender's id picks the player who receives the materials. With no such
                // player, they are dropped on the ground at the chest.
                Player recipient = RefundRecipient.FromRpcSender(sender, out string cause);
                decor.RefundAttachmentsOnDestroy(recipient, cause);     // owner + config gates inside
            }
            catch (Exception e)
            {
                ModLog.Warn(
                    "Could not refund attachments on chest removal: " + e.Message);
            }
        }
    }
}
