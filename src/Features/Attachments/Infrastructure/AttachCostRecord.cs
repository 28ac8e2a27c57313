/*
 * Prices chest attachments, writes those prices as localised text, filters test and hidden entries
 * out of the catalogue, and hands paid materials back as item drops. CostOf turns an entry into a
 * list of PaidMaterial merged by prefab name, taken either from piece or recipe requirements or
 * from one loose cost. OwedMaterials prefers the cost stored on a ChestAttachment and only falls
 * back on CostOf when none was stored. Refund passes that owed list through Give and HandOut,
 * which resolve each prefab and spawn it in stacks through SpawnDrop. Whatever is still unplaced
 * after a second pass goes back to the caller. The hidden-name tokens are cached on AttachCatalog
 * after their first use.
 */
using System;
using System.Collections.Generic;
using ChestDecor.Core;
using ChestDecor.Features.Attachments.Domain;
using ChestDecor.Presentation.Editor;
using KydlCore.Common;
using UnityEngine;

namespace ChestDecor.Features.Attachments.Infrastructure
{
    /// <summary>
    /// Builds and recovers the material lists that attachments are charged and refunded with; all
    /// of them are merged through AddMaterial.
    /// </summary>
    internal static class AttachCostRecord
    {
        /// <summary>
        /// Piece and Recipe kinds read a requirement list, and every other kind, Item included,
        /// takes the loose path. A null entry yields an empty list, never null.
        /// </summary>
        internal static List<PaidMaterial> CostOf(AttachEntry entry)
        {
            if (RuleLog.IsOn()) ModLog.Every("AttachCostRecord.CostOf", RuleLog.StatusSeconds, $"AttachCostRecord.CostOf(entry={entry})");
            // What this attachment charges, itemised: the listed requirements of its piece or
            // recipe, or else a loose cost (coins, a single material or the item itself).
            var result = new List<PaidMaterial>();
            if (entry == null)
            {
                if (RuleLog.IsOn()) ModLog.Every("AttachCostRecord.CostOf:166", RuleLog.StatusSeconds, $"AttachCostRecord.CostOf: returns {result}");
                return result;
            }
            switch (entry.Cost)
            {
                case CostKind.Piece:
                case CostKind.Recipe:
                    AddRequirements(result, ListedRequirements(entry));
                    break;
                default:
                    AddLooseCost(result, entry);
                    break;
            }

            if (RuleLog.IsOn()) ModLog.Every("AttachCostRecord.CostOf:190", RuleLog.StatusSeconds, $"AttachCostRecord.CostOf: returns {result.Count} material(s) for {entry.Prefab} ({entry.Cost})");
            return result;
        }

        /// <summary>
        /// Picks the array by Cost, not by IsPiece, so a Piece-kind entry whose Piece is null
        /// yields null even when it has a Recipe. AddRequirements then adds nothing. The array is
        /// returned unfiltered, and AddRequirements does the filtering.
        /// </summary>
        private static Piece.Requirement[] ListedRequirements(AttachEntry entry)
        {
            var piece = entry.Piece != null ? entry.Piece.m_resources : null;
            var recipe = entry.Recipe != null ? entry.Recipe.m_resources : null;
            var requirements = entry.Cost == CostKind.Piece ? piece : recipe;
            if (RuleLog.IsOn()) ModLog.Every("AttachCostRecord.ListedRequirements", RuleLog.StatusSeconds, $"AttachCostRecord.ListedRequirements: returns {(requirements != null ? requirements.Length : 0)} requirement(s) ({entry.Cost})");
            return requirements;
        }

