/*
 * Keeps a placement point in a band around its chest's bounds. ClampToRange pulls each coordinate
 * into the box grown by Margin on every side. TooDeep reports a point that is more than Margin
 * inside the chest on all three axes at once. Both Clamp overloads clamp the range first. Then,
 * only if the point is still too deep, they move one coordinate out to the inner plane Margin
 * inside the chest. Allowed reports whether neither step would change the point.
 */
using ChestDecor.Core;
using KydlCore.Common;
using UnityEngine;

namespace ChestDecor.Features.Attachments.Infrastructure
{
    /// <summary>
    /// The placement guard: a placed attachment may stand up to 10 cm beyond its chest's bounds
    /// on every axis, and not deeper than 10 cm inside the chest on all axes at once. A point
    /// that sits too deep is snapped to an edge on one axis.
    /// </summary>
    internal static class PlacementLimits
    {
        /// <summary>Allowed extension beyond the chest's own bounds on each side, in metres.</summary>
        internal const float Margin = 0.1f;

        // Small tolerance so a placement that lands exactly on the plane does not count as
        // "deeper" through float error.
        private const float Eps = 0.0005f;

        // x, y, z.
        private const int Axes = 3;

        /// <summary>The lowest allowed coordinate on the axis: the chest's lower bound less the margin.</summary>
        internal static float Low(Bounds chest, int axis)
        {
            // For example, a chest with min x 1.0 gives 0.9.
            var outcome = chest.min[axis] - Margin;
            if (RuleLog.IsOn())
                ModLog.Every("PlacementLimits.Low:29", RuleLog.StatusSeconds, $"PlacementLimits.Low: returns {outcome}");
            return outcome;
        }

        /// <summary>The highest allowed coordinate on the axis: the chest's upper bound plus the margin.</summary>
        internal static float High(Bounds chest, int axis)
        {
            var outcome = chest.max[axis] + Margin;
            if (RuleLog.IsOn())
                ModLog.Every("PlacementLimits.High:35", RuleLog.StatusSeconds, $"PlacementLimits.High: returns {outcome}");
            return outcome;
        }

        /// <summary>Whether the point is deeper into the chest than allowed (more than the margin inside on every axis).</summary>
        internal static bool TooDeep(Vector3 p, Bounds chest)
        {
            if (RuleLog.IsOn())
                ModLog.Every("PlacementLimits.TooDeep", RuleLog.StatusSeconds, $"PlacementLimits.TooDeep(p={p}, chest={chest})");
            for (var axis = 0; axis < Axes; axis++)
            {
                // The inner box is the chest shrunk by Margin; a chest spanning 0 to 1 gives 0.1
                // to 0.9. If the chest is 0.2 m or narrower on any axis, the inner box is empty
                // and no point is ever too deep.
                var low = chest.min[axis] + Margin;
                var high = chest.max[axis] - Margin;
                if (low >= high)
                {
                    if (RuleLog.IsOn())
                        ModLog.Every("PlacementLimits.TooDeep:42", RuleLog.StatusSeconds, $"PlacementLimits.TooDeep: returns false - inputs (p={p}, chest={chest})");
                    return false;
                }
                // Eps widens each inner edge, so a point at 0.1003 against an inner low of 0.1
                // counts as on the edge, not deeper.
                if (p[axis] <= low + Eps || p[axis] >= high - Eps)
                {
                    if (RuleLog.IsOn())
                        ModLog.Every("PlacementLimits.TooDeep:43", RuleLog.StatusSeconds, $"PlacementLimits.TooDeep: returns false - inputs (p={p}, chest={chest})");
                    return false;
                }
            }
            if (RuleLog.IsOn())
                ModLog.Every("PlacementLimits.TooDeep:45", RuleLog.StatusSeconds, $"PlacementLimits.TooDeep: returns true - inputs (p={p}, chest={chest})");
            return true;
        }

        /// <summary>Bounds the point to the +-10 cm plane of every axis, so it stays at most 10 cm outside its chest.</summary>
        internal static Vector3 ClampToRange(Vector3 p, Bounds chest)
        {
            if (RuleLog.IsOn())
                ModLog.Every("PlacementLimits.ClampToRange", RuleLog.StatusSeconds, $"PlacementLimits.ClampToRange(p={p}, chest={chest})");
            for (var axis = 0; axis < Axes; axis++)
                p[axis] = Mathf.Clamp(p[axis], Low(chest, axis), High(chest, axis));
            if (RuleLog.IsOn())
                ModLog.Every("PlacementLimits.ClampToRange:54", RuleLog.StatusSeconds, $"PlacementLimits.ClampToRange: returns {p}");
            return p;
        }

