/*
 * Holds one decoration's prefab, local position, Euler rotation, scale, paid flag and optional
 * recorded cost, and turns lists of them into one text string and back. Serialize writes each
 * entry through AppendEntry, with floats in invariant culture and the cost through SerializeCost;
 * Parse splits on ';' and '|', drops malformed entries one by one, clamps scale and cost amounts,
 * and stops at a maximum count. Clone and CloneList give each copy its own cost list, and Same
 * compares two lists by their serialized text.
 */
using ChestDecor.Core;
using KydlCore.Common;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ChestDecor.Features.Attachments.Domain;
using UnityEngine;

namespace ChestDecor.Features.Attachments.Infrastructure
{
    // One decoration attached to a chest instance: which prefab, and where it sits.
    // Position is local to the chest (x,y,z); Euler is local rotation in degrees.
    // The list is stored as one string.
    internal sealed class ChestAttachment
    {
        internal string Prefab { get; set; }
        internal Vector3 Position { get; set; }
        internal Vector3 Euler { get; set; }
        /// <summary>
        /// Defaults to 1 when built in code; a parsed entry overwrites it with the clamped stored
        /// value.
        /// </summary>
        internal float Scale { get; set; } = 1f;

        // Smallest allowed scale.
        internal const float MinScale = 0.05f;

        // Largest allowed scale; stored scales are clamped to it when read.
        internal const float MaxScale = 2f;

        // Bound on entries per chest when reading the stored format; this caps what a bad
        // save can make the game create.
        internal const int DefaultMaxEntries = 16;

        // Stored format:
        //   prefab|x|y|z|ex|ey|ez|scale[|paid[|cost]]
        //   entries separated by ';'
        // An entry with fewer than eight fields, no prefab, or a position, angle or scale that
        // is not a finite number is skipped.
        private const int NumberFields = 7;
        /// <summary>
        /// Eight fields: the prefab name plus the seven numbers; the paid flag and the cost are
        /// optional.
        /// </summary>
        private const int MinFields = NumberFields + 1;

        // Whether this decoration was paid for (entry field 9) or is free. '0' here means
        // unpaid; absent or any other value means paid.
        internal bool Paid { get; set; } = true;
        private const int PaidField = 8;

        /// <summary>
        /// Indexes into the seven-number array, which starts after the prefab name: v[0..2]
        /// position, v[3..5] angles, v[6] scale.
        /// </summary>
        private const int PositionStart = 0;
        private const int EulerStart = 3;
        private const int ScaleIndex = 6;
        /// <summary>
        /// Offsets from a vector's start index to its y and z values, used by Vec.
        /// </summary>
        private const int YOffset = 1;
        private const int ZOffset = 2;

        // The recorded cost (field 10): comma-separated "<escaped prefab name>:<amount>" pairs;
        // names are URI-escaped, so the pair format is unambiguous.
        private const int CostField = 9;