        /// <summary>
        /// Coins are recorded under the literal name "Coins". A Material cost with no CostItem
        /// passes a null name, which AddMaterial ignores, so that cost adds nothing. Any other kind
        /// charges one of the attachment's own prefab.
        /// </summary>
        private static void AddLooseCost(List<PaidMaterial> result, AttachEntry entry)
        {
            switch (entry.Cost)
            {
                case CostKind.Coins:
                    AddMaterial(result, AttachPayment.CoinsPrefab, entry.CoinPrice);
                    break;
                case CostKind.Material:
                    AddMaterial(result, entry.CostItem != null ? entry.CostItem.name : null, entry.CostAmount);
                    break;
                default:
                    AddMaterial(result, entry.Prefab, 1);
                    break;
            }
            if (RuleLog.IsOn()) ModLog.Every("AttachCostRecord.AddLooseCost", RuleLog.StatusSeconds, $"AttachCostRecord.AddLooseCost: {entry.Prefab} ({entry.Cost}) -> {result.Count} material(s)");
        }

        // Record each consumed ingredient of a requirement list, merged by prefab name.
        internal static void AddRequirements(List<PaidMaterial> list, Piece.Requirement[] requirements)
        {
            if (RuleLog.IsOn()) ModLog.Every("AttachCostRecord.AddRequirements", RuleLog.StatusSeconds, $"AttachCostRecord.AddRequirements(list={list}, requirements={requirements})");
            if (requirements == null)
            {
                if (RuleLog.IsOn()) ModLog.Every("AttachCostRecord.AddRequirements:196", RuleLog.StatusSeconds, $"AttachCostRecord.AddRequirements: returns - inputs (list={list}, requirements={requirements})");
                return;
            }
            // Requirements are filtered first. Null requirements, missing items and zero or
            // negative amounts are then skipped rather than recorded as zero.
            foreach (var req in IgnoredIngredients.Filter(requirements))
            {
                if (req == null || req.m_resItem == null || req.m_amount <= 0) continue;
                // Keyed by the item's GameObject name, so repeats of one item in the list merge
                // into a single material.
                AddMaterial(list, req.m_resItem.gameObject.name, req.m_amount);
            }
        }

        /// <summary>
        /// Adds to an existing material of the same name, or appends a new one. Example: the list
        /// holds (Wood, 4) and AddMaterial(list, "wood", 2) is called; the match is found and that
        /// entry becomes (Wood, 6).
        /// </summary>
        internal static void AddMaterial(List<PaidMaterial> list, string prefab, int amount)
        {
            if (RuleLog.IsOn()) ModLog.Every("AttachCostRecord.AddMaterial", RuleLog.StatusSeconds, $"AttachCostRecord.AddMaterial(list={list}, prefab={prefab}, amount={amount})");
            // A null or empty name, or a zero or negative amount, leaves the list unchanged, so the merged
            // amounts stay positive.
            if (string.IsNullOrEmpty(prefab) || amount <= 0)
            {
                if (RuleLog.IsOn()) ModLog.Every("AttachCostRecord.AddMaterial:209", RuleLog.StatusSeconds, $"AttachCostRecord.AddMaterial: returns - inputs (list={list}, prefab={prefab}, amount={amount})");
                return;
            }
            for (var i = 0; i < list.Count; i++)
            {
                // The match ignores case, and the first spelling seen is the one kept.
                if (string.Equals(list[i].Prefab, prefab, StringComparison.OrdinalIgnoreCase))
                {
                    // The entry is replaced by a new PaidMaterial with the summed amount rather
                    // than being changed in place.
                    list[i] = new PaidMaterial(list[i].Prefab, list[i].Amount + amount);
                    if (RuleLog.IsOn()) ModLog.Every("AttachCostRecord.AddMaterial:215", RuleLog.StatusSeconds, $"AttachCostRecord.AddMaterial: returns - inputs (list={list}, prefab={prefab}, amount={amount})");
                    return;
                }
            }
            // New names go to the end, so the list keeps the order in which materials first
            // appeared.
            list.Add(new PaidMaterial(prefab, amount));
        }

