/*
 * Stateless text helpers for attachment rows. They localize a key with a fallback, build a
 * signature string per row, normalize text into a comparison key, and shorten a name list with a
 * count of the names left out.
 */
using System.Collections.Generic;
using System.Text;
using KydlCore.Common;
using ChestDecor.Core;

namespace ChestDecor.Features.Attachments.Infrastructure
{
    internal static class AttachText
    {
        /// <summary>
        /// Returns the fallback when the key is null or empty, when localization gives back an
        /// empty string, or when localization throws. Any exception, including one from a null
        /// instance, is logged and then yields the fallback.
        /// </summary>
        internal static string Localize(string key, string fallback)
        {
            if (RuleLog.IsOn()) ModLog.Every("AttachText.Localize", RuleLog.StatusSeconds, $"AttachText.Localize(key={key}, fallback={fallback})");
            if (string.IsNullOrEmpty(key))
            {
                if (RuleLog.IsOn()) ModLog.Every("AttachText.Localize:412", RuleLog.StatusSeconds, $"AttachText.Localize: returns {fallback}");
                return fallback;
            }

            try
            {
                string text = Localization.instance.Localize(key);

                string localized = string.IsNullOrEmpty(text) ? fallback : text;
                if (RuleLog.IsOn()) ModLog.Every("AttachText.Localize:416", RuleLog.StatusSeconds, $"AttachText.Localize: returns {localized}");
                return localized;
            }
            catch (System.Exception ex)
            {
                ModLog.Verbose($"AttachText.Localize: {ex.GetType().FullName}: {ex.Message} while localising {key} - using the fallback text");
                if (RuleLog.IsOn()) ModLog.Every("AttachText.Localize:418", RuleLog.StatusSeconds, $"AttachText.Localize: returns {fallback}");
                return fallback;
            }
        }

        // Everything a row draws, keyed together: name, icon (or prefab) and the counted
        // requirements, so two entries that read alike still get different keys.
        internal static string RowSignature(AttachEntry entry)
        {
            if (RuleLog.IsOn()) ModLog.Every("AttachText.RowSignature", RuleLog.StatusSeconds, $"AttachText.RowSignature(entry={entry})");
            var sb = new StringBuilder();
            sb.Append(entry.DisplayName).Append('|');
            // The icon's instance ID separates entries that share a display name but have
            // different icons. With no icon, the prefab name stands in.
            sb.Append(entry.Icon != null ? entry.Icon.GetInstanceID().ToString()
                                         : entry.Prefab).Append('|');
            Piece.Requirement[] reqs = entry.Requirements;
            if (reqs != null)
                foreach (Piece.Requirement r in reqs)
                {
                    // Ignored ingredients are not part of the cost.
                    if (r?.m_resItem == null || r.m_amount <= 0 || IgnoredIngredients.IsIgnored(r)) continue;
                    // Each requirement adds its object name, an x and the amount, with a trailing
                    // comma. Example: "Oak Bench|<icon id>|Woodx4,Ironx1,".
                    sb.Append(r.m_resItem.gameObject.name).Append('x').Append(r.m_amount).Append(',');
                }
            string signature = sb.ToString();
            if (RuleLog.IsOn()) ModLog.Every("AttachText.RowSignature:437", RuleLog.StatusSeconds, $"AttachText.RowSignature: returns {signature}");
            return signature;
        }

        // Case- and punctuation-insensitive key: only letters and digits, lower-cased.
        internal static string Normalize(string text)
        {
            if (RuleLog.IsOn()) ModLog.Every("AttachText.Normalize", RuleLog.StatusSeconds, $"AttachText.Normalize(text={text})");
            if (string.IsNullOrEmpty(text))
            {
                if (RuleLog.IsOn()) ModLog.Every("AttachText.Normalize:443", RuleLog.StatusSeconds, $"AttachText.Normalize: returns \"\" - inputs (text={text})");
                return "";
            }
            var sb = new StringBuilder(text.Length);
            foreach (char c in text)
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            string normalized = sb.ToString();
            if (RuleLog.IsOn()) ModLog.Every("AttachText.Normalize:448", RuleLog.StatusSeconds, $"AttachText.Normalize: returns {normalized}");
            return normalized;
        }

        /// <summary>
        /// When there are more names than max, the first max are joined and followed by a count of
        /// the rest. Example: five names with max 3 give "a, b, c +2 more". The names list must not
        /// be null, and a negative max makes GetRange throw.
        /// </summary>
        internal static string Shorten(List<string> names, int max)
        {
            if (RuleLog.IsOn()) ModLog.Every("AttachText.Shorten", RuleLog.StatusSeconds, $"AttachText.Shorten(names={names}, max={max})");
            if (names.Count <= max)
            {
                string joined = string.Join(", ", names);
                if (RuleLog.IsOn()) ModLog.Every("AttachText.Shorten:454", RuleLog.StatusSeconds, $"AttachText.Shorten: returns {joined}");
                return joined;
            }

            string shortened = string.Join(", ", names.GetRange(0, max)) + $" +{names.Count - max} more";
            if (RuleLog.IsOn()) ModLog.Every("AttachText.Shorten:455", RuleLog.StatusSeconds, $"AttachText.Shorten: returns {shortened}");
            return shortened;
        }
    }
}
