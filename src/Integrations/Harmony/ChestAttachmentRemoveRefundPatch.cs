/*
 * Refunds a decorated chest's attachments when the piece is removed through WearNTear.RPC_Remove,
 * running before the original so the Container and ChestDecorator are still present. It follows
 * the same path as the destroy refund, skipping pieces without either component, but resolves the
 * recipient from the RPC's sender id. Failures are caught and logged as warnings.
 */
using ChestDecor.Core;
using ChestDecor.Features.Attachments.Infrastructure;
using ChestDecor.Features.Decoration.Infrastructure;
using HarmonyLib;
using KydlCore.Common;

namespace ChestDecor.Integrations.Harmony
{
    // ----------------------------------------------------------------------- //
    // Gives back what an attachment cost when the chest it hangs on is
    // removed through WearNTear.RPC_Remove.
    //
    // A prefix, so the chest and its decorator are still intact. The
    // recipient of the refund is resolved from the RPC's sender.
    // ----------------------------------------------------------------------- //
    [HarmonyPatch]
    internal static class ChestAttachmentRemoveRefundPatch
    {
        /// <summary>
        /// Matched by method name alone, with no parameter types given.
        /// </summary>
        [HarmonyPatch(typeof(WearNTear),"RPC_Remove")]
        [HarmonyPrefix]
        private static void RpcRemovePrefix(WearNTear __instance,long sender,bool blockDrop)
        {
            try
            {
                Container container=__instance!=null?__instance.GetComponent<Container>():null;
                if(container==null){ if(RuleLog.IsOn()) ModLog.Verbose($"ChestAttachmentRemoveRefundPatch.RpcRemovePrefix: returns - inputs (__instance={__instance}, sender={sender}, blockDrop={blockDrop})"); return; }
                ChestDecorator decorator=container.GetComponent<ChestDecorator>();
                if(decorator==null){ if(RuleLog.IsOn()) ModLog.Verbose($"ChestAttachmentRemoveRefundPatch.RpcRemovePrefix: returns - inputs (__instance={__instance}, sender={sender}, blockDrop={blockDrop})"); return; }

                // sender is the id that sent the remove request; both refund patches end in the
                // same RefundAttachmentsOnDestroy call.
                var recipient=RefundRecipient.FromRpcSender(sender,out string description);
                decorator.RefundAttachmentsOnDestroy(recipient,description);
            }
            catch(System.Exception ex){ ModLog.Warn("Could not refund attachments on chest removal: "+ex.Message); }
        }
    }
}
