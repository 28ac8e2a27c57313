/*
 * Formats a finished list of attachment entries, plus the reasons gathered in
 * AttachCatalog.Excluded, into a plain text report and saves it under the BepInEx cache folder. It
 * runs only when the DumpCatalog setting exists and is on. Any exception while building or writing
 * the report becomes a warning, so the caller carries on.
 */
using System.Collections.Generic;
using KydlCore.Common;
using UnityEngine;

namespace ChestDecor
{
    internal static class CatalogDump
    {
        // Writes the candidate list and the skip reasons to a text file next to the
        // other caches. Needs DumpCatalog switched on in the config file.
        internal static void WriteDump(List<AttachEntry> entries)
        {
            // A missing setting counts as off, so nothing is built or written.
            if (ModSettings.DumpCatalog == null || !ModSettings.DumpCatalog.Value)
            {
                return;
            }

            try
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"Chest Decor attachment list, {System.DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                sb.AppendLine($"{entries.Count} listed entries, {AttachCatalog.Excluded.Count} candidates left out.");
                sb.AppendLine();
                sb.AppendLine("== Listed ==   prefab | shown name | categories | cost | where it comes from");
                foreach (var e in entries)
                {
                    sb.Append(e.Prefab).Append(" | ").Append(e.DisplayName).Append(" | ")
                        .Append(e.Categories).Append(" | ");
                    // Coins prints the stored price, and Material prints the amount and item name,
                    // with "?" when CostItem is null. Recipe and any other kind fall through to
                    // "recipe".
                    switch (e.Cost)
                    {
                        case CostKind.Coins: sb.Append(e.CoinPrice).Append(" coins"); break;
                        case CostKind.Item: sb.Append("the item itself"); break;
                        case CostKind.Material: sb.Append(e.CostAmount).Append("x ").Append(e.CostItem != null ? e.CostItem.name : "?"); break;
                        case CostKind.Piece: sb.Append("build cost"); break;
                        default: sb.Append("recipe"); break;
                    }

                    // The sources column is left off when it is empty, so those lines end after
                    // the cost.
                    if (!string.IsNullOrEmpty(e.Sources))
                    {
                        sb.Append(" | ").Append(e.Sources);
                    }

                    sb.AppendLine();
                }

                sb.AppendLine();
                sb.AppendLine("== Left out ==");
                foreach (var line in AttachCatalog.Excluded)
                {
                    sb.AppendLine(line);
                }

                var dir = System.IO.Path.Combine(BepInEx.Paths.CachePath, "ChestDecorDump");
                // CreateDirectory leaves an existing folder alone, so each dump overwrites the
                // same AttachCatalog.txt.
                System.IO.Directory.CreateDirectory(dir);
                var file = System.IO.Path.Combine(dir, "AttachCatalog.txt");
                System.IO.File.WriteAllText(file, sb.ToString());
                ModLog.Info($"Attachment list written to {file}");
            }
            catch (System.Exception ex)
            {
                // Only the message is logged and the exception is not rethrown.
                ModLog.Warn($"Could not write the attachment list dump: {ex.Message}");
            }
        }
    }
}
