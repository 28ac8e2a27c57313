/*
 * Reads every entry in KydlCore's KyItems registry and keys the usable prefabs by name for the
 * attachment code. Collect skips null entries, entries whose prefab is not a GameObject, and
 * entries whose mod GUID IsOwnGuid recognizes. For each name it keeps only the first entry.
 * IsUserGuid applies the same own-GUID test before the registry's own check.
 */
using System;
using System.Collections.Generic;
using ChestDecor.Core;
using KydlCore.Common;
using UnityEngine;

namespace ChestDecor.Features.Attachments.Infrastructure
{
    /// <summary>
    /// The items and pieces of the user's other mods, read from the KyItems registry of
    /// KydlCore, shared by every KydlCore-based mod. Pieces can stand as attachments; other
    /// items are BecomesControl only. ChestDecor's own registry entries are left out.
    /// </summary>
    internal static class ModItems
    {
        /// <summary>One registry entry, reduced to what this mod needs.</summary>
        internal sealed class Found
        {
            /// <summary>
            /// The registry's prefab; Collect only creates a Found when it is non-null.
            /// </summary>
            internal GameObject Prefab;
            internal string Mod;    // who added it, for the attribution tag and log lines
            internal bool IsPiece;  // standing attachment; otherwise BecomesControl only
        }

        internal static Dictionary<string, Found> Collect()
        {
            // Names compare ignoring case, so 'Torch' and 'torch' from two mods share one key and
            // the first entry seen wins.
            var mods = new Dictionary<string, Found>(StringComparer.OrdinalIgnoreCase);
            var own = 0;
            var empty = 0;
            // If reading fails, whatever was collected before the exception is still returned,
            // after a warning, and nothing is thrown.
            try
            {
                foreach (var entry in KydlCore.Features.Items.Contracts.KyItems.All)
                {
                    if (entry == null)
                        continue;
                    // The cast uses 'as', so a prefab that is not a GameObject is counted as
                    // empty, the same as a null one.
                    var obj = entry.PrefabObject as GameObject;
                    if (obj == null)
                        empty++;
                    else if (IsOwnGuid(entry.ModGuid))
                        own++;
                    else if (!mods.ContainsKey(obj.name))
                    {
                        // Mod falls back to Source when ModName is null or empty. IsPiece is true
                        // only for the Piece kind.
                        mods[obj.name] = new Found
                        {
                            Prefab = obj,
                            Mod = string.IsNullOrEmpty(entry.ModName) ? entry.Source : entry.ModName,
                            IsPiece = entry.Kind == KydlCore.Features.Items.Contracts.KyKind.Piece,
                        };
                        ModLog.Verbose($"ModItems: '{obj.name}' ({entry.Kind}) from {entry.ModName ?? entry.Source}");
                    }
                }
            }
            catch (Exception ex)
            {
                ModLog.Warn($"ModItems: reading the KY-Items registry of KydlCore failed: {ex.Message}");
            }
            ModLog.Verbose($"ModItems: {mods.Count} prefab(s) of the user's other mods (Core registry ready {KydlCore.Features.Items.Contracts.KyItems.Ready}, {own} of ChestDecor itself left out, {empty} without a prefab)");
            return mods;
        }

        /// <summary>
        /// Null or empty is never this mod's own GUID. The fixed GUID is compared ignoring case.
        /// </summary>
        internal static bool IsOwnGuid(string guid)
        {
            if (RuleLog.IsOn())
                ModLog.Every("ModItems.IsOwnGuid", RuleLog.StatusSeconds, $"ModItems.IsOwnGuid(guid={guid})");
            var isOwn = !string.IsNullOrEmpty(guid) && string.Equals(guid, "com.velvemex.chestdecor", StringComparison.OrdinalIgnoreCase);
            if (RuleLog.IsOn())
                ModLog.Every("ModItems.IsOwnGuid:58", RuleLog.StatusSeconds, $"ModItems.IsOwnGuid: returns {isOwn}");
            return isOwn;
        }

        internal static bool IsUserGuid(string guid)
        {
            if (RuleLog.IsOn())
                ModLog.Verbose($"ModItems.IsUserGuid(guid={guid})");
            // Own entries are rejected before KyItems is asked, so this mod's GUID never counts as
            // a user GUID, whatever the registry says.
            var isUser = !IsOwnGuid(guid) && KydlCore.Features.Items.Contracts.KyItems.IsUserGuid(guid);
            if (RuleLog.IsOn())
                ModLog.Verbose($"ModItems.IsUserGuid: returns {isUser}");
            return isUser;
        }
    }
}