        // The materials a recorded attachment owes back, and nothing for one that paid
        // nothing. A record without a stored cost falls back on its catalogue entry.
        internal static List<PaidMaterial> OwedMaterials(ChestAttachment attachment)
        {
            // An attachment that did not pay owes nothing, even when its catalogue entry has a
            // cost.
            if (attachment == null || !attachment.Paid)
            {
                List<PaidMaterial> none = new List<PaidMaterial>();
                if (RuleLog.IsOn()) ModLog.Every("AttachCostRecord.OwedMaterials:232", RuleLog.StatusSeconds, $"AttachCostRecord.OwedMaterials: returns {none}");
                return none;
            }

            if (attachment.Cost != null)
            {
                // A new list is returned, so removing or replacing items in it leaves the stored
                // Cost list as it was.
                var result = new List<PaidMaterial>(attachment.Cost);
                if (RuleLog.IsOn()) ModLog.Every("AttachCostRecord.OwedMaterials:233", RuleLog.StatusSeconds, $"AttachCostRecord.OwedMaterials: returns {result}");
                return result;
            }

            // Without a stored cost, the price is recomputed from the catalogue entry as it stands
            // now.
            var entry = AttachCatalog.Find(attachment.Prefab);
            if (entry == null)
            {
                // The warning is the only trace of the lost refund; the caller receives an empty
                // list and so hands out nothing.
                ModLog.Warn("Could not refund attachment '" + attachment.Prefab + "': its cost was not stored (older save) and it is no longer in the catalog.");
                List<PaidMaterial> none = new List<PaidMaterial>();
                if (RuleLog.IsOn()) ModLog.Every("AttachCostRecord.OwedMaterials:240", RuleLog.StatusSeconds, $"AttachCostRecord.OwedMaterials: returns {none}");
                return none;
            }

            List<PaidMaterial> entryCost = CostOf(entry);
            if (RuleLog.IsOn()) ModLog.Every("AttachCostRecord.OwedMaterials:242", RuleLog.StatusSeconds, $"AttachCostRecord.OwedMaterials: returns {entryCost}");
            return entryCost;
        }
    }

    /// <summary>
    /// Looks up game methods by name through reflection and fills in their argument arrays.
    /// </summary>
    internal static class AttachCostReflection
    {
        /// <summary>
        /// Searches instance methods, public and non-public, and returns the first one with a
        /// matching name and first parameter, or null. Static methods are never found. When several
        /// overloads share a name and first parameter type, the one that GetMethods lists first
        /// wins.
        /// </summary>
        internal static System.Reflection.MethodInfo Find(Type type, string name, Type firstParam)
        {
            System.Reflection.MethodInfo result = null;
            var methods = type.GetMethods(System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            for (var i = 0; i < methods.Length; i++)
            {
                if (methods[i].Name != name) continue;
                if (!FirstParamMatches(methods[i].GetParameters(), firstParam)) continue;
                result = methods[i];
                break;
            }
            ModLog.Verbose("AttachCostReflection.Find: returns " + (result != null ? result.ToString() : "null") + " - " + type.Name + "." + name + "(" + (firstParam != null ? firstParam.Name : "no parameters") + ")");
            return result;
        }

        private static bool FirstParamMatches(System.Reflection.ParameterInfo[] ps, Type firstParam)
        {
            // A null firstParam matches only parameterless methods. Otherwise the type must be
            // exactly equal, so a base type, an interface or a ref parameter (whose type is the
            // by-ref type) does not match.
            bool result = firstParam == null ? ps.Length == 0 : ps.Length > 0 && ps[0].ParameterType == firstParam;
            ModLog.Verbose($"AttachCostReflection.FirstParamMatches: returns {result} - {ps.Length} parameter(s), wanted " + ((firstParam != null ? firstParam.Name : null) ?? "none"));
            return result;
        }

        // Arguments for an internal/private game call, the first one given and the rest
        // defaulted by type; an enum parameter is parsed from enumMode.
        internal static object[] BuildArgs(System.Reflection.MethodInfo method, object first, string enumMode = "CanBuild")
        {
            var ps = method.GetParameters();
            // The method must take at least one parameter, because the first slot is always filled
            // with first.
            var args = new object[ps.Length];
            args[0] = first;
            // Every parameter after the first is filled by DefaultArg, so optional parameters are
            // passed explicitly as well.
            for (var i = 1; i < ps.Length; i++) args[i] = DefaultArg(ps[i], enumMode);
            ModLog.Verbose($"AttachCostReflection.BuildArgs: returns {args.Length} argument(s) for {method.Name}, mode {enumMode}");
            return args;
        }

        // Enums take enumMode, bools false, ints 1 (an item quality its default or -1),
        // anything else its declared default or the type's default.
        private static object DefaultArg(System.Reflection.ParameterInfo p, string enumMode)
        {
            var pt = p.ParameterType;
            object value;
            // Each enum parameter gets the same mode name. Enum.Parse throws when enumMode is not
            // a member name of that enum, and the exception reaches the caller.
            if (pt.IsEnum) value = Enum.Parse(pt, enumMode);
            else if (pt == typeof(bool)) value = false;
            else if (pt == typeof(int))
            {
                // Matched as a case-insensitive substring of the parameter name, so names such as
                // itemQuality or ItemQualityLevel both count.
                var itemQuality = p.Name != null
                    && p.Name.IndexOf("itemQuality", StringComparison.OrdinalIgnoreCase) >= 0;
                value = IntArg(p, itemQuality);
            }
            else if (p.HasDefaultValue) value = p.DefaultValue;
            else value = pt.IsValueType ? Activator.CreateInstance(pt) : null;
            ModLog.Verbose($"AttachCostReflection.DefaultArg: returns {value ?? "null"} for {p.Name} ({pt.Name})");
            return value;
        }

        /// <summary>
        /// Example: a parameter named amount gives 1; itemQuality with a default of 3 gives 3;
        /// itemQuality without a default gives -1.
        /// </summary>
        private static object IntArg(System.Reflection.ParameterInfo p, bool itemQuality)
        {
            object value = 1;
            if (itemQuality) value = p.HasDefaultValue ? p.DefaultValue : -1;
            ModLog.Verbose($"AttachCostReflection.IntArg: returns {value} for {p.Name}");
            return value;
        }
    }

