/*
 * Converts a chest's part colours to and from the single text value stored with the chest, and
 * compares and copies colour maps. The text is made of ';'-separated "key=RRGGBB" entries, with
 * FullSuffix appended when the mode is Full and nothing otherwise. SameColors compares the
 * serialized text, so it follows Serialize's rules on alpha, key order and emptiness.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ChestDecor.Core;
using KydlCore.Common;
using UnityEngine;

namespace ChestDecor.Features.Colours.Infrastructure
{
    internal static class ChestColorData
    {
        /// <summary>Suffix marking a per-part full recolor.</summary>
        internal const string FullSuffix = ",f";

        internal static string Serialize(IDictionary<string, PartColor> colors)
        {
            if (RuleLog.IsOn())
                ModLog.Every(nameof(ChestColorData) + "." + nameof(Serialize), RuleLog.StatusSeconds,
                    nameof(ChestColorData) + "." + nameof(Serialize) + "(colors={0})", new object[] { colors });
            // null and an empty map both serialize to an empty string.
            if (colors == null || colors.Count == 0)
            {
                if (RuleLog.IsOn())
                    ModLog.Every(nameof(ChestColorData) + "." + nameof(Serialize) + ":25", RuleLog.StatusSeconds,
                        nameof(ChestColorData) + "." + nameof(Serialize) + ": returns \"\" - inputs (colors={0})", new object[] { colors });
                return "";
            }

            // Ordinal key order keeps the serialized data identical for the same colours.
            var keys = new List<string>(colors.Keys);
            keys.Sort(StringComparer.Ordinal);

            var sb = new StringBuilder();
            foreach (string key in keys)
            {
                PartColor color = colors[key];
                if (sb.Length > 0)
                    sb.Append(';');
                // Alpha is dropped. For example, lid red Full and body green Tint give
                // "body=00FF00;lid=FF0000,f". Parse splits on ';' and on the first '=', so a round
                // trip holds only for keys without those characters.
                sb.Append(key).Append('=').Append(ColorUtility.ToHtmlStringRGB(color.Rgb));
                if (color.Mode == ColorMode.Full)
                    sb.Append(FullSuffix);
            }
            string ret = sb.ToString();
            if (RuleLog.IsOn())
                ModLog.Every(nameof(ChestColorData) + "." + nameof(Serialize) + ":38", RuleLog.StatusSeconds,
                    nameof(ChestColorData) + "." + nameof(Serialize) + ": returns {0}", new object[] { ret });
            return ret;
        }

        internal static Dictionary<string, PartColor> Parse(string data)
        {
            if (RuleLog.IsOn())
                ModLog.Every(nameof(ChestColorData) + "." + nameof(Parse), RuleLog.StatusSeconds,
                    nameof(ChestColorData) + "." + nameof(Parse) + "(data={0})", new object[] { data });
            var colors = new Dictionary<string, PartColor>();
            if (string.IsNullOrEmpty(data))
            {
                if (RuleLog.IsOn())
                    ModLog.Every(nameof(ChestColorData) + "." + nameof(Parse) + ":45", RuleLog.StatusSeconds,
                        nameof(ChestColorData) + "." + nameof(Parse) + ": returns {0}", new object[] { colors });
                return colors;
            }
            // Each entry is read on its own, and a malformed entry is skipped rather than failing
            // the whole parse.
            foreach (string entry in data.Split(';'))
            {
                int eq = entry.IndexOf('=');
                // Skips entries with no '=' or with an empty key.
                if (eq <= 0)
                    continue;
                string key = entry.Substring(0, eq);
                string value = entry.Substring(eq + 1);
                ColorMode mode = ColorMode.Tint;
                int comma = value.IndexOf(',');
                // Everything from the comma onward is cut off the hex value. Only a suffix equal
                // to FullSuffix, ignoring case, selects Full; any other suffix leaves Tint.
                if (comma >= 0)
                {
                    if (string.Equals(value.Substring(comma), FullSuffix, StringComparison.OrdinalIgnoreCase))
                        mode = ColorMode.Full;
                    value = value.Substring(0, comma);
                }
                Color parsed;
                // The stored value has no '#', so one is prefixed. Invalid hex drops the entry,
                // and a repeated key keeps its last valid value.
                if (ColorUtility.TryParseHtmlString("#" + value, out parsed))
                    colors[key] = new PartColor(parsed, mode);
            }
            {
                if (RuleLog.IsOn())
                    ModLog.Every(nameof(ChestColorData) + "." + nameof(Parse) + ":67", RuleLog.StatusSeconds,
                        nameof(ChestColorData) + "." + nameof(Parse) + ": returns {0}", new object[] { colors });
                return colors;
            }
        }

        internal static bool SameColors(IDictionary<string, PartColor> a, IDictionary<string, PartColor> b)
        {
            if (RuleLog.IsOn())
                ModLog.Every(nameof(ChestColorData) + "." + nameof(SameColors), RuleLog.StatusSeconds,
                    nameof(ChestColorData) + "." + nameof(SameColors) + "(a={0}, b={1})", new object[] { a, b });
            // Serialize sorts keys and drops alpha, so maps that differ only in insertion order or
            // alpha compare equal, as do null and an empty map.
            var ret = string.Equals(Serialize(a), Serialize(b), StringComparison.Ordinal);
            if (RuleLog.IsOn())
                ModLog.Every(nameof(ChestColorData) + "." + nameof(SameColors) + ":73", RuleLog.StatusSeconds,
                    nameof(ChestColorData) + "." + nameof(SameColors) + ": returns {0}", new object[] { ret });
            return ret;
        }

        internal static Dictionary<string, PartColor> Clone(IDictionary<string, PartColor> source)
        {
            if (RuleLog.IsOn())
                ModLog.Every(nameof(ChestColorData) + "." + nameof(Clone), RuleLog.StatusSeconds,
                    nameof(ChestColorData) + "." + nameof(Clone) + "(source={0})", new object[] { source });
            // A new dictionary with the same entries, so later additions or removals on either
            // side do not affect the other; null gives an empty map.
            var ret = source == null
                ? new Dictionary<string, PartColor>()
                : new Dictionary<string, PartColor>(source);
            if (RuleLog.IsOn())
                ModLog.Every(nameof(ChestColorData) + "." + nameof(Clone) + ":79", RuleLog.StatusSeconds,
                    nameof(ChestColorData) + "." + nameof(Clone) + ": returns {0}", new object[] { ret });
            return ret;
        }
    }
}
