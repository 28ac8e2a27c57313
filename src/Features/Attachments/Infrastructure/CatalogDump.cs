/*
 * When the DumpCatalog setting is on, writes a text file named AttachCatalog.txt into a
 * ChestDecorDump folder under BepInEx's cache path, replacing any earlier copy. Render builds the
 * text in three parts: a UTC-stamped header with counts, one pipe-separated row per entry, and the
 * reason lines currently held in AttachCatalog.Excluded. Any failure in creating the folder or
 * writing the file is logged as a warning and swallowed.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using ChestDecor.Configuration;
using ChestDecor.Core;
using KydlCore.Common;

namespace ChestDecor.Features.Attachments.Infrastructure
{
    /// <summary>Writes the finished attachment list into the cache folder so the listing can be
    /// reviewed without an in-game trip.</summary>
    internal static class CatalogDump
    {
        internal static void WriteDump(List<AttachEntry> entries)
        {
            // A missing setting counts as off, so nothing is written.
            if (ModSettings.DumpCatalog == null || !ModSettings.DumpCatalog.Value)
            {
                if (RuleLog.IsOn()) ModLog.Every("CatalogDump.WriteDump:27", RuleLog.StatusSeconds, $"CatalogDump.WriteDump: returns - inputs (entries={entries})");
                return;
            }
            try
            {
                var dir = Path.Combine(BepInEx.Paths.CachePath, "ChestDecorDump");
                // Creating the folder first is required because WriteAllText fails when the folder
                // does not exist; the call does nothing if the folder is already there.
                Directory.CreateDirectory(dir);
                var path = Path.Combine(dir, "AttachCatalog.txt");
                File.WriteAllText(path, Render(entries, System.DateTimeOffset.UtcNow));
                ModLog.Info("Attachment list written to " + path);
            }
            catch (System.Exception ex) { ModLog.Warn("Could not write the attachment list dump: " + ex.Message); }
        }

        private static string Render(List<AttachEntry> entries, System.DateTimeOffset stamp)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Chest Decor attachment list, {stamp:yyyy-MM-dd HH:mm:ss} UTC");
            // The left-out count is read from AttachCatalog.Excluded at write time and is not
            // derived from entries.
            sb.AppendLine($"{entries.Count} listed entries, {AttachCatalog.Excluded.Count} candidates left out.");
            sb.AppendLine();
            sb.AppendLine("== Listed ==   prefab | shown name | categories | cost | where it comes from");
            foreach (var e in entries)
            {
                sb.Append(e.Prefab).Append(" | ").Append(e.DisplayName).Append(" | ").Append(e.Categories)
                  .Append(" | ").Append(CostText(e));
                // The sources column is added only when Sources has text, so rows have four or
                // five fields.
                if (!string.IsNullOrEmpty(e.Sources)) sb.Append(" | ").Append(e.Sources);
                sb.AppendLine();
            }
            sb.AppendLine();
            sb.AppendLine("== Left out ==");
            foreach (var line in AttachCatalog.Excluded) sb.AppendLine(line);
            ModLog.Verbose($"CatalogDump.Render: returns {sb.Length} character(s) - {entries.Count} entries");
            return sb.ToString();
        }

        private static string CostText(AttachEntry e)
        {
            string result;
            // Maps each cost kind to short text. A Material cost of 3 gives "3x " followed by the
            // cost item's name, or "3x ?" when that item is missing. Any kind not matched here
            // prints as "recipe".
            if (e.Cost == CostKind.Coins) result = e.CoinPrice + " coins";
            else if (e.Cost == CostKind.Item) result = "the item itself";
            else if (e.Cost == CostKind.Material) result = e.CostAmount + "x " + (e.CostItem != null ? e.CostItem.name : AttachCost.UnknownName);
            else if (e.Cost == CostKind.Piece) result = "build cost";
            else result = "recipe";
            if (RuleLog.IsOn()) ModLog.Every("CatalogDump.CostText", RuleLog.StatusSeconds, $"CatalogDump.CostText: returns {result} - prefab={e.Prefab}");
            return result;
        }
    }
}
