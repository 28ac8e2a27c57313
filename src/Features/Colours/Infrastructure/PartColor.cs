/*
 * Packs a part's colour and paint mode into one value type. Its equality, hash code and both
 * operators all go through the same (Rgb, Mode) tuple, so equal values hash alike and work as
 * dictionary keys.
 */
using System;
using ChestDecor.Core;
using KydlCore.Common;

namespace ChestDecor.Features.Colours.Infrastructure
{
    /// <summary>A part's colour, always opaque, and the mode it is painted in.</summary>
    public struct PartColor : IEquatable<PartColor>
    {
        public UnityEngine.Color Rgb;
        public ColorMode Mode;

        public PartColor(UnityEngine.Color rgb, ColorMode mode)
        {
            if (RuleLog.IsOn()) ModLog.Every("PartColor.PartColor", RuleLog.StatusSeconds,
                $"PartColor.PartColor(rgb={rgb}, mode={mode})");
            // Alpha is forced to 1: (1, 0, 0, 0.5) is stored as (1, 0, 0, 1) and compares equal to
            // opaque red.
            Rgb = new UnityEngine.Color(rgb.r, rgb.g, rgb.b, 1f);
            Mode = mode;
        }

        public bool Equals(PartColor other)
        {
            // Compares Rgb and Mode with their default equality, matching the tuple hashed in
            // GetHashCode.
            bool equal = (Rgb, Mode).Equals((other.Rgb, other.Mode));
            ModLog.Every("PartColor.Equals", RuleLog.StatusSeconds, $"PartColor.Equals: returns {equal}");
            return equal;
        }

        public override bool Equals(object obj)
        {
            bool equal = obj is PartColor p && Equals(p);
            ModLog.Every("PartColor.Equals(object)", RuleLog.StatusSeconds, $"PartColor.Equals(object): returns {equal}");
            return equal;
        }

        public override int GetHashCode()
        {
            int hash = (Rgb, Mode).GetHashCode();
            ModLog.Every("PartColor.GetHashCode", RuleLog.StatusSeconds, $"PartColor.GetHashCode: returns {hash}");
            return hash;
        }

        public static bool operator ==(PartColor left, PartColor right)
        {
            // Both operators defer to Equals, so they never disagree with it.
            bool equal = left.Equals(right);
            ModLog.Every("PartColor.operator==", RuleLog.StatusSeconds, $"PartColor.operator==: returns {equal}");
            return equal;
        }

        public static bool operator !=(PartColor left, PartColor right)
        {
            bool differ = !left.Equals(right);
            ModLog.Every("PartColor.operator!=", RuleLog.StatusSeconds, $"PartColor.operator!=: returns {differ}");
            return differ;
        }
    }
}
