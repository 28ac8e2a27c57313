using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace ChestDecor
{
    /// <summary>
    /// Serializing the colours the painter remembers for a chest into one string, and reading that
    /// string back the way it was written. Kept separate from the Unity scene work it records.
    /// </summary>
    internal static class ChestColorData
    {
        /// <summary>
        /// Appended to a colour that is painted in full mode rather than as a tint.
        /// </summary>
        internal const string FullSuffix = ",f";

        /// <summary>
        /// Writes the colours key by key in a stable order.
        /// </summary>
        public static string Serialize(IDictionary<string, PartColor> colors)
        {
            // Null and empty both give the empty string, which Parse reads back as an empty set.
            if (colors == null || colors.Count == 0)
            {
                return "";
            }

            var keys = new List<string>(colors.Keys);
            // Ordinal sorting fixes the output for a given content regardless of dictionary order,
            // which SameColors relies on.
            keys.Sort(StringComparer.Ordinal);

            var sb = new StringBuilder();
            foreach (string key in keys)
            {
                PartColor color = colors[key];
                if (sb.Length > 0)
                {
                    sb.Append(';');
                }

                // Alpha is not written; a colour reads back with alpha 1.
                sb.Append(key).Append('=').Append(ColorUtility.ToHtmlStringRGB(color.Rgb));
                if (color.Mode == ColorMode.Full)
                {
                    sb.Append(FullSuffix);
                }
            }

            return sb.ToString();
        }

        public static Dictionary<string, PartColor> Parse(string data)
        {
            var result = new Dictionary<string, PartColor>();
            if (string.IsNullOrEmpty(data))
            {
                return result;
            }

            foreach (string entry in data.Split(';'))
            {
                // Entries without '=' or with an empty key are skipped, as are values that do not
                // parse as colours.
                int eq = entry.IndexOf('=');
                if (eq > 0)
                {
                    string key = entry.Substring(0, eq);
                    string value = entry.Substring(eq + 1);
                    var mode = ColorMode.Tint;
                    int comma = value.IndexOf(',');
                    if (comma >= 0)
                    {
                        // The suffix is compared from the comma onward, case-insensitively; any
                        // other text after a comma still reads as tint.
                        if (string.Equals(value.Substring(comma), FullSuffix, StringComparison.OrdinalIgnoreCase))
                        {
                            mode = ColorMode.Full;
                        }

                        value = value.Substring(0, comma);
                    }

                    if (ColorUtility.TryParseHtmlString("#" + value, out Color color))
                    {
                        // A repeated key keeps the last entry.
                        result[key] = new PartColor(color, mode);
                    }
                }
            }

            return result;
        }

        /// <summary>Whether two colour sets would leave the same visible result. Order does not count.</summary>
        public static bool SameColors(IDictionary<string, PartColor> a, IDictionary<string, PartColor> b)
        {
            // Compares the serialized forms, so alpha differences do not count and null equals
            // empty.
            return string.Equals(Serialize(a), Serialize(b), StringComparison.Ordinal);
        }

        public static Dictionary<string, PartColor> Clone(IDictionary<string, PartColor> source)
        {
            // A shallow copy: PartColor values are copied, the returned dictionary is new, and
            // null gives an empty set.
            return source != null
                ? new Dictionary<string, PartColor>(source)
                : new Dictionary<string, PartColor>();
        }
    }
}
