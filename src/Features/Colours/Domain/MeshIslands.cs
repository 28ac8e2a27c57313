/*
 * Flags the triangles of a mesh that belong to small detached parts, using geometry only. Weld
 * merges vertices at the same rounded position into a union-find parent array. Each triangle then
 * unions its three corners, so connected triangles share one root. A bounding box is grown per
 * root and one over all vertices. A triangle is flagged when its island's box diagonal is no
 * longer than maxDiagonalShare times the whole mesh's diagonal.
 */
using System;
using System.Collections.Generic;
using ChestDecor.Core;
using System.Diagnostics.CodeAnalysis;

namespace ChestDecor.Features.Colours.Domain
{
    /// <summary>
    /// Works out which triangles of a mesh belong to a small detached part - a metal band, a lock, a
    /// nail - from where it sits, not from what colour it is.
    /// </summary>
    [SuppressMessage("Major Code Smell", "S109:Magic numbers should not be used",
        Justification = "meaningful numbers are named constants")]
    internal static class MeshIslands
    {
        /// <summary>
        /// Positions are compared after scaling by 10000 and rounding. For example, 0.10004 becomes
        /// 1000, the same bucket as 0.1, while 0.10006 becomes 1001.
        /// </summary>
        private const float WeldPrecision = 10000f;
        private const int CornersPerTriangle = 3;
        private const int LastCorner = CornersPerTriangle - 1;

        /// <summary>
        /// The triangles that belong to a small detached part, one flag per triangle.
        /// </summary>
        [SuppressMessage("Major Code Smell", "S107:Methods should not have too many parameters",
            Justification = "a whole mesh is allowed to need whole mesh's worth of arguments")]
        [SuppressMessage("Major Code Smell", "S127:\"for\" loop stop conditions should be invariant",
            Justification = "indices.Length is read once, before the loop")]
        internal static bool[] SmallIslandTriangles(float[] x, float[] y, float[] z, int[] indices,
            float maxDiagonalShare)
        {
            // Corners at the same position are welded first, then each triangle joins its corners
            // into one island.
            var corners = indices.Length / CornersPerTriangle;
            // The parent array starts with seam duplicates already pointing at the first vertex at
            // their position. The unions below build on it.
            var weldedTo = Weld(x, y, z);
            var islands = new Dictionary<int, Box>();
            var everything = new Box();

            // indices.Length / 3 is the number of triangles. Any leftover one or two indices are
            // ignored.
            for (var t = 0; t < corners; t++)
            {
                var i = t * CornersPerTriangle;

                // Two unions connect all three corners of the triangle into one set.
                Union(weldedTo, indices[i], indices[i + 1]);
                Union(weldedTo, indices[i + 1], indices[i + LastCorner]);
            }

            // one bounding box per island, and one over the whole mesh to stand next to it.
            for (var i = 0; i < x.Length; i++)
            {
                // Find also shortens the paths it walks, so the array changes here. Roots stay the
                // same.
                var group = Find(weldedTo, i);

                if (!islands.TryGetValue(group, out var box))
                {
                    islands[group] = box = new Box();
                }

                box.Add(x[i], y[i], z[i]);
                everything.Add(x[i], y[i], z[i]);
            }

            // For example, a whole-mesh diagonal of 2 with a share of 0.1 gives a limit of 0.2. An
            // island whose box diagonal is 0.15 is then small.
            var limit = everything.Diagonal() * maxDiagonalShare;
            var small = new bool[corners];
            var smallCount = 0;

            for (var t = 0; t < corners; t++)
            {
                // All three corners share a root after the unions, so the first corner's island
                // stands for the triangle.
                small[t] = islands[Find(weldedTo, indices[t * CornersPerTriangle])].Diagonal() <= limit;
                smallCount += small[t] ? 1 : 0;
            }

            RuleLog.Verbose($"MeshIslands.SmallIslandTriangles: returns {smallCount} of {corners} " +
                            $"triangle(s) small - {islands.Count} island(s), limit {limit:F3} m " +
                            $"({maxDiagonalShare:P0} of {everything.Diagonal():F3} m)");
            return small;
        }

