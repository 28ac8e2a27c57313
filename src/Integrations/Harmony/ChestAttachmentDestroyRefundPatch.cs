/*
 * Refunds a decorated chest's attachments when the game destroys the piece, running before
 * WearNTear.Destroy so the Container and ChestDecorator components can still be read. Pieces
 * without a Container or without a ChestDecorator are passed over, and the refund recipient and
 * its description come from the HitData that caused the destruction. Any exception is caught and
 * logged as a warning so it does not propagate into the game's destroy call.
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
    // destroyed.
    //
    // A prefix on WearNTear.Destroy, so the chest and its decorator are still
    // intact. The recipient of the refund is resolved from the hit.
    // ----------------------------------------------------------------------- //
    [HarmonyPatch]
    internal static class ChestAttachmentDestroyRefundPatch
    {
        /// <summary>
        /// Bound to the Destroy overload taking HitData and bool; blockDrop is only logged.
        /// </summary>
        [HarmonyPatch(typeof(WearNTear),"Destroy",new System.Type[]{typeof(HitData),typeof(bool)})]
        [HarmonyPrefix]
        private static void DestroyPrefix(WearNTear __instance,HitData hitData,bool blockDrop)
        {
            try
            {
                Container container=__instance!=null?__instance.GetComponent<Container>():null;
                if(container==null){ if(RuleLog.IsOn()) ModLog.Verbose($"ChestAttachmentDestroyRefundPatch.DestroyPrefix: returns - inputs (__instance={__instance}, hitData={hitData}, blockDrop={blockDrop})"); return; }
                ChestDecorator decorator=container.GetComponent<ChestDecorator>();
                if(decorator==null){ if(RuleLog.IsOn()) ModLog.Verbose($"ChestAttachmentDestroyRefundPatch.DestroyPrefix: returns - inputs (__instance={__instance}, hitData={hitData}, blockDrop={blockDrop})"); return; }

                // The description produced alongside the recipient is handed with it to the
                // decorator's refund.
                var recipient=RefundRecipient.FromHit(hitData,out string description);
                decorator.RefundAttachmentsOnDestroy(recipient,description);
            }
            catch(System.Exception ex){ ModLog.Warn("Could not refund attachments on chest destruction: "+ex.Message); }
        }
    }
}
