/*
 * Charges an attachment's cost to a player and confirms the items left the inventory. Pay rejects
 * null input, lets free players through, and otherwise routes by cost kind. Piece and recipe costs
 * drop ignored ingredients and go to Consume. A loose item pays through its recipe when it has
 * one, or else by name and amount. Consume sums the amounts per item, and TakeAndVerify counts
 * each item before and after the take. A shortfall is accepted only when Harmony reports a patch
 * on the game's consume method. Any exception while paying counts as not paid.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using KydlCore.Common;
using ChestDecor.Core;

namespace ChestDecor.Features.Attachments.Infrastructure
{
    // Takes an attachment's cost from the player who buys it, once.
    internal static class AttachPayment
    {
        internal const string CoinsPrefab = "Coins";

        // Where inventory that will not fit drops.
        internal const float DropForward = 0.8f;
        internal const float DropHeight = 1.2f;
        internal const float DropSpread = 0.25f;

        internal static bool Pay(Player player, AttachEntry entry)
        {
            if (player == null || entry == null)
            {
                if (RuleLog.IsOn()) ModLog.Every("AttachPayment.Pay:25", RuleLog.StatusSeconds, $"AttachPayment.Pay: returns false - inputs (player={player}, entry={entry})");
                return false;
            }

            // AttachCost.IsFree decides. When it is true, nothing is taken and nothing is checked.
            if (AttachCost.IsFree(player))
            {
                if (RuleLog.IsOn()) ModLog.Every("AttachPayment.Pay:26", RuleLog.StatusSeconds, $"AttachPayment.Pay: returns true - inputs (player={player}, entry={entry})");
                return true;
            }

            try
            {
                bool paid = PayCost(player, entry);

                if (RuleLog.IsOn()) ModLog.Every("AttachPayment.Pay:paid", RuleLog.StatusSeconds, $"AttachPayment.Pay: returns {paid} - {entry.Prefab} ({entry.Cost})");
                return paid;
            }
            catch (Exception ex)
            {
                // An exception from any step of paying is logged and turned into false, so the
                // caller attaches nothing.
                ModLog.Warn($"Paying for '{entry.Prefab}' failed ({ex.GetType().FullName}: {ex.Message}) in AttachPayment.Pay - nothing is attached.");

                return false;
            }
        }

        // The cost, by what it is.
        private static bool PayCost(Player player, AttachEntry entry)
        {
            bool paid;
            // Any cost kind other than Piece or Recipe falls to the loose-item path.
            switch (entry.Cost)
            {
                case CostKind.Piece:
                    paid = Consume(player, IgnoredIngredients.Filter(
                        entry.Piece != null ? entry.Piece.m_resources : null));
                    break;
                case CostKind.Recipe:
                    paid = Consume(player, IgnoredIngredients.Filter(
                        entry.Recipe != null ? entry.Recipe.m_resources : null));
                    break;
                default:
                    paid = PayLoose(player, entry);
                    break;
            }

            if (RuleLog.IsOn()) ModLog.Every("AttachPayment.PayCost", RuleLog.StatusSeconds, $"AttachPayment.PayCost: returns {paid} - {entry.Prefab} ({entry.Cost})");
            return paid;
        }

        private static bool PayLoose(Player player, AttachEntry entry)
        {
            // A loose item that has a recipe is paid through it.
            Recipe recipe = AttachCost.LooseRecipe(entry);
            // A recipe takes precedence over the loose name and amount.
            if (recipe != null)
            {
                bool consumed = Consume(player, recipe.m_resources);
                if (RuleLog.IsOn()) ModLog.Every("AttachPayment.PayLoose:recipe", RuleLog.StatusSeconds, $"AttachPayment.PayLoose: returns {consumed} - {entry.Prefab} through its recipe");
                return consumed;
            }

            string name = AttachCost.LooseName(entry);
            int amount = AttachCost.LooseAmount(entry);
            // A missing name or an amount of zero or less means there is nothing to charge. The
            // short-circuit then skips TakeAndVerify entirely, and the purchase counts as paid.
            bool noCost = string.IsNullOrEmpty(name) || amount <= 0;

            bool paid = noCost
                        || TakeAndVerify(player,
                               new Dictionary<string, int> { { name, amount } },
                               () => player.GetInventory().RemoveItem(name, amount, -1, true));
            if (RuleLog.IsOn()) ModLog.Every("AttachPayment.PayLoose", RuleLog.StatusSeconds, $"AttachPayment.PayLoose: returns {paid} - {amount}x {name} (nothing to take {noCost})");
            return paid;
        }

        // Takes the requirements from the player and checks that the inventory really lost
        // them; when it did not, nothing is charged and nothing is attached.
        internal static bool Consume(Player player, Piece.Requirement[] requirements)
        {
            if (RuleLog.IsOn()) ModLog.Every("AttachPayment.Consume", RuleLog.StatusSeconds, $"AttachPayment.Consume(player={player}, requirements={requirements})");
            // Null requirements mean nothing is owed. Requirements that all sum to nothing are
            // treated the same way just below.
            if (requirements == null)
            {
                if (RuleLog.IsOn()) ModLog.Every("AttachPayment.Consume:61", RuleLog.StatusSeconds, $"AttachPayment.Consume: returns true - inputs (player={player}, "
                + $"requirements={requirements})");
                return true;
            }

            Dictionary<string, int> needed = Needed(requirements);
            if (needed.Count == 0)
            {
                if (RuleLog.IsOn()) ModLog.Every("AttachPayment.Consume:64", RuleLog.StatusSeconds, $"AttachPayment.Consume: returns true - inputs (player={player}, "
                + $"requirements={requirements})");
                return true;
            }

            // The take is wrapped in a lambda so TakeAndVerify can count the inventory before it
            // runs and again after.
            bool taken = TakeAndVerify(player, needed, () => TakeRequirements(player, requirements, needed));
            if (RuleLog.IsOn()) ModLog.Every("AttachPayment.Consume:taken", RuleLog.StatusSeconds, $"AttachPayment.Consume: returns {taken} - {needed.Count} material(s)");
            return taken;
        }

        // Takes the requirements through the game's resolved consume method when there is
        // one; otherwise removes each needed amount from the inventory.
        private static void TakeRequirements(Player player, Piece.Requirement[] requirements,
                                             Dictionary<string, int> needed)
        {
            // When the consume method has been resolved, the game takes the items using arguments
            // built from the raw requirements. Otherwise each summed total is removed by name.
            if (AttachCost.ConsumeMethod != null)
            {
                AttachCost.ConsumeMethod.Invoke(player,
                    AttachCostReflection.BuildArgs(AttachCost.ConsumeMethod, requirements, "CanBuild"));
                if (RuleLog.IsOn()) ModLog.Every("AttachPayment.TakeRequirements:game", RuleLog.StatusSeconds, $"AttachPayment.TakeRequirements: taken by the game's {AttachCost.ConsumeMethod.Name}, {needed.Count} material(s)");
                return;
            }

            // This uses the per-item totals, not the raw requirements, so repeated entries for one
            // item are removed in a single call.
            foreach (KeyValuePair<string, int> kv in needed)
                player.GetInventory().RemoveItem(kv.Key, kv.Value, -1, true);

            if (RuleLog.IsOn()) ModLog.Every("AttachPayment.TakeRequirements", RuleLog.StatusSeconds, $"AttachPayment.TakeRequirements: {needed.Count} material(s) removed from the inventory");
        }

        // The cost of what is being bought, by item name.
        internal static Dictionary<string, int> Needed(Piece.Requirement[] requirements)
        {
            if (RuleLog.IsOn()) ModLog.Every("AttachPayment.Needed", RuleLog.StatusSeconds, $"AttachPayment.Needed(requirements={requirements})");
            var needed = new Dictionary<string, int>();
            if (requirements == null)
            {
                if (RuleLog.IsOn()) ModLog.Every("AttachPayment.Needed:85", RuleLog.StatusSeconds, $"AttachPayment.Needed: returns {needed}");
                return needed;
            }

            // Entries that are null, have no item, or have an amount of zero or less are dropped.
            // Amounts for the same item are summed. Example: Wood 4, Wood 2 and Stone 0 become
            // {Wood: 6}.
            foreach (Piece.Requirement req in requirements)
            {
                if (req?.m_resItem == null || req.m_amount <= 0)
                    continue;

                // The key is the item's shared name, the same key that AttachCost.Count and
                // RemoveItem receive.
                string item = req.m_resItem.m_itemData.m_shared.m_name;
                needed.TryGetValue(item, out int current);
                needed[item] = current + req.m_amount;
            }

            if (RuleLog.IsOn()) ModLog.Every("AttachPayment.Needed:95", RuleLog.StatusSeconds, $"AttachPayment.Needed: returns {needed}");
            return needed;
        }

        // Measures, performs, measures again. The check is per item needed, never a
        // whole-inventory diff. When part of the cost did not leave the inventory, the
        // payment stands only if another mod has patched the game's consume method.
        internal static bool TakeAndVerify(Player player, Dictionary<string, int> needed, Action take)
        {
            // Only the needed items are counted, so changes to other items during the take do not
            // affect the check.
            var before = new Dictionary<string, int>();
            foreach (string name in needed.Keys)
                before[name] = AttachCost.Count(player, name);

            take();

            bool shortfall = false;
            foreach (KeyValuePair<string, int> kv in needed)
            {
                // This is how many of the item left the inventory. Example: 10 Wood before and 4
                // after means 6 left, which passes a need of 6 but is a shortfall against a need
                // of 8. Taking more than needed is never a shortfall.
                int left = before[kv.Key] - AttachCost.Count(player, kv.Key);
                if (left < kv.Value)
                {
                    shortfall = true;
                    ModLog.Verbose($"Payment check: {kv.Key} needed {kv.Value}, {left} left the inventory.");
                }
            }

            if (!shortfall)
            {
                if (RuleLog.IsOn()) ModLog.Every("AttachPayment.TakeAndVerify:118", RuleLog.StatusSeconds, $"AttachPayment.TakeAndVerify: returns true - inputs (player={player}, "
                + $"needed={needed}, take={take})");
                return true;
            }

            // On a shortfall the result depends only on the patch check. Nothing that was already
            // taken is put back here.
            bool trusted = ConsumeIsPatchedByAnotherMod();

            if (trusted)
                ModLog.Verbose("Payment check: part of the cost did not come from the inventory; trusting the " +
                          $"crafting-from-storage mod (result={trusted}).");
            else
                ModLog.Warn(
                          $"The materials were not taken from the player, so nothing is attached (result={trusted}).");

            return trusted;
        }

        // Whether some other mod's patch is wrapped around the game's consume method, such as
        // a crafting-from-storage mod that may have paid part of the cost elsewhere.
        internal static bool ConsumeIsPatchedByAnotherMod()
        {
            // With no resolved consume method there is nothing to inspect, so a shortfall stays a
            // failure.
            if (AttachCost.ConsumeMethod == null)
            {
                if (RuleLog.IsOn()) ModLog.Every("AttachPayment.ConsumeIsPatchedByAnotherMod:135", RuleLog.StatusSeconds, "AttachPayment.ConsumeIsPatchedByAnotherMod: returns false - when ConsumeMethod == null: "
                + $"ConsumeMethod={AttachCost.ConsumeMethod}");
                return false;
            }

            try
            {
                Patches info = Harmony.GetPatchInfo(AttachCost.ConsumeMethod);
                // A null patch info counts as no patches. A single prefix, postfix, transpiler or
                // finalizer is enough to make the result true.
                int patches = info == null
                    ? 0
                    : info.Prefixes.Count + info.Postfixes.Count + info.Transpilers.Count + info.Finalizers.Count;
                bool patched = patches > 0;
                ModLog.Verbose($"AttachPayment.ConsumeIsPatchedByAnotherMod: returns {patched} ({patches} patch(es))");
                return patched;
            }
            catch (Exception ex)
            {
                // When the patch info cannot be read, the payment is accepted as if the method
                // were patched.
                ModLog.Verbose($"Could not read the patches on ConsumeResources ({ex.GetType().FullName}: {ex.Message}) " +
                          "- assuming patched=True.");
                return true;
            }
        }
    }
}