        /// <summary>
        /// Whether the point needs no correction at all: the range clamp leaves it alone and it is
        /// not deeper than allowed.
        /// </summary>
        internal static bool Allowed(Vector3 p, Bounds chest)
        {
            // Unity's Vector3 == treats vectors a tiny distance apart as equal, so float noise
            // from the clamp does not count as a change.
            var allowed = ClampToRange(p, chest) == p && !TooDeep(p, chest);
            if (RuleLog.IsOn())
                ModLog.Every("PlacementLimits.Allowed:114", RuleLog.StatusSeconds, $"PlacementLimits.Allowed: returns {allowed}");
            return allowed;
        }

        /// <summary>
        /// Applies the clamp to the placement: every axis is first bounded to the +-10 cm plane
        /// (<see cref="ClampToRange"/>), then - if the point still sits deeper than allowed -
        /// the changed axis snaps to an edge: the one the previous point was already past, else
        /// the nearer one.
        /// </summary>
        internal static Vector3 Clamp(Vector3 p, Bounds chest, int changedAxis, Vector3 previous)
        {
            if (RuleLog.IsOn())
                ModLog.Every("PlacementLimits.Clamp", RuleLog.StatusSeconds, $"PlacementLimits.Clamp(p={p}, chest={chest}, changedAxis={changedAxis}, previous={previous})");
            // The range clamp runs first so that the depth test sees a point already inside the
            // outer band.
            p = ClampToRange(p, chest);
            if (!TooDeep(p, chest))
            {
                if (RuleLog.IsOn())
                    ModLog.Every("PlacementLimits.Clamp:70", RuleLog.StatusSeconds, $"PlacementLimits.Clamp: returns {p}");
                return p;
            }
            // changedAxis must be 0, 1 or 2; the Bounds and Vector3 indexers throw for anything
            // else.
            var fix = changedAxis;
            float low, high;
            {
                low = chest.min[fix] + Margin;
                high = chest.max[fix] - Margin;
                float next;
                if (previous[fix] <= low)
                    next = low;               // was already past the lower edge: stay beyond it
                else if (previous[fix] >= high)
                    next = high;              // was already past the upper edge: stay beyond it
                else
                    next = p[fix] - low < high - p[fix] ? low : high;  // dragged in from outside: nearest edge
                // Take an inner range of 0.1 to 0.9 and a previous value between the edges. A p of
                // 0.3 is 0.2 from low and 0.6 from high, so it snaps to 0.1; a tie goes to high.
                // Once on the edge, TooDeep is false for that axis.
                p[fix] = next;
                if (RuleLog.IsOn())
                    ModLog.Every("PlacementLimits.Clamp:83", RuleLog.StatusSeconds, $"PlacementLimits.Clamp: returns {p}");
                return p;
            }
        }

        /// <summary>Single-point variant (no changed axis known): the axis with the smaller depth into the box is snapped.</summary>
        internal static Vector3 Clamp(Vector3 p, Bounds chest)
        {
            if (RuleLog.IsOn())
                ModLog.Every("PlacementLimits.Clamp", RuleLog.StatusSeconds, $"PlacementLimits.Clamp(p={p}, chest={chest})");
            p = ClampToRange(p, chest);
            if (!TooDeep(p, chest))
            {
                if (RuleLog.IsOn())
                    ModLog.Every("PlacementLimits.Clamp:92", RuleLog.StatusSeconds, $"PlacementLimits.Clamp: returns {p}");
                return p;
            }
            // TooDeep was true, so every inner box here is non-empty. The loop finds the nearest
            // of the six inner planes, and strict comparisons let ties keep the earlier axis and
            // the lower side. For example, with 0.1 to 0.9 on all axes, p (0.5, 0.15, 0.7) gives
            // depths 0.4/0.4, 0.05/0.75 and 0.6/0.2, so y snaps to 0.1.
            var axis = 0;
            var snap = 0f;
            var depth = float.MaxValue;
            for (var a = 0; a < Axes; a++)
            {
                var low = chest.min[a] + Margin;
                var high = chest.max[a] - Margin;
                var depthLow = p[a] - low;
                var depthHigh = high - p[a];
                if (depthLow < depth)
                {
                    depth = depthLow;
                    axis = a;
                    snap = low;
                }
                if (depthHigh < depth)
                {
                    depth = depthHigh;
                    axis = a;
                    snap = high;
                }
            }
            p[axis] = snap;
            {
                if (RuleLog.IsOn())
                    ModLog.Every("PlacementLimits.Clamp:112", RuleLog.StatusSeconds, $"PlacementLimits.Clamp: returns {p}");
                return p;
            }
        }
    }
}
