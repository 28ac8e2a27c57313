using System;
using System.Collections.Generic;
using KydlCore.Common;
using KydlCore.Features.Items.Contracts;
using UnityEngine;

namespace ChestDecor
{
    /// <summary>
    /// The prefabs that other installed mods added, read from the FensaroCore item registry;
    /// this mod's own entries are left out.
    /// </summary>
    internal static class ModItems
    {
        /// <summary>
        /// The entries the user's other mods added, by prefab name, with the name of the
        /// mod each one came from.
        /// </summary>
        internal static Dictionary<string, Found> Collect()
        {
            // Keys ignore case, so two entries whose prefab names differ only in case count as
            // one; the first one seen is kept.
            Dictionary<string, Found> found = new Dictionary<string, Found>(StringComparer.OrdinalIgnoreCase);
            int own = 0;
            int withoutPrefab = 0;

            try
            {
                // Any exception while walking the registry ends the walk, but the entries gathered
                // so far are still returned.
                foreach (KyEntry entry in KyItems.All)
                {
                    if (entry == null)
                        continue;
                    if (entry.PrefabObject == null)
                    {
                        withoutPrefab++;
                        continue;
                    }
                    if (IsOwnGuid(entry.ModGuid))
                    {
                        own++;
                        continue;
                    }

                    string key = entry.PrefabObject.name;
                    if (found.ContainsKey(key))
                        continue;
                    found[key] = new Found
                    {
                        Prefab = entry.PrefabObject,
                        Mod = string.IsNullOrEmpty(entry.ModName) ? entry.Source : entry.ModName,
                        IsPiece = entry.Kind == KyKind.Piece
                    };
                    ModLog.Verbose("ModItems: '" + entry.PrefabObject.name + "' (" + entry.Kind + ") from " + (entry.ModName ?? entry.Source));
                }
            }
            catch (Exception e)
            {
                ModLog.Warn("ModItems: reading the KY-Items registry of FensaroCore failed: " + e.Message);
            }

            ModLog.Verbose("ModItems: " + found.Count + " prefab(s) of the user's other mods (Core registry ready " + KyItems.Ready + ", " + own + " of ChestDecor itself left out, " + withoutPrefab + " without a prefab)");
            return found;
        }

        internal static bool IsOwnGuid(string guid)
        {
            // The guid is compared case-insensitively, so any casing of this mod's guid is treated
            // as its own.
            return !string.IsNullOrEmpty(guid)
                && string.Equals(guid, "com.kydldev.chestdecor", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when the guid is not this mod's own and the registry counts it as a
        /// user mod.
        /// </summary>
        internal static bool IsUserGuid(string guid)
        {
            // This mod's guid is refused here even if the registry would count it as a user mod.
            return !IsOwnGuid(guid) && KyItems.IsUserGuid(guid);
        }

        internal sealed class Found
        {
            internal GameObject Prefab;
            internal string Mod;
            internal bool IsPiece;
        }
    }
}
