using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using KydlCore;
using KydlCore.Common;
using UnityEngine;

namespace ChestDecor
{
    /// <summary>
    /// One item or piece placed on a storage's model, with its pose, its scale and what was paid
    /// for it.
    /// </summary>
    public sealed class ChestAttachment
    {
        public string Prefab;                    // catalog / ZNetScene prefab name
        public Vector3 Position;                 // relative to the storage's model root
        public Vector3 Euler;                    // relative to the model root (x=pitch, y=yaw, z=roll)
        public float Scale = 1f;

        // Whether the owner paid the catalog price. Older saves without the flag count as paid.
        public bool Paid = true;

        // What paid for it at the time: null when no price list was recorded.
        public List<PaidMaterial> Cost;

        // Scale clamp shared with the render path.
        public const float MinScale = 0.05f;
        public const float MaxScale = 2f;

        // Upper bound for one stored material amount.
        public const int MaxPaidAmount = 100000;

        /// <summary>
        /// The copy is shallow, but Cost gets its own list so that editing one copy's cost list
        /// leaves the other's untouched.
        /// </summary>
        public ChestAttachment Clone()
        {
            var c = (ChestAttachment)MemberwiseClone();
            if (Cost != null) c.Cost = new List<PaidMaterial>(Cost);   // its own copy, not shared with the source
            return c;
        }

        // The other attachment's settlement as this one's own: same flag, same list.
        public void CopyPaymentFrom(ChestAttachment other)
        {
            if (other == null) return;
            Paid = other.Paid;
            // The list is copied rather than shared; a null cost stays null.
            Cost = other.Cost != null ? new List<PaidMaterial>(other.Cost) : null;
        }

        public static List<ChestAttachment> CloneList(IList<ChestAttachment> source)
        {
            var result = new List<ChestAttachment>();
            if (source == null) return result;
            foreach (ChestAttachment a in source) result.Add(a.Clone());
            return result;
        }

        /// <summary>
        /// Format: entries joined by ';', each being prefab|px|py|pz|ex|ey|ez|scale|paid[|cost]. A
        /// null or empty list gives "". Entries with no prefab are dropped.
        /// </summary>
        public static string Serialize(IList<ChestAttachment> list)
        {
            if (list == null || list.Count == 0) return "";
            var sb = new StringBuilder();
            foreach (ChestAttachment a in list)
            {
                if (a == null || string.IsNullOrEmpty(a.Prefab)) continue;
                if (sb.Length > 0) sb.Append(';');
                // ';' separates entries and '|' separates fields: neither may appear in a prefab name
                sb.Append(a.Prefab.Replace(';', '_').Replace('|', '_'));
                Append(sb, a.Position.x); Append(sb, a.Position.y); Append(sb, a.Position.z);
                Append(sb, a.Euler.x); Append(sb, a.Euler.y); Append(sb, a.Euler.z); Append(sb, a.Scale);
                sb.Append('|').Append(a.Paid ? '1' : '0');
                // The price list only when one was recorded.
                if (a.Cost != null) sb.Append('|').Append(SerializeCost(a.Cost));
            }
            return sb.ToString();
        }

        // prefab:amount pairs, percent-encoded names so the ',' ':' ';' '|' separators cannot be
        // produced by any catalog name and the parser round-trips everything.
        private static string SerializeCost(IList<PaidMaterial> cost)
        {
            var sb = new StringBuilder();
            foreach (PaidMaterial m in cost)
            {
                // Entries with no name or a non-positive amount are dropped, and larger amounts
                // are capped at MaxPaidAmount.
                if (string.IsNullOrEmpty(m.Prefab) || m.Amount <= 0) continue;
                if (sb.Length > 0) sb.Append(',');
                sb.Append(Uri.EscapeDataString(m.Prefab)).Append(':')
                  .Append(Mathf.Min(m.Amount, MaxPaidAmount).ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        private static List<PaidMaterial> ParseCost(string text)
        {
            var list = new List<PaidMaterial>();
            if (string.IsNullOrEmpty(text)) return list;
            foreach (string pair in text.Split(','))
            {
                // The split is made at the last ':'. Escaped names hold no ':', so this point is
                // unambiguous.
                int c = pair.LastIndexOf(':');
                // A pair with no ':' or no name part is skipped.
                if (c <= 0) continue;
                string prefab = Uri.UnescapeDataString(pair.Substring(0, c));
                int n;
                if (prefab.Length != 0 && int.TryParse(pair.Substring(c + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n > 0)
                    list.Add(new PaidMaterial(prefab, Mathf.Min(n, MaxPaidAmount)));
            }
            return list;
        }

        private static void Append(StringBuilder sb, float value)
        {
            // Up to four decimals in invariant culture. Example: 0.123456 is written as "0.1235",
            // so a round trip can shift a pose slightly.
            sb.Append('|').Append(value.ToString("0.####", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The reverse of Serialize. At most max entries are read and the rest are dropped. Scale
        /// is clamped to MinScale..MaxScale.
        /// </summary>
        public static List<ChestAttachment> Parse(string data, int max = 16)
        {
            var result = new List<ChestAttachment>();
            if (string.IsNullOrEmpty(data)) return result;
            foreach (string part in data.Split(';'))
            {
                // The limit counts accepted entries only; skipped entries do not use up a slot.
                if (result.Count >= max) { ModLog.Verbose("ChestAttachment.Parse: more than " + max + " stored attachments, the rest is not loaded"); break; }
                string[] f = part.Split('|');
                // Every field must parse; an entry with a bad value is skipped as a whole.
                if (f.Length < 8 || f[0].Length == 0)
                {
                    if (part.Length > 0) ModLog.Verbose("ChestAttachment.Parse: entry '" + part + "' skipped (too few fields or no prefab)");
                    continue;
                }
                float[] v = new float[7];
                bool good = true;
                for (int i = 0; i < 7 && good; i++) good = Read(f[i + 1], out v[i]);
                if (!good) { ModLog.Verbose("ChestAttachment.Parse: entry '" + part + "' skipped (a position, angle or scale is not a finite number)"); continue; }
                result.Add(new ChestAttachment
                {
                    Prefab = f[0],
                    Position = new Vector3(v[0], v[1], v[2]),
                    Euler = new Vector3(v[3], v[4], v[5]),
                    Scale = Mathf.Clamp(v[6], MinScale, MaxScale),
                    Paid = f.Length < 9 || f[8] != "0",   // older saves have no price flag: they were paid for
                    Cost = f.Length >= 10 ? ParseCost(f[9]) : null  // no price list recorded
                });
            }
            return result;
        }

        // Strict: NaN and infinity parse as float and are not wanted anywhere in a pose.
        private static bool Read(string text, out float value)
        {
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Two lists are equal when their serialized text matches. Null entries and entries with no
        /// prefab are ignored, and the comparison uses rounding to four decimals.
        /// </summary>
        public static bool Same(IList<ChestAttachment> a, IList<ChestAttachment> b)
        {
            return string.Equals(Serialize(a), Serialize(b), StringComparison.Ordinal);
        }
    }
}
