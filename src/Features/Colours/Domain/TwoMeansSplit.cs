/*
 * Splits per-texel points of brightness and colouredness into two groups with 2-means, and
 * measures how distinct they are. Cluster seeds the two centres with the farthest-point rule,
 * refines them in Iterate, and scores the result in Measure, storing everything in a SplitResult
 * with A as the larger group. IsClear tests those scores against three thresholds. Membership
 * turns each point's position along the A-to-B line into a smoothed 0..1 trim weight.
 */
using System;
using ChestDecor.Core;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace ChestDecor.Features.Colours.Domain
{
    /// <summary>The two-colour split of a texture into base and trim.</summary>
    internal sealed class SplitResult
    {
        /// <summary>
        /// Centre coordinates: x is brightness and y is colouredness. A ends up as the larger
        /// cluster and B as the other.
        /// </summary>
        internal float Ax { get; set; }
        internal float Ay { get; set; }
        internal float Bx { get; set; }
        internal float By { get; set; }

        /// <summary>
        /// Set by Measure from the final centres, with ties going to A.
        /// </summary>
        internal int CountA { get; set; }

        internal int CountB { get; set; }

        /// <summary>Texels considered when clustering - the opaque ones.</summary>
        internal int SolidCount { get; set; }

        /// <summary>How far apart the two colours are.</summary>
        internal float Separation { get; set; }

        /// <summary>How far apart the two colours are, measured against how wide each one is spread.</summary>
        internal float Ratio { get; set; }

        /// <summary>The smaller cluster's share of the opaque texels.</summary>
        internal float MinShare { get; set; }

        /// <summary>
        /// Invariant culture keeps decimal points the same in logs on every locale.
        /// </summary>
        public override string ToString()
        {
            var s = string.Format(CultureInfo.InvariantCulture, "separation {0:F2}, ratio {1:F1}, smaller share {2:P0}", Separation, Ratio, MinShare);

            if (RuleLog.IsOn()) RuleLog.Every("SplitResult.ToString", RuleLog.StatusSeconds, $"SplitResult.ToString: returns '{s}' - counts A {CountA}, B {CountB}");
            return s;
        }
    }

    /// <summary>
    /// Splits a texture's colour picture into two colours - the base of the material and whatever
    /// stands out from it - by 2-means clustering over brightness and colouredness.
    ///
    /// A split is reported as clear only when the two centres end up at least
    /// <see cref="MinSeparation"/> apart, that separation is at least <see cref="MinSeparationRatio"/>
    /// times the spread inside the clusters, and the smaller cluster holds at least
    /// <see cref="MinShare"/> of the opaque texels. A flat texture fails these, so it is reported as
    /// having no trim and is left alone.
    /// </summary>
    [SuppressMessage("Major Code Smell", "S109:Magic numbers should not be used",
        Justification = "meaningful numbers are named constants")]
    internal static class TwoMeansSplit
    {
        internal const float MinSeparation = 0.25f;
        internal const float MinSeparationRatio = 3f;
        internal const float MinShare = 0.03f;
        /// <summary>
        /// Below 35% of the way from A to B a point is pure base, above 65% pure trim, and in
        /// between it eases.
        /// </summary>
        internal const float SoftLow = 0.35f;
        internal const float SoftHigh = 0.65f;

        /// <summary>
        /// Refinement stops after 20 passes even if the centres are still moving.
        /// </summary>
        private const int MaxIterations = 20;
        /// <summary>
        /// If the four centre coordinates together move less than this in a pass, the centres count
        /// as settled.
        /// </summary>
        private const float ConvergedMove = 0.0001f;
        /// <summary>
        /// Floor on the spread, so a perfectly tight clustering does not divide by zero in the
        /// ratio.
        /// </summary>
        private const double MinSpread = 0.0001;

        /// <summary>Clusters the colour points into two and reports where each centre ended up, how far
        /// apart they are, and how many texels belong to each.</summary>
        /// <param name="fx">X (brightness) of every texel.</param>
        /// <param name="fy">Y (colouredness) of every texel.</param>
        /// <param name="solid">Which texels to use - the transparent ones are skipped.</param>
        internal static SplitResult Cluster(float[] fx, float[] fy, bool[] solid)
        {
            var solidCount = CountSolid(solid);
            var r = new SplitResult { SolidCount = solidCount };

            // With no solid texels, every measure stays 0, so IsClear rejects the result.
            if (solidCount == 0)
            {
                RuleLog.Verbose($"TwoMeansSplit.Cluster: returns an empty split - solid texels {solidCount}");
                return r;
            }

            double sumX = 0;
            double sumY = 0;

            for (var i = 0; i < fx.Length; i++)
            {
                if (!solid[i])
                {
                    continue;
                }

                sumX += fx[i];
                sumY += fy[i];
            }

            // The point furthest from the mean goes to one end, the point furthest from that one to
            // the other - a standard start that places both centres on real points.
            var meanX = (float)(sumX / solidCount);
            var meanY = (float)(sumY / solidCount);
            // Seeds: A is the solid point farthest from the mean, and B the solid point farthest
            // from A. If every point is identical, both are the first solid texel.
            var a = Farthest(fx, fy, solid, meanX, meanY);
            var b = Farthest(fx, fy, solid, fx[a], fy[a]);

            r.Ax = fx[a];
            r.Ay = fy[a];
            r.Bx = fx[b];
            r.By = fy[b];

            // The count of passes run, used only in the log.
            var iterations = Iterate(fx, fy, solid, r);

            // Counts and quality figures are taken after the centres have settled.
            Measure(fx, fy, solid, r);

            // Cluster A is always called base; keep the larger one as A.
            if (r.CountA < r.CountB)
            {
                (r.Ax, r.Bx) = (r.Bx, r.Ax);
                (r.Ay, r.By) = (r.By, r.Ay);
                (r.CountA, r.CountB) = (r.CountB, r.CountA);
            }

            RuleLog.Verbose($"TwoMeansSplit.Cluster: returns {r} - {iterations} iteration(s), {solidCount} solid texel(s)");
            return r;
        }

        /// <summary>Whether a two-colour clustering found something genuinely worth keeping.</summary>
        internal static bool IsClear(SplitResult r)
        {
            // All three must hold. For example, separation 0.5 with a spread of 0.1 gives a ratio
            // of 5, and a smaller share of 5% also passes. A share of 2% would reject it.
            var accept = r.Separation >= MinSeparation && r.Ratio >= MinSeparationRatio &&
                         r.MinShare >= MinShare;

            RuleLog.Verbose($"TwoMeansSplit.IsClear: returns {accept} - {r}");
            return accept;
        }

        /// <summary>The smoothed assignment - 0 where the texel belongs firmly to A, 1 where it belongs
        /// to B - along the axis from A to B.</summary>
        internal static float[] Membership(float[] fx, float[] fy, SplitResult r)
        {
            // Direction from A to B. Each point is projected onto this line.
            var ax = r.Bx - r.Ax;
            var ay = r.By - r.Ay;
            var lenSq = ax * ax + ay * ay;
            var w1 = new float[fx.Length];

            for (var i = 0; i < fx.Length; i++)
            {
                // t is 0 at A and 1 at B, and can fall outside that range. If the centres
                // coincide, every t is 0 and all weights come out 0.
                var t = lenSq > 0f ? ((fx[i] - r.Ax) * ax + (fy[i] - r.Ay) * ay) / lenSq : 0f;

                // Computed for every texel, transparent ones included. For example, t=0.425 gives
                // 0.15625, t=0.5 gives 0.5, and t≥0.65 gives 1.
                w1[i] = Smooth(SoftLow, SoftHigh, t);
            }

            RuleLog.Verbose($"TwoMeansSplit.Membership: returns {w1.Length} weight(s) - axis ({ax:F3}, {ay:F3})");
            return w1;
        }

        /// <summary>Cubic ease from 0 at <paramref name="a"/> to 1 at <paramref name="b"/>.</summary>
        internal static float Smooth(float a, float b, float x)
        {
            // a and b must differ. With 0.35 and 0.65, for example, x=0.425 gives t=0.25 and a
            // smooth value of 0.0625*2.5=0.15625.
            var t = Math.Max(0f, Math.Min(1f, (x - a) / (b - a)));
            float smooth = t * t * (3f - 2f * t);

            if (RuleLog.IsOn()) RuleLog.Every("TwoMeansSplit.Smooth", RuleLog.StatusSeconds, $"TwoMeansSplit.Smooth: returns {smooth} - x={x}");
            return smooth;
        }

        private static int CountSolid(bool[] solid)
        {
            var solidCount = 0;

            foreach (var ok in solid)
            {
                solidCount += ok ? 1 : 0;
            }

            RuleLog.Verbose($"TwoMeansSplit.CountSolid: returns {solidCount} of {solid.Length}");
            return solidCount;
        }

        [SuppressMessage("Major Code Smell", "S127:\"for\" loop stop conditions should be invariant",
            Justification = "fx.Length is read once, before any points are moved")]
        private static int Farthest(float[] fx, float[] fy, bool[] solid, float x, float y)
        {
            // Transparent texels score -1 and never beat the starting -1, because the test is a
            // strict greater-than. Ties keep the earliest texel.
            var best = -1;
            var bestDist = -1f;

            for (var i = 0; i < fx.Length; i++)
            {
                var d = solid[i] ? Dist2(fx[i] - x, fy[i] - y) : -1f;

                if (d > bestDist)
                {
                    bestDist = d;
                    best = i;
                }
            }

            RuleLog.Verbose($"TwoMeansSplit.Farthest: returns {best} - from " +
                            $"({x:F3}, {y:F3}), dist^2 {bestDist:F4}");
            return best;
        }

        [SuppressMessage("Major Code Smell", "S127:\"for\" loop stop conditions should be invariant",
            Justification = "fx.Length is read once, before any points are moved")]
        private static int Iterate(float[] fx, float[] fy, bool[] solid, SplitResult r)
        {
            var i = 0;

            // Each pass reassigns every solid point to its nearer centre, then moves both centres
            // to the means of their points.
            while (i < MaxIterations)
            {
                i++;

                double sax = 0;
                double say = 0;
                double sbx = 0;
                double sby = 0;
                var countA = 0;
                var countB = 0;

                for (var j = 0; j < fx.Length; j++)
                {
                    if (!solid[j])
                    {
                        continue;
                    }

                    // Equal distance goes to A, matching Measure.
                    if (Dist2(fx[j] - r.Ax, fy[j] - r.Ay) <= Dist2(fx[j] - r.Bx, fy[j] - r.By))
                    {
                        sax += fx[j];
                        say += fy[j];
                        countA++;
                    }
                    else
                    {
                        sbx += fx[j];
                        sby += fy[j];
                        countB++;
                    }
                }

                // If one side is left empty, the centres are kept and the move counts as 0, which
                // ends the loop.
                var moved = countA > 0 && countB > 0
                    ? MoveCentres(r, sax / countA, say / countA, sbx / countB, sby / countB)
                    : 0f;

                if (moved < ConvergedMove)
                {
                    break;
                }
            }

            RuleLog.Verbose($"TwoMeansSplit.Iterate: returns {i} - centres A ({r.Ax:F3}, {r.Ay:F3}) " +
                            $"B ({r.Bx:F3}, {r.By:F3})");
            return i;
        }

        private static float MoveCentres(SplitResult r, double ax, double ay, double bx, double by)
        {
            // Total L1 movement over the four coordinates, measured before the centres are
            // overwritten.
            var moved = Math.Abs((float)ax - r.Ax) + Math.Abs((float)ay - r.Ay) + Math.Abs((float)bx - r.Bx) +
                        Math.Abs((float)by - r.By);

            r.Ax = (float)ax;
            r.Ay = (float)ay;
            r.Bx = (float)bx;
            r.By = (float)by;

            RuleLog.Verbose($"TwoMeansSplit.MoveCentres: returns {moved:F5}");
            return moved;
        }

        [SuppressMessage("Major Code Smell", "S127:\"for\" loop stop conditions should be invariant",
            Justification = "fx.Length is read once, before the loop")]
        private static void Measure(float[] fx, float[] fy, bool[] solid, SplitResult r)
        {
            // Reassigns points to the final centres and sums each point's squared distance to its
            // own centre.
            double spread = 0;

            r.CountA = 0;
            r.CountB = 0;

            for (var i = 0; i < fx.Length; i++)
            {
                if (!solid[i])
                {
                    continue;
                }

                var dA = Dist2(fx[i] - r.Ax, fy[i] - r.Ay);
                var dB = Dist2(fx[i] - r.Bx, fy[i] - r.By);

                if (dA <= dB)
                {
                    r.CountA++;
                    spread += dA;
                }
                else
                {
                    r.CountB++;
                    spread += dB;
                }
            }

            // Root-mean-square distance of points to their own centre, over all solid texels.
            spread = Math.Sqrt(spread / r.SolidCount);

            r.Separation = (float)Math.Sqrt(Dist2(r.Bx - r.Ax, r.By - r.Ay));
            // Separation as a multiple of the spread. The spread is floored at 0.0001.
            r.Ratio = (float)(r.Separation / Math.Max(spread, MinSpread));
            // The smaller cluster's count over all solid texels. For example, 30 of 1000 gives
            // 0.03, exactly the minimum.
            r.MinShare = (float)Math.Min(r.CountA, r.CountB) / r.SolidCount;

            RuleLog.Verbose($"TwoMeansSplit.Measure: {r} - spread inside {spread:F4}");
        }

        private static float Dist2(float dx, float dy)
        {
            // Squared distance. Callers compare it or take its square root themselves.
            var squared = dx * dx + dy * dy;

            if (RuleLog.IsOn()) RuleLog.Every("TwoMeansSplit.Dist2", RuleLog.StatusSeconds, $"TwoMeansSplit.Dist2: returns {squared}");
            return squared;
        }
    }
}
