using UnityEngine;

namespace ChestDecor
{
    /// <summary>
    /// Where an attachment may be moved, relative to its own chest: at most
    /// <see cref="Margin"/> outside the chest's bounds on every axis, and not deeper than
    /// <see cref="Margin"/> inside its walls on all three axes at once.
    /// </summary>
    internal static class PlacementLimits
    {
        /// <summary>
        /// The margin over the chest's bounds, in metres, on every axis.
        /// </summary>
        public const float Margin = 0.1f;
        // Tolerance at the edges of the deep zone.
        private const float Eps = 0.0005f;

        /// <summary>
        /// Outer limit on an axis (0 = x, 1 = y, 2 = z): with a chest min x of 2.0 the low limit is
        /// 1.9.
        /// </summary>
        public static float Low(Bounds chest, int axis)
        {
            return chest.min[axis] - Margin;
        }

        public static float High(Bounds chest, int axis)
        {
            return chest.max[axis] + Margin;
        }

        /// <summary>
        /// True when a point is too deep into the chest: more than the margin inside its
        /// walls on all three axes. Never true when the chest is too thin on an axis for
        /// the two margins to leave room.
        /// </summary>
        public static bool TooDeep(Vector3 p, Bounds chest)
        {
            // All three axes must be inside for the point to be too deep; one axis at or outside
            // the inner band is enough to make it allowed.
            for (int a = 0; a < 3; a++)
            {
                float low = chest.min[a] + Margin;
                float high = chest.max[a] - Margin;
                // A chest 0.15 thick on an axis gives low = min+0.1 above high = max−0.1, so no
                // deep zone exists and any point is allowed.
                if (low >= high)
                    return false;
                // Eps keeps a point placed exactly on the zone edge by Clamp from being judged
                // deep through float rounding.
                if (p[a] <= low + Eps || p[a] >= high - Eps)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Moves each coordinate onto the outer limits when it sits past them.
        /// </summary>
        public static Vector3 ClampToRange(Vector3 p, Bounds chest)
        {
            for (int a = 0; a < 3; a++)
                p[a] = Mathf.Clamp(p[a], Low(chest, a), High(chest, a));
            return p;
        }

        public static bool Allowed(Vector3 p, Bounds chest)
        {
            // Comparing with the clamped copy tests that no coordinate lay outside the outer
            // limits.
            return ClampToRange(p, chest) == p && !TooDeep(p, chest);
        }

        /// <summary>
        /// The position the attachment should rest at: inside the outer limits, with the
        /// changed axis pushed out of the deep zone, onto the side it came from or else
        /// onto the nearer side. The other two axes are left alone.
        /// </summary>
        public static Vector3 Clamp(Vector3 p, Bounds chest, int changedAxis, Vector3 previous)
        {
            p = ClampToRange(p, chest);
            if (!TooDeep(p, chest))
                return p;

            int axis = changedAxis;
            float low = chest.min[axis] + Margin;
            float high = chest.max[axis] - Margin;
            float near;
            // Coming from outside the deep band on this axis keeps the attachment on that side
            // rather than letting it jump through the chest.
            if (previous[axis] <= low)
                near = low;
            else if (previous[axis] >= high)
                near = high;
            else
                near = p[axis] - low < high - p[axis] ? low : high;

            // Only the changed axis moves; the point then sits on the zone edge, which TooDeep
            // counts as allowed.
            p[axis] = near;
            return p;
        }

        /// <summary>
        /// Settling's version: the point is pushed out of the deep zone on whichever axis
        /// is nearest to a zone edge.
        /// </summary>
        public static Vector3 Clamp(Vector3 p, Bounds chest)
        {
            p = ClampToRange(p, chest);
            if (!TooDeep(p, chest))
                return p;

            // Picks the single smallest distance to any inner face over all axes; ties keep the
            // earlier axis and the low side.
            int axis = 0;
            float near = 0f;
            float best = float.MaxValue;
            for (int a = 0; a < 3; a++)
            {
                float low = chest.min[a] + Margin;
                float high = chest.max[a] - Margin;
                float toLow = p[a] - low;
                float toHigh = high - p[a];
                if (toLow < best)
                {
                    best = toLow;
                    axis = a;
                    near = low;
                }
                if (toHigh < best)
                {
                    best = toHigh;
                    axis = a;
                    near = high;
                }
            }
            p[axis] = near;
            return p;
        }
    }
}