        // Corners at the same rounded position get the first such corner as their union-find parent,
        // so a seam where the mesh repeats a vertex still joins one island.
        private static int[] Weld(float[] x, float[] y, float[] z)
        {
            // Every vertex starts as its own root. A duplicate points at the first vertex seen at
            // its rounded position, and that vertex is always a root at that moment.
            var parent = new int[x.Length];
            var seen = new Dictionary<(int, int, int), int>();
            var welded = 0;

            for (var i = 0; i < x.Length; i++)
            {
                parent[i] = i;

                var key = (Round(x[i]), Round(y[i]), Round(z[i]));

                if (seen.TryGetValue(key, out var first))
                {
                    parent[i] = first;
                    welded++;
                }
                else
                {
                    seen[key] = i;
                }
            }

            RuleLog.Verbose($"MeshIslands.Weld: returns {x.Length} corner(s), {welded} welded to an earlier one");
            return parent;
        }

        private static int Round(float v)
        {
            // Math.Round without a mode rounds exact halves to even. Only the bucket matters, not
            // the direction.
            var r = (int)Math.Round(v * WeldPrecision);
            if (RuleLog.IsOn()) RuleLog.Every("MeshIslands.Round", RuleLog.StatusSeconds, $"MeshIslands.Round: returns {r} - v={v}");

            return r;
        }

        // finds with path halving: every corner on the way is re-pointed at its grandparent, which
        // keeps this near-constant for a mesh with tens of thousands of corners.
        private static int Find(int[] parent, int i)
        {
            // Path halving: each step points the node at its grandparent before moving there.
            while (parent[i] != i)
            {
                parent[i] = parent[parent[i]];
                i = parent[i];
            }

            if (RuleLog.IsOn()) RuleLog.Every("MeshIslands.Find", RuleLog.StatusSeconds, $"MeshIslands.Find: returns {i}");
            return i;
        }

        private static void Union(int[] parent, int a, int b)
        {
            var ra = Find(parent, a);
            var rb = Find(parent, b);

            if (ra != rb)
            {
                // a's root is hung under b's root. Which side becomes root does not change the
                // sets.
                parent[ra] = rb;
            }

            if (RuleLog.IsOn()) RuleLog.Every("MeshIslands.Union", RuleLog.StatusSeconds, $"MeshIslands.Union: {a} ({ra}) + {b} ({rb})");
        }

        private sealed class Box
        {
            /// <summary>
            /// Extremes start at ±float.MaxValue, so the first Add sets both min and max to that
            /// point.
            /// </summary>
            private float _maxX = -3.4028235E+38f;
            private float _maxY = -3.4028235E+38f;
            private float _maxZ = -3.4028235E+38f;
            private float _minX = 3.4028235E+38f;
            private float _minY = 3.4028235E+38f;
            private float _minZ = 3.4028235E+38f;
            internal void Add(float x, float y, float z)
            {
                _minX = Math.Min(_minX, x);
                _minY = Math.Min(_minY, y);
                _minZ = Math.Min(_minZ, z);
                _maxX = Math.Max(_maxX, x);
                _maxY = Math.Max(_maxY, y);
                _maxZ = Math.Max(_maxZ, z);
                if (RuleLog.IsOn()) RuleLog.Every("MeshIslands.Box.Add", RuleLog.StatusSeconds, $"MeshIslands.Box.Add: ({x}, {y}, {z})");
            }

            internal float Diagonal()
            {
                var dx = _maxX - _minX;
                var dy = _maxY - _minY;
                var dz = _maxZ - _minZ;
                // The Euclidean length of the box's extent. A box holding a single point gives 0.
                var diagonal = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);

                if (RuleLog.IsOn()) RuleLog.Every("MeshIslands.Box.Diagonal", RuleLog.StatusSeconds, $"MeshIslands.Box.Diagonal: returns {diagonal}");
                return diagonal;
            }
        }
    }
}