    /// <summary>
    /// Turns an entry's cost into a short display string, localised where a name key is available.
    /// </summary>
    internal static class AttachCostText
    {
        /// <summary>
        /// A null entry gives an empty string. The free check for the local player comes before the
        /// cost kind, so a free player sees the free label for every entry.
        /// </summary>
        internal static string Describe(AttachEntry entry)
        {
            string result;
            if (entry == null)
            {
                result = string.Empty;
            }
            else if (AttachCost.IsFree(Player.m_localPlayer))
            {
                result = FreeText();
            }
            else
            {
                result = DescribeCost(entry);
            }
            if (RuleLog.IsOn()) ModLog.Every("AttachCostText.Describe", RuleLog.StatusSeconds, $"AttachCostText.Describe: returns '{result}' - entry={entry}, cost kind {entry?.Cost}");
            return result;
        }

        private static string DescribeCost(AttachEntry entry)
        {
            string result;
            // Piece, Recipe and any other kind fall to the default case. An Item cost shows
            // DisplayName as it is, and a Material cost with no resolvable name shows "?".
            switch (entry.Cost)
            {
                case CostKind.Coins:
                    result = entry.CoinPrice + " " + Loc("$item_coins");
                    break;
                case CostKind.Item:
                    result = "1x " + entry.DisplayName;
                    break;
                case CostKind.Material:
                    var name = AttachCost.LooseName(entry);
                    result = entry.CostAmount + "x " + (string.IsNullOrEmpty(name) ? AttachCost.UnknownName : Loc(name));
                    break;
                default:
                    // Uses Requirements, which chooses piece or recipe by IsPiece and applies the
                    // ingredient filter.
                    result = DescribeRequirements(entry.Requirements);
                    break;
            }
            ModLog.Verbose($"AttachCostText.DescribeCost: returns '{result}' - {entry.Cost}");
            return result;
        }