        // Sanity cap per recorded amount: larger amounts are cut to this when written or read.
        internal const int MaxPaidAmount = 100000;
        /// <summary>
        /// Null means no cost was recorded and writes no cost field; an empty list writes an empty
        /// cost field, which reads back as an empty list rather than null.
        /// </summary>
        internal List<PaidMaterial> Cost { get; set; }
        internal static string Serialize(IList<ChestAttachment> list)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("ChestAttachment.Serialize", RuleLog.StatusSeconds, "ChestAttachment.Serialize(list=" + list + ")");
            }
            // A null or empty list becomes the empty string, which Parse reads back as an empty
            // list.
            if (list == null || list.Count == 0)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("ChestAttachment.Serialize:80", RuleLog.StatusSeconds, "ChestAttachment.Serialize: returns \"\" - inputs (list=" + list + ")");
                }
                return "";
            }
            StringBuilder sb = new StringBuilder();
            // AppendEntry skips null entries and those without a prefab, so the text can hold
            // fewer entries than the list.
            foreach (ChestAttachment a in list) AppendEntry(sb, a);
            string clReturn = sb.ToString();
            if (RuleLog.IsOn())
            {
                ModLog.Every("ChestAttachment.Serialize:94", RuleLog.StatusSeconds, "ChestAttachment.Serialize: returns " + clReturn);
            }
            return clReturn;
        }

        private static bool AppendEntry(StringBuilder sb, ChestAttachment a)
        {
            if (a == null || string.IsNullOrEmpty(a.Prefab))
            {
                ModLog.Verbose("ChestAttachment.AppendEntry: returns false - no attachment or no prefab (" + a + ")");
                return false;
            }
            // Testing sb.Length rather than the loop position keeps a skipped first entry from
            // leaving a leading ';'.
            if (sb.Length > 0) sb.Append(';');
            // Separator characters in a prefab name become '_' so the name cannot split the entry;
            // such a name reads back changed, e.g. 'a|b' returns as 'a_b'.
            sb.Append(a.Prefab.Replace(';', '_').Replace('|', '_'));
            Append(sb, a.Position.x);
            Append(sb, a.Position.y);
            Append(sb, a.Position.z);
            Append(sb, a.Euler.x);
            Append(sb, a.Euler.y);
            Append(sb, a.Euler.z);
            Append(sb, a.Scale);
            // The paid flag is always written, so each entry written here has nine fields, or ten
            // with a cost.
            sb.Append('|').Append(a.Paid ? '1' : '0');
            if (a.Cost != null) sb.Append('|').Append(SerializeCost(a.Cost));
            if (RuleLog.IsOn())
            {
                ModLog.Every("ChestAttachment.AppendEntry", RuleLog.StatusSeconds, "ChestAttachment.AppendEntry: returns true - " + a.Prefab + ", cost recorded " + (a.Cost != null));
            }
            return true;
        }

        private static string SerializeCost(IList<PaidMaterial> cost)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("ChestAttachment.SerializeCost", RuleLog.StatusSeconds, "ChestAttachment.SerializeCost(cost=" + cost + ")");
            }
            StringBuilder sb = new StringBuilder();
            foreach (PaidMaterial m in cost)
            {
                // Materials with no prefab name or a non-positive amount are dropped, the same
                // ones ParseCost would reject on reading.
                if (string.IsNullOrEmpty(m.Prefab) || m.Amount <= 0) continue;
                if (sb.Length > 0) sb.Append(',');
                // Escaping encodes ',', ':', '|' and ';', so a name cannot break the pair, entry
                // or list separators; an amount of 250000 is written as 100000.
                sb.Append(System.Uri.EscapeDataString(m.Prefab)).Append(':')
                    .Append(Mathf.Min(m.Amount, MaxPaidAmount).ToString(CultureInfo.InvariantCulture));
            }
            string clReturn = sb.ToString();
            if (RuleLog.IsOn())
            {
                ModLog.Every("ChestAttachment.SerializeCost:109", RuleLog.StatusSeconds, "ChestAttachment.SerializeCost: returns " + clReturn);
            }
            return clReturn;
        }

        private static List<PaidMaterial> ParseCost(string text)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("ChestAttachment.ParseCost", RuleLog.StatusSeconds, "ChestAttachment.ParseCost(text=" + text + ")");
            }
            List<PaidMaterial> list = new List<PaidMaterial>();
            if (string.IsNullOrEmpty(text))
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("ChestAttachment.ParseCost:116", RuleLog.StatusSeconds, "ChestAttachment.ParseCost: returns " + list);
                }
                return list;
            }
            foreach (string pair in text.Split(','))
            {
                // The last colon separates name from amount; a pair with no colon or with an empty
                // name part is skipped.
                int colon = pair.LastIndexOf(':');
                if (colon <= 0) continue;
                string name = System.Uri.UnescapeDataString(pair.Substring(0, colon));
                int amount;
                // The amount must parse as a positive integer in invariant culture; e.g.
                // Wood:250000 reads as Wood with 100000.
                if (name.Length > 0 && int.TryParse(pair.Substring(colon + 1), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out amount) && amount > 0)
                    list.Add(new PaidMaterial(name, Mathf.Min(amount, MaxPaidAmount)));
            }
            if (RuleLog.IsOn())
            {
                ModLog.Every("ChestAttachment.ParseCost:133", RuleLog.StatusSeconds, "ChestAttachment.ParseCost: returns " + list);
            }
            return list;
        }

        // Carries the recorded payment (paid flag and a copy of the cost) over from another attachment.
        internal void CopyPaymentFrom(ChestAttachment other)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("ChestAttachment.CopyPaymentFrom(other=" + other + ")");
            }
            if (other == null)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose("ChestAttachment.CopyPaymentFrom: returns - inputs (other=" + other + ")");
                }
                return;
            }
            // Only payment state is copied; prefab, position, rotation and scale are left as they
            // are. The new list holds the same elements, so adding or removing materials on one
            // side does not change the other.
            Paid = other.Paid;
            Cost = other.Cost != null ? new List<PaidMaterial>(other.Cost) : null;
        }

        internal ChestAttachment Clone()
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("ChestAttachment.Clone", RuleLog.StatusSeconds, "ChestAttachment.Clone: cost entries=" + (Cost != null ? Cost.Count : 0));
            }
            // MemberwiseClone copies the Cost reference too; replacing it with a new list keeps
            // the two objects from sharing one list.
            ChestAttachment chestAttachment = (ChestAttachment)MemberwiseClone();
            if (Cost != null) chestAttachment.Cost = new List<PaidMaterial>(Cost);
            if (RuleLog.IsOn())
            {
                ModLog.Every("ChestAttachment.Clone:49", RuleLog.StatusSeconds, "ChestAttachment.Clone: returns " + chestAttachment);
            }
            return chestAttachment;
        }
        internal static List<ChestAttachment> CloneList(IList<ChestAttachment> source)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("ChestAttachment.CloneList", RuleLog.StatusSeconds, "ChestAttachment.CloneList(source=" + source + ")");
            }
            List<ChestAttachment> result = new List<ChestAttachment>();
            if (source == null)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("ChestAttachment.CloneList:65", RuleLog.StatusSeconds, "ChestAttachment.CloneList: returns " + result);
                }
                return result;
            }
            // Each clone gets its own cost list, so the result can be changed without touching
            // source.
            foreach (ChestAttachment a in source) result.Add(a.Clone());
            if (RuleLog.IsOn())
            {
                ModLog.Every("ChestAttachment.CloneList:67", RuleLog.StatusSeconds, "ChestAttachment.CloneList: returns " + result);
            }
            return result;
        }

        private static void Append(StringBuilder sb, float value)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("ChestAttachment.Append", RuleLog.StatusSeconds, "ChestAttachment.Append(sb=" + sb + ", value=" + value + ")");
            }
            // '0.####' rounds to four decimals and drops trailing zeros, e.g. 0.123456 writes as
            // 0.1235 and 2.0 as 2. Invariant culture keeps '.' as the decimal mark, so Read, also
            // invariant, reads the same digits back under any system locale.
            sb.Append('|').Append(value.ToString("0.####", CultureInfo.InvariantCulture));
        }

        internal static List<ChestAttachment> Parse(string data)
        {
            List<ChestAttachment> result = Parse(data, DefaultMaxEntries);
            ModLog.Verbose("ChestAttachment.Parse: returns " + result.Count + " attachment(s) (default limit " + DefaultMaxEntries + ")");
            return result;
        }

        internal static List<ChestAttachment> Parse(string data, int max)
        {
            List<ChestAttachment> result = new List<ChestAttachment>();
            if (string.IsNullOrEmpty(data))
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("ChestAttachment.Parse:145", RuleLog.StatusSeconds, "ChestAttachment.Parse: returns " + result);
                }
                return result;
            }
            foreach (string entry in data.Split(';'))
            {
                // The cap counts accepted entries, so skipped malformed entries do not use it up:
                // with max 16 and 20 valid entries, the last 4 are not loaded. A max of 0 or less
                // loads nothing.
                if (result.Count >= max)
                {
                    ModLog.Verbose("ChestAttachment.Parse: more than " + max + " stored attachments, the rest is not loaded");
                    break;
                }
                ChestAttachment a = ParseEntry(entry);
                if (a != null) result.Add(a);
            }
            if (RuleLog.IsOn())
            {
                ModLog.Every("ChestAttachment.Parse:172", RuleLog.StatusSeconds, "ChestAttachment.Parse: returns " + result);
            }
            return result;
        }

        private static ChestAttachment ParseEntry(string entry)
        {
            string[] t = entry.Split('|');
            // An empty entry, such as one between ';;' or after a trailing ';', splits into one
            // field and is skipped without a log line.
            if (t.Length < MinFields || t[0].Length == 0)
            {
                if (entry.Length > 0) ModLog.Verbose("ChestAttachment.ParseEntry: entry '" + entry + "' skipped (too few fields or no prefab)");
                return null;
            }
            float[] v = new float[NumberFields];
            bool ok = true;
            // t[i + 1] skips the prefab field, and the loop stops at the first bad number.
            for (int i = 0; i < v.Length && ok; i++) ok = Read(t[i + 1], out v[i]);
            if (!ok)
            {
                ModLog.Verbose("ChestAttachment.ParseEntry: entry '" + entry + "' skipped (a position, angle or scale is not a finite number)");
                return null;
            }
            // Scale is clamped into [MinScale, MaxScale], e.g. 5 reads as 2 and 0 as 0.05, while
            // position and angles are not bounded. An entry of eight fields counts as paid with a
            // null Cost, nine fields still give a null Cost, and from ten on only the tenth field
            // is read as the cost.
            ChestAttachment result = new ChestAttachment
            {
                Prefab = t[0],
                Position = Vec(v, PositionStart),
                Euler = Vec(v, EulerStart),
                Scale = Mathf.Clamp(v[ScaleIndex], MinScale, MaxScale),
                Paid = t.Length <= PaidField || t[PaidField] != "0",
                Cost = t.Length > CostField ? ParseCost(t[CostField]) : null
            };
            if (RuleLog.IsOn())
            {
                ModLog.Every("ChestAttachment.ParseEntry", RuleLog.StatusSeconds, "ChestAttachment.ParseEntry: returns " + result.Prefab + " - " + t.Length + " field(s), paid " + result.Paid);
            }
            return result;
        }

        /// <summary>
        /// Reads three consecutive values from start, e.g. start 3 gives the angles v[3], v[4],
        /// v[5].
        /// </summary>
        private static Vector3 Vec(float[] v, int start)
        {
            Vector3 clReturn = new Vector3(v[start], v[start + YOffset], v[start + ZOffset]);
            if (RuleLog.IsOn())
            {
                ModLog.Every("ChestAttachment.Vec", RuleLog.StatusSeconds, "ChestAttachment.Vec: returns " + clReturn + " - start " + start);
            }
            return clReturn;
        }

        /// <summary>
        /// NumberStyles.Float also allows surrounding whitespace and a leading sign, so ' -1.5e2 '
        /// reads as -150.
        /// </summary>
        private static bool Read(string text, out float value)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("ChestAttachment.Read", RuleLog.StatusSeconds, "ChestAttachment.Read(text=" + text + ")");
            }

            // NumberStyles.Float accepts exponents; NaN and Infinity are rejected.
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && !float.IsNaN(value) && !float.IsInfinity(value);
        }

        internal static bool Same(IList<ChestAttachment> a, IList<ChestAttachment> b)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("ChestAttachment.Same(a=" + a + ", b=" + b + ")");
            }
            // Comparing the stored text means lists differing only beyond four decimals compare
            // equal, entries without a prefab are ignored, a null list equals an empty one, and
            // element order matters.
            bool result = string.Equals(Serialize(a), Serialize(b), System.StringComparison.Ordinal);
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("ChestAttachment.Same: returns " + result);
            }
            return result;
        }
    }
}
