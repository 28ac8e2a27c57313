/*
 * Builds and caches the list of objects a player can attach, and decides whether the local player
 * can pay for an attachment. AttachCatalog builds lazily through EnsureBuilt, gathering prices,
 * recipes, pieces, drops, food and produce, turning items, pieces, plants and extra entries into
 * AttachEntry rows, then filtering, sorting, deduplicating and labelling them. The result is tied
 * to the current ObjectDB and ZNetScene instances and is rebuilt when either changes or after
 * Invalidate. AttachCost reads an entry's Cost kind and checks the player's inventory through
 * Player methods found by reflection, counting by hand when they are missing or fail. A rebuild or
 * Invalidate clears the caches of both classes together.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;
using KydlCore.Common;

namespace ChestDecor
{
    /// <summary>
    /// Static catalog state. _entries holds only the rows that survive the final filter, while
    /// _byName keeps every entry created during a build, so Find can return entries whose Listed
    /// flag was cleared.
    /// </summary>
    internal static class AttachCatalog
    {
        /// <summary>
        /// Replaced wholesale on each build and on Invalidate rather than edited, so a list handed
        /// out earlier keeps its old contents.
        /// </summary>
        internal static List<AttachEntry> _entries = new List<AttachEntry>();
        internal static Dictionary<string, AttachEntry> _byName = new Dictionary<string, AttachEntry>(StringComparer.OrdinalIgnoreCase);

        internal static readonly HashSet<string> WeaponTypes = new HashSet<string>
        { "OneHandedWeapon", "TwoHandedWeapon", "TwoHandedWeaponLeft", "Bow", "Shield", "Attach_Atgeir" };

        internal static readonly HashSet<string> ArmorTypes = new HashSet<string>
        { "Helmet", "Chest", "Legs", "Shoulder", "Cape", "Trinket" };

        internal static readonly HashSet<string> ValuableNames = new HashSet<string>
        { "amber", "amberpearl", "ruby", "silvernecklace", "ancientcoin", "grimvarn", "solryth", "veydris", "draumyx" };

        internal static readonly string[] FoodWords = { "meat", "mead", "flour" };
        internal const string NonPhysicalWord = "pocket";

        /// <summary>
        /// Reasons for left-out candidates, one line per prefab. It is cleared at the start of each
        /// build and filled both by ProduceCatalog.Collect and by the final filter.
        /// </summary>
        internal static readonly List<string> Excluded = new List<string>();

        /// <summary>
        /// The ObjectDB and ZNetScene instances the current list was built from, compared by
        /// reference to detect a new database or scene.
        /// </summary>
        internal static ObjectDB _builtFor;
        internal static ZNetScene _builtForScene;

        /// <summary>
        /// Number of kept entries carrying the KyItems category, recounted after every build and
        /// reset to 0 by Invalidate.
        /// </summary>
        internal static int KyListed { get; private set; }
        /// <summary>
        /// Reading this may trigger a full build.
        /// </summary>
        internal static bool HasKyItems { get { EnsureBuilt(); return KyListed > 0; } }

        public static IReadOnlyList<AttachEntry> Entries { get { EnsureBuilt(); return _entries; } }

        /// <summary>
        /// Builds first if needed, and the lookup ignores case. Returns null for an empty name or
        /// an unknown prefab, and also while no ObjectDB items exist, since EnsureBuilt then leaves
        /// the map empty.
        /// </summary>
        public static AttachEntry Find(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            EnsureBuilt();
            AttachEntry e;
            return _byName.TryGetValue(prefab, out e) ? e : null;
        }

        /// <summary>
        /// True only when a list exists for the live ObjectDB and the live ZNetScene. Unlike Find,
        /// this never starts a build, which lets FindIfBuilt look up without building.
        /// </summary>
        public static bool IsBuilt
        {
            get
            {
                var db = ObjectDB.instance;
                return db != null && _builtFor == db && _byName.Count > 0 && SceneReady();
            }
        }

        public static AttachEntry FindIfBuilt(string prefab)
        {
            // Returns null instead of building when the list is missing or stale.
            if (string.IsNullOrEmpty(prefab) || !IsBuilt) return null;
            AttachEntry e;
            return _byName.TryGetValue(prefab, out e) ? e : null;
        }

        /// <summary>
        /// Matches "test" as a case-insensitive substring of either the prefab or the display name.
        /// </summary>
        public static bool IsTestEntry(AttachEntry entry)
        {
            if (entry == null) return false;
            return Contains(entry.Prefab, "test") || Contains(entry.DisplayName, "test");
        }

        /// <summary>
        /// Each token is normalized and then matched as a substring of the normalized prefab and
        /// display names, so it hides every name that contains it. For example, "Cargo" becomes
        /// "cargo" and hides any name containing those letters.
        /// </summary>
        internal static readonly string[] HiddenNames =
        {
            "DeerWhite",
            // crates as world clutter / loot
            "CargoCrate", "Cargo",
            "Skeleton_Bow_Meadows",
            // weapons
            "KnifeVoid", "Draugr_Axe",
            // lightsources
            "piece_groundtorch_mist", "TorchMist", "GoblinTorch", "GoblinTorchDeepNorth",
            "Elaking_AttackLantern", "DvergerStaffFire", "DvergerStaffHeal", "DvergerStaffIce",
            // world features
            "MushroomBlue",
            // build pieces
            "piece_barber"
        };

        /// <summary>
        /// Normalized form of HiddenNames, filled lazily. It stays null until the first
        /// IsHiddenEntry call.
        /// </summary>
        internal static string[] _hiddenTokens;

        public static bool IsHiddenEntry(AttachEntry entry)
        {
            if (entry == null) return false;
            if (_hiddenTokens == null)
            {
                // normalized once, empty entries skipped
                var list = new List<string>(HiddenNames.Length);
                foreach (var h in HiddenNames)
                {
                    string n = Normalize(h);
                    if (n.Length > 0) list.Add(n);
                }
                _hiddenTokens = list.ToArray();
            }
            // both names normalized once, then plain substring checks
            string prefab = Normalize(entry.Prefab), shown = Normalize(entry.DisplayName);
            foreach (var name in _hiddenTokens)
                if (prefab.Contains(name) || shown.Contains(name)) return true;
            return false;
        }

        /// <summary>
        /// False for null or empty text; part is matched ignoring case.
        /// </summary>
        internal static bool Contains(string text, string part)
        {
            return !string.IsNullOrEmpty(text) && text.IndexOf(part,
                StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Drops the remembered instances and empties both the list and the lookup, so the next
        /// EnsureBuilt rebuilds. The prefab and cost caches built on top of the list are cleared
        /// with it.
        /// </summary>
        public static void Invalidate()
        {
            _builtFor = null;
            _builtForScene = null;
            KyListed = 0;
            _entries = new List<AttachEntry>();
            _byName = new Dictionary<string, AttachEntry>(StringComparer.OrdinalIgnoreCase);
            PrefabCache.Clear();
            AttachCost.ClearCache();
        }

        /// <summary>
        /// Name-to-prefab cache for ResolvePrefab, cleared on every rebuild and on Invalidate.
        /// </summary>
        internal static readonly Dictionary<string, GameObject> PrefabCache =
            new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Looks first in the cache, then in the ZNetScene prefab table, then through a
        /// case-insensitive linear scan of ObjectDB items. Only hits are cached, so a name that is
        /// not found is searched again on every call.
        /// </summary>
        public static GameObject ResolvePrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            GameObject cached;
            // The null test uses Unity's equality, so a cached prefab that has been destroyed
            // counts as missing and is resolved afresh.
            if (PrefabCache.TryGetValue(name, out cached) && cached != null) return cached;

            GameObject resolved = null;
            var scene = ZNetScene.instance;
            if (scene != null) resolved = scene.GetPrefab(name);
            if (resolved == null && ObjectDB.instance != null && ObjectDB.instance.m_items != null)
                foreach (var item in ObjectDB.instance.m_items)
                    if (item != null && string.Equals(item.name, name, StringComparison.OrdinalIgnoreCase))
                    { resolved = item; break; }
            if (resolved != null) PrefabCache[name] = resolved;
            return resolved;
        }

        // true when the list was built with the current prefab scene
        internal static bool SceneReady()
        {
            var scene = ZNetScene.instance;
            return scene != null && scene == _builtForScene;
        }

        /// <summary>
        /// Returns without doing anything until ObjectDB has items, so early callers see an empty
        /// list. A built list is reused while the ObjectDB instance is unchanged and the scene is
        /// either absent or the same one. A list built while no scene existed stores a null scene
        /// and is rebuilt once a scene appears.
        /// </summary>
        internal static void EnsureBuilt()
        {
            var db = ObjectDB.instance;
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;
            if (_builtFor == db && _byName.Count > 0
                && (ZNetScene.instance == null || ZNetScene.instance == _builtForScene)) return;
            _builtFor = db;
            _builtForScene = ZNetScene.instance;
            // Caches derived from the old list are cleared before building, so no cached prefab,
            // visual or loose recipe from an earlier build survives.
            PrefabCache.Clear();
            AttachVisuals.ClearCache();
            AttachCost.ClearCache();
            Excluded.Clear();

            var list = new List<AttachEntry>();
            var byName = new Dictionary<string, AttachEntry>(StringComparer.OrdinalIgnoreCase);

            // An exception in any collection pass is logged, and the entries gathered so far are
            // still localized, filtered and stored. A failure therefore yields a partial list
            // rather than none.
            try
            {
                // pass 1: trader prices and sellers per item
                var prices = CatalogSources.CollectTraderPrices(out var sellers);
                // every crafting recipe and build piece
                var recipes = CatalogSources.CollectRecipes(db);
                var pieces = CatalogSources.CollectBuildPieces(db, recipes);
                // item name -> creatures that drop it
                var mobDrops = CatalogSources.CollectMobDrops();
                var rawFood = CatalogSources.CollectRawFood(db, out var castInfo);
                var produce = ProduceCatalog.Collect(db, Excluded);

                var lookups = new CatalogEntries.ItemLookups
                {
                    Prices = prices, Recipes = recipes, MobDrops = mobDrops,
                    Sellers = sellers, Produce = produce, RawFood = rawFood, CastItems = castInfo
                };

                // pass 2: build entries (items, then standalone furniture/lighting)
                foreach (var go in db.m_items)
                {
                    var entry = CatalogEntries.MakeItemEntry(go, lookups);
                    if (entry == null || entry.Categories == 0) continue;
                    // The first entry for a prefab name wins; later items with the same name are
                    // skipped.
                    if (byName.ContainsKey(entry.Prefab)) continue;
                    list.Add(entry);
                    byName[entry.Prefab] = entry;
                }
                foreach (var info in pieces.Values)
                {
                    // Only pieces marked as furniture or light get their own row, and only when no
                    // item already claimed that name.
                    if (!info.Furniture && !info.Light) continue;
                    if (byName.ContainsKey(info.Object.name)) continue;
                    var entry = CatalogEntries.MakePieceEntry(info.Object, info.Listed);
                    if (entry == null) continue;
                    list.Add(entry);
                    byName[entry.Prefab] = entry;
                }
                // pass 2b: the plants themselves (the seed items were already listed)
                foreach (var plant in produce.Plants)
                {
                    if (plant.Object == null || byName.ContainsKey(plant.Object.name)) continue;
                    var entry = CatalogEntries.MakePlantEntry(plant);
                    list.Add(entry);
                    byName[entry.Prefab] = entry;
                }
                // AddExtras and AddKyItems receive the same list and map; they run after the item,
                // piece and plant passes.
                CatalogEntries.AddExtras(list, byName, prices, recipes, pieces);
                CatalogEntries.AddKyItems(list, byName, prices, recipes, pieces);
            }
            catch (Exception ex)
            {
                ModLog.Warn($"Building the attachment list failed: {ex}");
            }

            // Display names are resolved for every collected entry, including those the filter
            // will drop. Plants get a suffix so the plant and its seed item differ in name.
            foreach (var e in list)
            {
                e.DisplayName = Localize(e.SharedName, e.Prefab);
                if (e.IsPlant) e.DisplayName += " (plant)";
            }
            // Sorts by localized name in the current culture and breaks ties by prefab name, so
            // the order is fixed. This order also decides which entry survives the row
            // deduplication below, since the first entry with a given signature is kept.
            list.Sort((a, b) =>
            {
                int c = string.Compare(a.DisplayName, b.DisplayName,
                    StringComparison.CurrentCultureIgnoreCase);
                return c != 0 ? c : string.Compare(a.Prefab, b.Prefab, StringComparison.OrdinalIgnoreCase);
            });

            // Treated as off when the setting has not been bound.
            bool showTest = ModSettings.ShowTestItems != null && ModSettings.ShowTestItems.Value;

            // final filter + dedup: hidden and test items are skipped, items without
            // a physical model are removed, duplicates listed once
            var kept = new List<AttachEntry>();
            var seenRow = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in list)
            {
                // Entries already marked unlisted when they were created are dropped here without
                // an Excluded line.
                if (!e.Listed) continue;
                // KyItems entries are exempt from the hidden-name list but still go through the
                // test and model checks.
                if ((e.Categories & AttachCategory.KyItems) == 0 && IsHiddenEntry(e))
                {
                    e.Listed = false;
                    Excluded.Add(e.Prefab + ": hidden item, never listed");
                    continue;
                }
                if (!showTest && IsTestEntry(e))
                {
                    e.Listed = false;
                    Excluded.Add(e.Prefab + ": test item (listed only when the "
                        + "'Show Test Items' setting is on)");
                    continue;
                }
                if (!AttachVisuals.GetModel(e.Object).Valid)
                {
                    e.Listed = false;
                    Excluded.Add(e.Prefab + ": no physical model to show");
                    continue;
                }
                // Qualified entries are never merged. Any other entry whose signature was already
                // seen is unlisted without an Excluded line.
                if (!e.Qualified && !seenRow.Add(RowSignature(e))) { e.Listed = false; continue; }
                kept.Add(e);
            }
            list = kept;

            // Counts how many kept rows share each display name.
            var nameCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in list)
            {
                e.RowLabel = e.DisplayName;
                nameCount[e.DisplayName] = nameCount.TryGetValue(e.DisplayName, out var c) ? c + 1 : 1;
            }
            // Only qualified entries that share a name get the prefab appended. For example, two
            // qualified "Torch" rows with prefabs A and B become "Torch (A)" and "Torch (B)".
            // Unqualified rows keep the bare name even when it repeats.
            foreach (var e in list)
                if (e.Qualified && nameCount[e.DisplayName] > 1)
                    e.RowLabel = e.DisplayName + " (" + e.Prefab + ")";

            // The lookup keeps every created entry, including those unlisted above; only the list
            // is filtered.
            _entries = list;
            _byName = byName;

            KyListed = 0;
            // Categories is a flag set, so one entry can raise several counters. These totals feed
            // only the log lines.
            int trophies = 0, weapons = 0, armor = 0, traders = 0, decor = 0, drops = 0, lit = 0, burnout = 0;
            int ammo = 0, food = 0, produced = 0, plants = 0;
            foreach (var e in list)
            {
                if ((e.Categories & AttachCategory.Trophy) != 0) trophies++;
                if ((e.Categories & AttachCategory.Weapon) != 0) weapons++;
                if ((e.Categories & AttachCategory.Armor) != 0) armor++;
                if ((e.Categories & AttachCategory.Trader) != 0) traders++;
                if ((e.Categories & AttachCategory.Decor) != 0) decor++;
                if ((e.Categories & AttachCategory.Produce) != 0) produced++;
                if (e.IsPlant) plants++;
                if ((e.Categories & AttachCategory.Ammo) != 0) ammo++;
                if ((e.Categories & AttachCategory.Food) != 0) food++;
                // Counts food whose source text mentions the food preparation table, ignoring
                // case.
                if ((e.Categories & AttachCategory.Food) != 0 && !string.IsNullOrEmpty(e.Sources)
                    && e.Sources.IndexOf("food preparation table",
                        StringComparison.OrdinalIgnoreCase) >= 0) burnout++;
                if ((e.Categories & AttachCategory.Drop) != 0) drops++;
                if ((e.Categories & AttachCategory.KyItems) != 0) KyListed++;
            }

            if (KyListed > 0)
                ModLog.Info($"Attachment list: {KyListed} KY-Items from the user's other mods are listed "
                    + "(filter button shown)");
            else
                ModLog.Verbose("Attachment list: no KY-Items listed (no other com.velvemex.* mod with items is loaded) "
                    + "- filter button hidden");
            ModLog.Info($"Attachment list: {list.Count} entries ({trophies} trophies, {traders} trader items / valuables, "
                + $"{produced} produce incl. {plants} plants, "
                + $"{ammo} arrows / bolts, {food} food ({burnout} from the food preparation table), "
                + $"{drops} mob drops, {weapons} weapons, {armor} armor, {decor} decorative); "
                + $"{Excluded.Count} candidates left out");
            // Receives only the kept, sorted entries.
            CatalogDump.WriteDump(list);
        }

        /// <summary>
        /// Returns the fallback when the key is empty, when localization throws, or when the result
        /// is empty.
        /// </summary>
        internal static string Localize(string key, string fallback)
        {
            if (string.IsNullOrEmpty(key)) return fallback;
            try
            {
                string t = Localization.instance.Localize(key);
                return string.IsNullOrEmpty(t) ? fallback : t;
            }
            catch { return fallback; }
        }

        // the display name, the shared icon and the ingredients: same-looking items
        // collapse to one row
        internal static string RowSignature(AttachEntry entry)
        {
            // For example, an entry named X with icon id 42 and requirements A×2 and B×1 gives
            // "X|42|Ax2,Bx1,". Entries without an icon use their prefab name instead, so they
            // merge only with entries of that same prefab name.
            var sb = new StringBuilder();
            sb.Append(entry.DisplayName).Append('|');
            sb.Append(entry.Icon != null ? entry.Icon.GetInstanceID().ToString() : entry.Prefab)
                .Append('|');
            var reqs = entry.Requirements;
            if (reqs != null)
                foreach (var r in reqs)
                {
                    // Requirements with no item, a non-positive amount or an ignored ingredient
                    // leave no trace in the signature.
                    if (r == null || r.m_resItem == null || r.m_amount <= 0
                        || IgnoredIngredients.IsIgnored(r)) continue;
                    sb.Append(r.m_resItem.gameObject.name).Append('x').Append(r.m_amount).Append(',');
                }
            return sb.ToString();
        }

        /// <summary>
        /// Keeps only letters and digits, lower-cased invariantly, so "piece_groundtorch_mist"
        /// becomes "piecegroundtorchmist". Null or empty input gives "".
        /// </summary>
        internal static string Normalize(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var sb = new StringBuilder(text.Length);
            foreach (var c in text) if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            return sb.ToString();
        }

        /// <summary>
        /// Joins at most max names, so five names with max 3 give "a, b, c +2 more". names must not
        /// be null, and max must not be negative when the list is longer than it, or GetRange
        /// throws.
        /// </summary>
        internal static string Shorten(List<string> names, int max)
        {
            if (names.Count <= max) return string.Join(", ", names);
            return string.Join(", ", names.GetRange(0, max)) + $" +{names.Count - max} more";
        }
    }

    /// <summary>
    /// Decides whether the player can pay for an attachment and describes its price.
    /// </summary>
    internal static class AttachCost
    {
        internal const string CoinsName = "$item_coins";

        /// <summary>
        /// Loose recipes are created with HideAndDontSave, so they are destroyed explicitly here
        /// before the map is emptied.
        /// </summary>
        public static void ClearCache()
        {
            foreach (var recipe in Loose.Values)
                if (recipe != null) UnityEngine.Object.Destroy(recipe);
            Loose.Clear();
        }

        /// <summary>
        /// Each lookup runs once, when the class initializes. Null means no Player method with that
        /// name and first parameter type exists, and every caller has a fallback for that case.
        /// </summary>
        internal static readonly MethodInfo HaveRecipeItemsMethod = Find(typeof(Player), "HaveRequirementItems", typeof(Recipe));
        internal static readonly MethodInfo HavePieceMethod = Find(typeof(Player), "HaveRequirements", typeof(Piece));
        internal static readonly MethodInfo ConsumeMethod = Find(typeof(Player), "ConsumeResources", typeof(Piece.Requirement[]));
        internal static readonly MethodInfo NoCostMethod = Find(typeof(Player), "NoCostCheat", null);
        internal static readonly MethodInfo RecipeKnownMethod = Find(typeof(Player), "IsRecipeKnown", typeof(string));

        /// <summary>
        /// A null player or entry fails with a reason, while free mode succeeds with the reason
        /// left null. Piece and Recipe costs go to the game's checks, and every other kind is
        /// handled as a loose item count.
        /// </summary>
        public static bool Evaluate(Player player, AttachEntry entry, out string reason)
        {
            reason = null;
            if (player == null || entry == null) { reason = "Not available"; return false; }
            if (IsFree(player)) return true;

            switch (entry.Cost)
            {
                case CostKind.Piece: return CheckPiece(player, entry, out reason);
                case CostKind.Recipe: return CheckRecipe(player, entry, out reason);
                default: return CheckLoose(player, entry, out reason);
            }
        }

        /// <summary>
        /// Prefers a one-requirement recipe so the game's own check applies. skipIgnored is false,
        /// so the cost item is counted even when it is on the ignore list. When no recipe can be
        /// made, it compares an inventory count by shared name. For example, a coin price of 0
        /// gives no recipe and a required count of 0, so the check passes.
        /// </summary>
        internal static bool CheckLoose(Player player, AttachEntry entry, out string reason)
        {
            reason = null;
            bool coins = entry.Cost == CostKind.Coins, material = entry.Cost == CostKind.Material;
            var recipe = LooseRecipe(entry);
            if (recipe != null)
            {
                if (HaveRecipeItems(player, recipe, false)) return true;
            }
            else if (Count(player, LooseName(entry)) >= LooseAmount(entry))
            {
                return true;
            }
            reason = coins ? "Not enough coins" :
                material ? "Missing materials" : "You need this item";
            return false;
        }

        /// <summary>
        /// Gives the shared-name key counted for a loose cost: the coin key, the material's item
        /// name (null when the material prefab has no usable ItemDrop), or the entry's own shared
        /// name.
        /// </summary>
        internal static string LooseName(AttachEntry entry)
        {
            switch (entry.Cost)
            {
                case CostKind.Coins: return CoinsName;
                case CostKind.Material:
                    var drop = entry.CostItem != null ? entry.CostItem.GetComponent<ItemDrop>() : null;
                    return drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
                        ? drop.m_itemData.m_shared.m_name : null;
                default: return entry.SharedName;
            }
        }

        /// <summary>
        /// Item costs, and any other kind, need one piece.
        /// </summary>
        internal static int LooseAmount(AttachEntry entry)
        {
            switch (entry.Cost)
            {
                case CostKind.Coins: return entry.CoinPrice;
                case CostKind.Material: return entry.CostAmount;
                default: return 1;
            }
        }

        /// <summary>
        /// Created recipes per prefab, kept until ClearCache.
        /// </summary>
        internal static readonly Dictionary<string, Recipe> Loose =
            new Dictionary<string, Recipe>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Mirrors LooseName and LooseAmount: coins use the "Coins" item prefab, materials use the
        /// cost item, and everything else uses the entry's own object with amount 1. Returns null
        /// without caching when the prefab has no ItemDrop or the amount is not positive, so such
        /// entries are retried on each call.
        /// </summary>
        internal static Recipe LooseRecipe(AttachEntry entry)
        {
            Recipe r;
            if (Loose.TryGetValue(entry.Prefab, out r) && r != null) return r;
            GameObject itemPrefab;
            int amount;
            if (entry.Cost == CostKind.Coins)
            {
                itemPrefab = ObjectDB.instance != null
                    ? ObjectDB.instance.GetItemPrefab("Coins") : null;
                amount = entry.CoinPrice;
            }
            else if (entry.Cost == CostKind.Material)
            {
                itemPrefab = entry.CostItem;
                amount = entry.CostAmount;
            }
            else
            {
                itemPrefab = entry.Object;
                amount = 1;
            }
            var drop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
            if (drop == null || amount <= 0) return null;
            var rec = ScriptableObject.CreateInstance<Recipe>();
            rec.name = "ChestDecor_" + entry.Prefab;
            rec.hideFlags = HideFlags.HideAndDontSave;
            rec.m_item = drop;
            rec.m_enabled = true;
            rec.m_resources = new[]
            {
                new Piece.Requirement { m_resItem = drop, m_amount = amount }
            };
            Loose[entry.Prefab] = rec;
            return rec;
        }

        /// <summary>
        /// RequireKnown is checked first, so an undiscovered piece reports "Not discovered yet"
        /// even when materials are also missing.
        /// </summary>
        internal static bool CheckPiece(Player player, AttachEntry entry, out string reason)
        {
            reason = null;
            var piece = entry.Piece;
            if (piece == null) { reason = "Not available"; return false; }
            if (ModSettings.RequireKnown.Value && !HavePiece(player, piece, "IsKnown"))
            { reason = "Not discovered yet"; return false; }
            if (!HavePiece(player, piece, "CanBuild")) { reason = "Missing materials"; return false; }
            return true;
        }

        /// <summary>
        /// Same order as CheckPiece, with the known check done through the entry's shared name.
        /// </summary>
        internal static bool CheckRecipe(Player player, AttachEntry entry, out string reason)
        {
            reason = null;
            var recipe = entry.Recipe;
            if (recipe == null) { reason = "Not available"; return false; }
            if (ModSettings.RequireKnown.Value && !IsRecipeKnown(player, entry.SharedName))
            { reason = "Recipe not known yet"; return false; }
            if (!HaveRecipeItems(player, recipe)) { reason = "Missing materials"; return false; }
            return true;
        }

        // the game's own known-recipe check
        internal static bool IsRecipeKnown(Player player, string sharedName)
        {
            // If the method is missing or throws, every recipe counts as unknown. This blocks
            // recipe costs only while RequireKnown is on.
            if (RecipeKnownMethod == null)
            {
                WarnOnce("Player.IsRecipeKnown was not found, so 'Require Known Recipe' "
                    + "treats every recipe as unknown.");
                return false;
            }
            try { return (bool)RecipeKnownMethod.Invoke(player, new object[] { sharedName }); }
            catch (Exception ex)
            {
                WarnOnce("Recipe known check failed, treating the recipe as unknown: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Messages already logged, keyed by exact text. A failure message that embeds a different
        /// exception message is therefore logged again.
        /// </summary>
        internal static readonly HashSet<string> Warned = new HashSet<string>();
        internal static void WarnOnce(string message)
        {
            if (Warned.Add(message)) ModLog.Warn(message);
        }

        // recipe ingredient check that honours the 'Ignore Ingredients' list when skipIgnored is set
        internal static bool HaveRecipeItems(Player player, Recipe recipe, bool skipIgnored = true)
        {
            // The recipe's resource array is swapped for the filtered one only for the duration of
            // the call and restored in finally. If the method is missing or throws, including when
            // BuildArgs fails, control falls through to a hand count over the restored array with
            // the same skipIgnored choice.
            if (HaveRecipeItemsMethod != null)
            {
                var orig = recipe.m_resources;
                if (skipIgnored) recipe.m_resources = IgnoredIngredients.Filter(orig);
                try { return (bool)HaveRecipeItemsMethod.Invoke(player, BuildArgs(HaveRecipeItemsMethod, recipe)); }
                catch (Exception ex)
                {
                    ModLog.Verbose($"HaveRequirementItems failed, counting by hand: {ex.Message}");
                }
                finally { recipe.m_resources = orig; }
            }
            return HaveByHand(player, recipe.m_resources, skipIgnored);
        }

        /// <summary>
        /// mode is both the branch switch and the enum member name that BuildArgs parses, such as
        /// "IsKnown" or "CanBuild". Without the game method, a known check always fails and a build
        /// check counts by hand.
        /// </summary>
        internal static bool HavePiece(Player player, Piece piece, string mode)
        {
            bool build = mode == "CanBuild";
            if (HavePieceMethod == null)
            {
                if (!build) WarnOnce("Player.HaveRequirements was not found, so 'Require Known "
                    + "Recipe' treats every piece as unknown.");
                return build && HaveByHand(player, piece.m_resources);
            }
            var station = piece.m_craftingStation;
            var orig = piece.m_resources;
            // The shared piece is changed in place: its resources are filtered and, for a build
            // check, its station is cleared. The finally block restores both.
            piece.m_resources = IgnoredIngredients.Filter(orig);
            if (build) piece.m_craftingStation = null; // no station needed nearby
            try { return (bool)HavePieceMethod.Invoke(player, BuildArgs(HavePieceMethod, piece, mode)); }
            catch (Exception ex)
            {
                ModLog.Verbose($"HaveRequirements failed: {ex.Message}");
                if (!build) WarnOnce("Known-piece check failed, treating the piece as unknown: " + ex.Message);
                // This runs before finally, so the hand count sees the filtered resource array.
                return build && HaveByHand(player, piece.m_resources);
            }
            finally { if (build) piece.m_craftingStation = station; piece.m_resources = orig; }
        }

        // inventory counted by hand when the API calls are unavailable
        internal static bool HaveByHand(Player player, Piece.Requirement[] requirements,
            bool skipIgnored = true)
        {
            // Null requirements count as met. Entries with no item or a non-positive amount are
            // skipped, and one short item fails the whole check.
            if (requirements == null) return true;
            foreach (var req in requirements)
            {
                if (req == null || req.m_resItem == null || req.m_amount <= 0) continue;
                if (skipIgnored && IgnoredIngredients.IsIgnored(req)) continue;
                if (Count(player, req.m_resItem.m_itemData.m_shared.m_name) < req.m_amount)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Free mode short-circuits every kind, and Coins, Item and Material have fixed phrasings.
        /// Piece and Recipe list their filtered requirements, so amounts 3 and 2 of items A and B
        /// give "3x A, 2x B", and an empty list reads "Free".
        /// </summary>
        public static string Describe(AttachEntry entry)
        {
            if (entry == null) return "";
            if (IsFree(Player.m_localPlayer)) return "Free";
            switch (entry.Cost)
            {
                case CostKind.Coins:
                    return entry.CoinPrice + " " + Loc(CoinsName);
                case CostKind.Item:
                    return "1x " + entry.DisplayName;
                case CostKind.Material:
                    string mat = LooseName(entry);
                    return entry.CostAmount + "x " + (string.IsNullOrEmpty(mat) ? "?" : Loc(mat));
            }
            var reqs = entry.Requirements;
            if (reqs == null || reqs.Length == 0) return "Free";
            var sb = new StringBuilder();
            foreach (var r in reqs)
            {
                if (r == null || r.m_resItem == null || r.m_amount <= 0) continue;
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(r.m_amount).Append("x ")
                  .Append(Loc(r.m_resItem.m_itemData.m_shared.m_name));
            }
            return sb.Length > 0 ? sb.ToString() : "Free";
        }

        /// <summary>
        /// Falls back to the raw key if localization throws.
        /// </summary>
        internal static string Loc(string key)
        {
            try { return Localization.instance.Localize(key); }
            catch { return key; }
        }

        /// <summary>
        /// The FreeAttachments setting wins. Otherwise the player's no-cost cheat state is read by
        /// reflection, and any failure, including a null player, counts as not free.
        /// </summary>
        public static bool IsFree(Player player)
        {
            if (ModSettings.FreeAttachments.Value) return true;
            if (NoCostMethod == null) return false;
            try { return (bool)NoCostMethod.Invoke(player, null); }
            catch { return false; }
        }

        /// <summary>
        /// An empty name counts 0; the player must not be null.
        /// </summary>
        internal static int Count(Player player, string sharedName)
        {
            if (string.IsNullOrEmpty(sharedName)) return 0;
            var inv = player.GetInventory();
            if (inv == null) return 0;
            return inv.CountItems(sharedName, -1, true);
        }

        /// <summary>
        /// Scans public and non-public instance methods for the first one with this name whose
        /// first parameter has exactly this type. A null firstParam instead demands a method with
        /// no parameters.
        /// </summary>
        internal static MethodInfo Find(Type type, string name, Type firstParam)
        {
            foreach (var m in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (m.Name != name) continue;
                var ps = m.GetParameters();
                if (firstParam == null) { if (ps.Length == 0) return m; }
                else if (ps.Length > 0 && ps[0].ParameterType == firstParam) return m;
            }
            return null;
        }

        // fills every further parameter with a neutral default and every enum with
        // the given enum name
        internal static object[] BuildArgs(MethodInfo method, object first, string enumMode = "CanBuild")
        {
            // The method must take at least one parameter. Ints whose name contains itemQuality
            // get their default or -1, and all other ints get 1. For example, parameters (Recipe,
            // bool, int itemQuality) without defaults give [recipe, false, -1]. Enum.Parse throws
            // when the enum has no member named enumMode.
            var ps = method.GetParameters();
            var args = new object[ps.Length];
            args[0] = first;
            for (int i = 1; i < ps.Length; i++)
            {
                var p = ps[i];
                var t = p.ParameterType;
                if (t.IsEnum)
                {
                    args[i] = Enum.Parse(t, enumMode);
                }
                else if (t == typeof(bool)) args[i] = false;
                else if (t == typeof(int))
                {
                    var n = p.Name ?? "";
                    // quality argument: its default, else -1 (any)
                    args[i] = n.IndexOf("itemQuality", StringComparison.OrdinalIgnoreCase) >= 0
                        ? (p.HasDefaultValue ? p.DefaultValue : (object)(-1)) : (object)1;
                }
                else if (p.HasDefaultValue) args[i] = p.DefaultValue;
                else args[i] = t.IsValueType ? Activator.CreateInstance(t) : null;
            }
            return args;
        }
    }

    /// <summary>
    /// One catalog row: what the object is, where it comes from, how it is paid for and whether it
    /// is listed.
    /// </summary>
    public sealed class AttachEntry
    {
        public string Prefab;
        public GameObject Object;
        public AttachCategory Categories;
        public string SharedName;
        public string DisplayName;
        public string RowLabel;           // DisplayName, plus the prefab name when two rows share it
        public string Sources;            // where the item comes from
        public Sprite Icon;
        public bool IsPiece;
        public Piece Piece;
        public Recipe Recipe;
        /// <summary>
        /// Computed on each read from the piece or the recipe, chosen by IsPiece, after removing
        /// ignored ingredients.
        /// </summary>
        public Piece.Requirement[] Requirements
        {
            get
            {
                return IsPiece
                    ? IgnoredIngredients.Filter(Piece != null ? Piece.m_resources : null)
                    : IgnoredIngredients.Filter(Recipe != null ? Recipe.m_resources : null);
            }
        }
        public int CoinPrice;             // price in coins
        public CostKind Cost;
        public GameObject CostItem;       // material item prefab (CostKind.Material)
        public int CostAmount;            // material pieces (CostKind.Material)
        public bool IsPlant;              // the placeable cultivated form of an item
        public bool Listed;               // pre-filter decision: name/categories fine (container independent)
        public bool Qualified;            // row dedup skipped
    }
}