        /// <summary>
        /// Joins the valid requirements as amount and localised name. Example: 3 of one material
        /// and 2 of another give "3x &lt;name&gt;, 2x &lt;name&gt;", with the names passed through
        /// Loc.
        /// </summary>
        private static string DescribeRequirements(Piece.Requirement[] reqs)
        {
            var sb = new System.Text.StringBuilder();
            if (reqs != null)
            {
                for (var i = 0; i < reqs.Length; i++)
                {
                    var r = reqs[i];
                    if (r == null || r.m_resItem == null || r.m_amount <= 0) continue;
                    if (sb.Length > 0) sb.Append(", ");
                    sb.Append(r.m_amount).Append("x ").Append(Loc(r.m_resItem.m_itemData.m_shared.m_name));
                }
            }
            // When nothing valid remains, the free label is shown, so a list whose entries were
            // all skipped reads as free.
            var result = sb.Length > 0 ? sb.ToString() : FreeText();
            ModLog.Verbose($"AttachCostText.DescribeRequirements: returns '{result}' - {(reqs != null ? reqs.Length : 0)} requirement(s)");
            return result;
        }

        private static string FreeText()
        {
            var result = ChestDecorUI.T(AttachCost.FreeKey);
            if (RuleLog.IsOn()) ModLog.Every("AttachCostText.FreeText", RuleLog.StatusSeconds, "AttachCostText.FreeText: returns " + result);
            return result;
        }

        /// <summary>
        /// Any exception from localising is caught, including a null Localization.instance. The key
        /// itself is then returned, so the text never fails.
        /// </summary>
        internal static string Loc(string key)
        {
            if (RuleLog.IsOn()) ModLog.Every("AttachCostText.Loc", RuleLog.StatusSeconds, "AttachCostText.Loc(key=" + key + ")");
            try
            {
                var localised = Localization.instance.Localize(key);
                if (RuleLog.IsOn()) ModLog.Every("AttachCostText.Loc:339", RuleLog.StatusSeconds, "AttachCostText.Loc: returns " + localised);
                return localised;
            }
            catch (Exception ex)
            {
                ModLog.Verbose("AttachCostText.Loc: " + ex.GetType().FullName + ": " + ex.Message + " while localising " + key + " - using the key as text");
                if (RuleLog.IsOn()) ModLog.Every("AttachCostText.Loc:340", RuleLog.StatusSeconds, "AttachCostText.Loc: returns " + key);
                return key;
            }
        }
    }

    /// <summary>
    /// One catalogue entry. The cost fields read depend on Cost: CoinPrice for coins, CostItem and
    /// CostAmount for a material, Piece or Recipe for requirement lists.
    /// </summary>
    internal sealed class AttachEntry
    {
        // The consumed requirements of the piece, or of the recipe for an entry that is
        // not a piece.
        internal Piece.Requirement[] Requirements
        {
            get
            {
                // Chooses the list by IsPiece, whereas CostOf chooses it by Cost. The two can
                // differ for an entry whose flags disagree.
                if (IsPiece) return IgnoredIngredients.Filter(Piece != null ? Piece.m_resources : null);
                return IgnoredIngredients.Filter(Recipe != null ? Recipe.m_resources : null);
            }
        }
        internal AttachCategory Categories { get; set; }
        internal int CoinPrice { get; set; }
        internal CostKind Cost { get; set; }
        internal int CostAmount { get; set; }
        internal GameObject CostItem { get; set; }
        internal string DisplayName { get; set; }
        internal Sprite Icon { get; set; }
        internal bool IsPiece { get; set; }
        internal bool IsPlant { get; set; }
        internal bool Listed { get; set; }
        internal GameObject Object { get; set; }
        internal Piece Piece { get; set; }
        internal string Prefab { get; set; }
        internal bool Qualified { get; set; }
        internal Recipe Recipe { get; set; }
        internal string RowLabel { get; set; }
        internal string SharedName { get; set; }
        internal string Sources { get; set; }
    }

