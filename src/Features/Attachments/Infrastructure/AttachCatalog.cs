/*
 * Keeps a name-indexed catalog of attachable prefabs tied to the live ObjectDB and ZNetScene
 * instances. EnsureBuilt is the gate: Entries, HasKyItems and Find call it, and it rebuilds
 * through CatalogBuilder when either instance has changed, clearing the prefab, visual and cost
 * caches together, while FindIfBuilt and IsBuilt only read. Invalidate forgets the build so the
 * next EnsureBuilt starts over. ResolvePrefab separately looks GameObjects up by name in the scene
 * and then the item list, remembering hits in PrefabCache. The name sets and word lists at the end
 * are not read in this class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ChestDecor.Core;
using KydlCore.Common;
using UnityEngine;

namespace ChestDecor.Features.Attachments.Infrastructure
{
    /// <summary>
    /// The catalog of prefabs that can be attached to a chest, built from the game's ObjectDB
    /// and rebuilt when the ObjectDB or ZNetScene instance changes.
    /// </summary>
    internal static class AttachCatalog
    {
        internal const string NonPhysicalWord = "pocket";
        /// <summary>
        /// The instances the current build came from; comparing them with the live instances is how
        /// a changed ObjectDB or scene is detected.
        /// </summary>
        static ObjectDB _builtFor;
        static ZNetScene _builtForScene;
        internal static string[] HiddenTokenCache { get; set; }
        /// <summary>
        /// The count CatalogBuilder.LogSummary returned for the last build; Invalidate resets it to
        /// 0.
        /// </summary>
        internal static int KyListed { get; private set; }
        /// <summary>
        /// Reading HasKyItems or Entries can trigger a full rebuild.
        /// </summary>
        internal static bool HasKyItems { get { EnsureBuilt(); return KyListed > 0; } }
        internal static IReadOnlyList<AttachEntry> Entries { get { EnsureBuilt(); return _entries; } }
        /// <summary>
        /// Stricter than EnsureBuilt's skip test: it needs a live ZNetScene matching the build,
        /// whereas EnsureBuilt counts a missing scene as unchanged.
        /// </summary>
        internal static bool IsBuilt => ObjectDB.instance != null && ReferenceEquals(_builtFor, ObjectDB.instance) && _byName.Count > 0 && SceneReady();

        /// <summary>The catalog entry for a prefab name, building the catalog first if needed.</summary>
        internal static AttachEntry Find(string prefab)
        {
            if (RuleLog.IsOn()) ModLog.Every("AttachCatalog.Find", RuleLog.StatusSeconds, $"AttachCatalog.Find(prefab={prefab})");
            // A null or empty name returns null without building.
            if (string.IsNullOrEmpty(prefab)) { if (RuleLog.IsOn()) ModLog.Every("AttachCatalog.Find:94", RuleLog.StatusSeconds, $"AttachCatalog.Find: returns null - inputs (prefab={prefab})"); return null; }
            EnsureBuilt();
            // The dictionary ignores case, so "Amber" and "amber" give the same entry.
            var found = _byName.TryGetValue(prefab, out var entry) ? entry : null;
            if (RuleLog.IsOn()) ModLog.Every("AttachCatalog.Find:96", RuleLog.StatusSeconds, $"AttachCatalog.Find: returns {found}");
            return found;
        }

        /// <summary>
        /// The catalog entry if the catalog has already been built for the live ObjectDB; null
        /// otherwise — never builds.
        /// </summary>
        internal static AttachEntry FindIfBuilt(string prefab)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"AttachCatalog.FindIfBuilt(prefab={prefab})");
            // Never rebuilds, so this returns null until a build has run with the current scene,
            // even when the ObjectDB is ready.
            if (string.IsNullOrEmpty(prefab) || !IsBuilt) { if (RuleLog.IsOn()) ModLog.Verbose($"AttachCatalog.FindIfBuilt: returns null - inputs (prefab={prefab})"); return null; }
            var found = _byName.TryGetValue(prefab, out var entry) ? entry : null;
            if (RuleLog.IsOn()) ModLog.Verbose($"AttachCatalog.FindIfBuilt: returns {found}");
            return found;
        }

        // Case-insensitive substring test.
        internal static bool Contains(string text, string part)
        {
            if (RuleLog.IsOn()) ModLog.Every("AttachCatalog.Contains", RuleLog.StatusSeconds, $"AttachCatalog.Contains(text={text}, part={part})");
            // Null or empty text gives false; an empty part matches any non-empty text, since
            // IndexOf of an empty string returns 0.
            var contains = !string.IsNullOrEmpty(text) && text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
            if (RuleLog.IsOn()) ModLog.Every("AttachCatalog.Contains:176", RuleLog.StatusSeconds, $"AttachCatalog.Contains: returns {contains}");
            return contains;
        }

        internal static void Invalidate()
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"AttachCatalog.Invalidate: forgetting {_byName.Count} entries, built for a "
                                               + $"database={_builtFor != null}");
            // Clearing the recorded instances forces the next EnsureBuilt to rebuild even for the
            // same ObjectDB.
            _builtFor = null;
            _builtForScene = null;
            KyListed = 0;
            // The collections are replaced rather than cleared, so a list already handed out by
            // Entries keeps its old contents.
            _entries = new List<AttachEntry>();
            _byName = new Dictionary<string, AttachEntry>(StringComparer.OrdinalIgnoreCase);
            PrefabCache.Clear();
            AttachCost.ClearCache();
        }

        /// <summary>The prefab with this name from the scene or the item list, or null.</summary>
        internal static GameObject ResolvePrefab(string name)
        {
            var prefab = string.IsNullOrEmpty(name) ? null : CachedOrFound(name);
            if (RuleLog.IsOn()) ModLog.Every("AttachCatalog.ResolvePrefab", RuleLog.StatusSeconds, $"AttachCatalog.ResolvePrefab: returns {prefab} for '{name}'");
            return prefab;
        }

        static GameObject CachedOrFound(string name)
        {
            // A cached object that Unity reports as null, as a destroyed one is, is skipped and
            // looked up again.
            if (PrefabCache.TryGetValue(name, out var cached) && cached != null)
            {
                if (RuleLog.IsOn()) ModLog.Every("AttachCatalog.CachedOrFound:cached", RuleLog.StatusSeconds, $"AttachCatalog.CachedOrFound: returns cached {cached} for '{name}'");
                return cached;
            }
            var scene = ZNetScene.instance;
            var found = scene != null ? scene.GetPrefab(name) : null;
            // Scene prefabs win; the item list is a linear case-insensitive scan, which is why
            // hits are cached.
            if (found == null) found = ItemPrefabNamed(name);
            // Misses are not cached, so a name that is not found is searched again on every call.
            if (found != null) PrefabCache[name] = found;
            if (RuleLog.IsOn()) ModLog.Every("AttachCatalog.CachedOrFound:found", RuleLog.StatusSeconds, $"AttachCatalog.CachedOrFound: returns {found} for '{name}', scene ready {scene != null}");
            return found;
        }

        static GameObject ItemPrefabNamed(string name)
        {
            var items = ObjectDB.instance != null ? ObjectDB.instance.m_items : null;
            var found = items != null
                ? items.FirstOrDefault(go => go != null && string.Equals(go.name, name, StringComparison.OrdinalIgnoreCase))
                : null;
            if (RuleLog.IsOn()) ModLog.Every("AttachCatalog.ItemPrefabNamed", RuleLog.StatusSeconds, $"AttachCatalog.ItemPrefabNamed: returns {found} for '{name}' ({items?.Count ?? 0} items)");
            return found;
        }

        internal static bool SceneReady()
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"AttachCatalog.SceneReady: scene={ZNetScene.instance != null}, built for a "
                                               + $"scene={_builtForScene != null}");
            var scene = ZNetScene.instance;
            // Before any build the stored scene is null, so this is false until EnsureBuilt has
            // run with a live scene.
            bool ready = scene != null && scene == _builtForScene;
            if (RuleLog.IsOn()) ModLog.Verbose($"AttachCatalog.SceneReady: returns {ready}");
            return ready;
        }

        /// <summary>Builds the catalog once the ObjectDB has items; rebuilds when the ObjectDB or the scene changed.</summary>
        internal static void EnsureBuilt()
        {
            var db = ObjectDB.instance;
            // With no items there is nothing to list, and any earlier catalog is kept as it is.
            if (db == null || db.m_items == null || db.m_items.Count == 0)
            {
                if (RuleLog.IsOn()) ModLog.Every("AttachCatalog.EnsureBuilt:235", RuleLog.StatusSeconds, "AttachCatalog.EnsureBuilt: returns - when db == null || db.m_items == null || "
                                                                                      + $"db.m_items.Count == 0: db={db}");
                return;
            }
            // A missing scene counts as unchanged, so a catalog survives while the scene is
            // absent; a catalog built without a scene is rebuilt once one appears, because the new
            // instance differs from the stored null.
            bool sceneUnchanged = ZNetScene.instance == null || ZNetScene.instance == _builtForScene;
            if (_builtFor == db && _byName.Count > 0 && sceneUnchanged)
            {
                if (RuleLog.IsOn()) ModLog.Every("AttachCatalog.EnsureBuilt:240", RuleLog.StatusSeconds, $"AttachCatalog.EnsureBuilt: returns - already built, {_byName.Count} entries");
                return;
            }
            _builtFor = db;
            _builtForScene = ZNetScene.instance;
            PrefabCache.Clear();
            AttachVisuals.ClearCache();
            AttachCost.ClearCache();
            Excluded.Clear();
            // The new dictionary and list are filled first and swapped in afterwards, so the
            // fields never hold a partly built catalog.
            var byName = new Dictionary<string, AttachEntry>(StringComparer.OrdinalIgnoreCase);
            var entries = CatalogBuilder.Listed(CatalogBuilder.Collect(db, byName));
            _entries = entries;
            _byName = byName;
            KyListed = CatalogBuilder.LogSummary(entries);
            // A dump of the entries is written on every rebuild.
            CatalogDump.WriteDump(entries);
        }

        /// <summary>
        /// These sets use the default, case-sensitive comparer, unlike the catalog dictionary and
        /// PrefabCache.
        /// </summary>
        internal static readonly HashSet<string> WeaponTypes = new HashSet<string>
        {
            "OneHandedWeapon", "TwoHandedWeapon", "TwoHandedWeaponLeft", "Bow", "Shield", "Attach_Atgeir"
        };

        internal static readonly HashSet<string> ArmorTypes = new HashSet<string>
        {
            "Helmet", "Chest", "Legs", "Shoulder", "Cape", "Trinket"
        };

        internal static readonly HashSet<string> ValuableNames = new HashSet<string>
        {
            "amber", "amberpearl", "ruby", "silvernecklace", "ancientcoin",
            "grimvarn", "solryth", "veydris", "draumyx"
        };

        internal static readonly string[] FoodWords = { "meat", "mead", "flour" };

        /// <summary>
        /// Cleared at the start of each rebuild, but not by Invalidate.
        /// </summary>
        internal static readonly List<string> Excluded = new List<string>();

        static List<AttachEntry> _entries = new List<AttachEntry>();
        /// <summary>
        /// Its Count &gt; 0 is part of the built test, so a build that lists nothing is attempted
        /// again on each EnsureBuilt.
        /// </summary>
        static Dictionary<string, AttachEntry> _byName = new Dictionary<string, AttachEntry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Cleared by both Invalidate and each rebuild, so objects found under an earlier ObjectDB
        /// or scene are not returned afterwards.
        /// </summary>
        internal static readonly Dictionary<string, GameObject> PrefabCache =
            new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);

        internal static readonly string[] HiddenNames = new[]
        {
            "DeerWhite", "CargoCrate", "Cargo", "Skeleton_Bow_Meadows", "KnifeVoid",
            "Draugr_Axe", "piece_groundtorch_mist", "TorchMist", "GoblinTorch",
            "GoblinTorchDeepNorth", "Elaking_AttackLantern", "DvergerStaffFire",
            "DvergerStaffHeal", "DvergerStaffIce", "MushroomBlue", "piece_barber"
        };
    }
}