    /// <summary>
    /// Decides which catalogue entries are left out of the list.
    /// </summary>
    internal static class AttachFilters
    {
        // Test entries, matched on the prefab name and the shown name alike.
        internal static bool IsTestEntry(AttachEntry entry)
        {
            if (RuleLog.IsOn()) ModLog.Every("AttachFilters.IsTestEntry", RuleLog.StatusSeconds, $"AttachFilters.IsTestEntry(entry={entry})");
            // A null entry counts as neither test nor hidden, so this filter never removes it.
            if (entry == null)
            {
                if (RuleLog.IsOn()) ModLog.Every("AttachFilters.IsTestEntry:129", RuleLog.StatusSeconds, $"AttachFilters.IsTestEntry: returns false - inputs (entry={entry})");
                return false;
            }
            var isTest = AttachCatalog.Contains(entry.Prefab, "test")
                || AttachCatalog.Contains(entry.DisplayName, "test");
            if (RuleLog.IsOn()) ModLog.Every("AttachFilters.IsTestEntry:130", RuleLog.StatusSeconds, $"AttachFilters.IsTestEntry: returns {isTest}");
            return isTest;
        }

        // Entries on the hidden list, matched on the normalised prefab name and shown
        // name alike.
        internal static bool IsHiddenEntry(AttachEntry entry)
        {
            if (RuleLog.IsOn()) ModLog.Every("AttachFilters.IsHiddenEntry", RuleLog.StatusSeconds, $"AttachFilters.IsHiddenEntry(entry={entry})");
            if (entry == null)
            {
                if (RuleLog.IsOn()) ModLog.Every("AttachFilters.IsHiddenEntry:153", RuleLog.StatusSeconds, $"AttachFilters.IsHiddenEntry: returns false - inputs (entry={entry})");
                return false;
            }
            // Both names are normalised the same way as the tokens, so matching is a plain
            // substring check against each cached token.
            var prefab = AttachText.Normalize(entry.Prefab);
            var shown = AttachText.Normalize(entry.DisplayName);
            // Any stops at the first token that appears in either name.
            var hidden = System.Linq.Enumerable.Any(HiddenTokens(),
                token => prefab.Contains(token) || shown.Contains(token));
            if (RuleLog.IsOn()) ModLog.Every("AttachFilters.IsHiddenEntry:returns", RuleLog.StatusSeconds, $"AttachFilters.IsHiddenEntry: returns {hidden} - inputs (entry={entry})");
            return hidden;
        }

        // The hidden names normalised once and cached, empty ones dropped.
        private static string[] HiddenTokens()
        {
            // The cache is built once and kept on AttachCatalog. Later changes to HiddenNames are
            // seen only if HiddenTokenCache is set back to null.
            if (AttachCatalog.HiddenTokenCache == null)
            {
                // Empty tokens must be dropped, because string.Contains with an empty string
                // returns true and would hide every entry.
                AttachCatalog.HiddenTokenCache = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(
                    System.Linq.Enumerable.Select(AttachCatalog.HiddenNames, AttachText.Normalize),
                    token => token.Length > 0));
            }
            if (RuleLog.IsOn()) ModLog.Every("AttachFilters.HiddenTokens", RuleLog.StatusSeconds, $"AttachFilters.HiddenTokens: returns {AttachCatalog.HiddenTokenCache.Length} token(s)");
            return AttachCatalog.HiddenTokenCache;
        }
    }

    // Handing back the materials an attachment paid for, as item drops.
    internal static class AttachHandOut
    {
        // Refund the materials a removed attachment paid for; returns what could not be
        // handed out.
        internal static List<PaidMaterial> Refund(Player player, Vector3 position, ChestAttachment attachment)
        {
            if (RuleLog.IsOn()) ModLog.Every("AttachHandOut.Refund", RuleLog.StatusSeconds, $"AttachHandOut.Refund(player={player}, position={position}, attachment={attachment})");
            if (attachment == null)
            {
                var none = new List<PaidMaterial>();
                if (RuleLog.IsOn()) ModLog.Every("AttachHandOut.Refund:254", RuleLog.StatusSeconds, $"AttachHandOut.Refund: returns {none}");
                return none;
            }
            // The owed list comes from OwedMaterials, and the prefab name serves only as the label
            // in warnings.
            var owed = Give(attachment.Prefab, AttachCostRecord.OwedMaterials(attachment), player, position);
            if (RuleLog.IsOn()) ModLog.Every("AttachHandOut.Refund:255", RuleLog.StatusSeconds, $"AttachHandOut.Refund: returns {owed}");
            return owed;
        }

        // Hand materials out, retrying once what was not handed out; returns what is
        // still owed.
        internal static List<PaidMaterial> Give(string label, IList<PaidMaterial> owed, Player player, Vector3 position)
        {
            if (RuleLog.IsOn()) ModLog.Every("AttachHandOut.Give", RuleLog.StatusSeconds, $"AttachHandOut.Give(label={label}, owed={owed}, player={player}, position={position})");
            // A first pass hands out everything owed.
            var unstacked = HandOut(label, owed, player, position);
            // Only what failed in the first pass is tried again, once. Anything failing twice is
            // returned for the caller to report or keep.
            if (unstacked.Count > 0) unstacked = HandOut(label, unstacked, player, position);
            if (RuleLog.IsOn()) ModLog.Every("AttachHandOut.Give:270", RuleLog.StatusSeconds, $"AttachHandOut.Give: returns {unstacked}");
            return unstacked;
        }

        // Spawn each material as drops; a material that no longer exists is reported and
        // skipped, what failed otherwise is returned.
        internal static List<PaidMaterial> HandOut(string label, IList<PaidMaterial> materials, Player player, Vector3 position)
        {
            var unfitted = new List<PaidMaterial>();
            if (materials == null)
            {
                if (RuleLog.IsOn()) ModLog.Every("AttachHandOut.HandOut:276", RuleLog.StatusSeconds, $"AttachHandOut.HandOut: returns {unfitted}");
                return unfitted;
            }

            foreach (var material in materials)
            {
                // Blank names and non-positive amounts are skipped silently and are neither
                // spawned nor returned.
                if (string.IsNullOrEmpty(material.Prefab) || material.Amount <= 0) continue;

                GameObject prefab;
                // A lookup that throws keeps the whole amount owed, so Give retries it.
                try { prefab = ResolveItemPrefab(material.Prefab); }
                catch (Exception lookupEx)
                {
                    ModLog.Warn("Refunding '" + label + "': looking up '" + material.Prefab + "' failed: " + lookupEx.Message);
                    unfitted.Add(material);
                    continue;
                }
                // A prefab that resolves to nothing is warned about and dropped. It is not added
                // to unfitted, so it is neither retried nor returned.
                if (prefab == null)
                {
                    ModLog.Warn("Refunding '" + label + "': the paid material '" + material.Prefab + "' no longer "
                        + $"exists, {material.Amount}x could not be returned.");
                    continue;
                }

                var handedOut = SpawnDrop(label, player, position, prefab, material.Amount);
                // Only the shortfall stays owed. Example: 120 owed and 100 spawned before a
                // failure leaves (name, 20).
                if (handedOut < material.Amount) unfitted.Add(new PaidMaterial(material.Prefab, material.Amount - handedOut));
            }

            if (RuleLog.IsOn()) ModLog.Every("AttachHandOut.HandOut:303", RuleLog.StatusSeconds, $"AttachHandOut.HandOut: returns {unfitted}");
            return unfitted;
        }

        // An item prefab by name: the object database first, then the catalogue's
        // lookup (AttachCatalog.ResolvePrefab); null for anything without an ItemDrop.
        internal static GameObject ResolveItemPrefab(string name)
        {
            if (RuleLog.IsOn()) ModLog.Every("AttachHandOut.ResolveItemPrefab", RuleLog.StatusSeconds, "AttachHandOut.ResolveItemPrefab(name=" + name + ")");
            // The object database is skipped while ObjectDB.instance is null.
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            if (prefab == null) prefab = AttachCatalog.ResolvePrefab(name);
            // Anything without an ItemDrop component resolves to null, so HandOut treats it as no
            // longer existing. This includes an Item-kind cost whose own prefab is not an item.
            var item = prefab != null && prefab.GetComponent<ItemDrop>() != null ? prefab : null;
            if (RuleLog.IsOn()) ModLog.Every("AttachHandOut.ResolveItemPrefab:312", RuleLog.StatusSeconds, $"AttachHandOut.ResolveItemPrefab: returns {item}");
            return item;
        }

        // The largest stack the item is allowed, so the handed-back materials are spawned
        // as proper stacks rather than one item carrying the whole number. Read from the
        // prefab's own shared data, or 1 when it has none.
        private static int MaxStack(GameObject prefab)
        {
            var itemDrop = prefab.GetComponent<ItemDrop>();
            bool hasData = itemDrop != null && itemDrop.m_itemData != null && itemDrop.m_itemData.m_shared != null;
            // Clamped to at least 1, because a stack size of 0 would never reduce remaining in
            // SpawnDrop's loop.
            int maxStack = hasData ? Mathf.Max(1, itemDrop.m_itemData.m_shared.m_maxStackSize) : 1;
            if (RuleLog.IsOn()) ModLog.Every("AttachHandOut.MaxStack", RuleLog.StatusSeconds, $"AttachHandOut.MaxStack: returns {maxStack} for {prefab.name} (item data {hasData})");
            return maxStack;
        }

        private static Vector3 DropPosition(Player player, Vector3 center)
        {
            // With a player, every stack lands at the same point 0.8 ahead of and 1.2 above them.
            // Without one, each stack gets its own random offset within 0.25 of a point one unit
            // above center.
            Vector3 position = player != null
                ? player.transform.position + player.transform.forward * AttachPayment.DropForward + Vector3.up * AttachPayment.DropHeight
                : center + Vector3.up + UnityEngine.Random.insideUnitSphere * AttachPayment.DropSpread;
            if (RuleLog.IsOn()) ModLog.Every("AttachHandOut.DropPosition", RuleLog.StatusSeconds, $"AttachHandOut.DropPosition: returns {position} (player {player != null})");
            return position;
        }

        // Spawn `amount` of the item as drops no larger than its max stack, returning how
        // many were placed, so a failure partway through leaves only the rest owed.
        internal static int SpawnDrop(string label, Player player, Vector3 center, GameObject prefab, int amount)
        {
            // A null prefab or a non-positive amount spawns nothing and reports 0 handed out.
            if (prefab == null || amount <= 0)
            {
                if (RuleLog.IsOn()) ModLog.Every("AttachHandOut.SpawnDrop:321", RuleLog.StatusSeconds, $"AttachHandOut.SpawnDrop: returns 0 - inputs (label={label}, player={player}, center={center}, prefab={prefab}, amount={amount})");
                return 0; }
            var spawned = 0;
            try
            {
                var maxStack = MaxStack(prefab);
                var remaining = amount;
                while (remaining > 0)
                {
                    // Example: 120 with a max stack of 50 spawns stacks of 50, 50 and 20.
                    var stackSize = Mathf.Min(remaining, maxStack);
                    var instance = UnityEngine.Object.Instantiate(prefab, DropPosition(player, center), Quaternion.identity);
                    // The drop exists once instantiated, so it is counted before its stack
                    // is set.
                    remaining -= stackSize;
                    spawned += stackSize;
                    var drop = instance.GetComponent<ItemDrop>();
                    // SetStack is called only for stacks larger than one; a single item is left as
                    // instantiated.
                    if (drop != null && stackSize > 1)
                    {
                        drop.SetStack(stackSize);
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, and the count so far is returned, so
                // the caller keeps owing amount minus spawned.
                ModLog.Warn($"Refunding '{label}': handing out '{prefab.name}' failed after {spawned} of {amount} "
                    + $"({ex.GetType().FullName}: {ex.Message}) in AttachHandOut.SpawnDrop - the rest stays owed.");
            }
            if (RuleLog.IsOn()) ModLog.Every("AttachHandOut.SpawnDrop:354", RuleLog.StatusSeconds, $"AttachHandOut.SpawnDrop: returns {spawned}");
            return spawned;
        }
    }
}
