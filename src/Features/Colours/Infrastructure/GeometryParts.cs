/*
 * Turns a chest whose one material is listed in Parts into a two-part chest. Apply checks the
 * renderer through CanSplit, gets a two-submesh copy of its mesh from SplitOf, and pairs that copy
 * with the original material and a decoration copy from PartMaterialOf. SplitOf builds each copy
 * once per source mesh: MeshIslands picks the decoration triangles, which move to submesh 1, and
 * the rest stay in submesh 0. PartName later recognises the decoration material by its key. Split
 * meshes, decoration materials and unsplittable meshes sit in static caches shared by all chests
 * until Clear destroys and forgets them.
 */
using System.Collections.Generic;
using ChestDecor.Core;
using ChestDecor.Features.Colours.Domain;
using KydlCore.Common;
using UnityEngine;

namespace ChestDecor.Features.Colours.Infrastructure
{
    /// <summary>Splits the mesh of a listed chest into a body sub-mesh and a decoration sub-mesh,
    /// each with its own material, so the two parts can be coloured apart.</summary>
    internal static class GeometryParts
    {
        /// <summary>Chest material keys mapped to the name of their decoration part.</summary>
        private static readonly Dictionary<string, string> Parts =
            new Dictionary<string, string>(System.StringComparer.Ordinal)
            {
                { "graustenchest_mat", "Skulls" }
            };
        private const float MaxDiagonalShare = 0.35f; // see MeshIslands.
        /// <summary>
        /// Appended to the names of both the split mesh and the decoration material; PartName looks
        /// for a key equal to a listed key plus this suffix.
        /// </summary>
        private const string PartSuffix = " decor";
        private const int TriangleCorners = 3;
        private const int LastCorner = 2;
        private const int BodySubMesh = 0;
        private const int DecorSubMesh = 1;

        /// <summary>The decoration part name of a split chest's decoration material, or null when
        /// the material is not one.</summary>
        internal static string PartName(Material m)
        {
            string part = null;
            if (m != null)
            {
                string key = ChestPartScanner.KeyOf(m);
                // A body material's own key equals a listed key without the suffix, so it never
                // matches; only a decoration material yields a part name.
                foreach (var entry in Parts)
                    if (key == entry.Key + PartSuffix) part = entry.Value;
            }

            if (RuleLog.IsOn()) ModLog.Every("GeometryParts.PartName", RuleLog.StatusSeconds,
                $"GeometryParts.PartName: returns {part ?? "<none>"} - material={m}");
            return part;
        }

        /// <summary>Splits the renderer's mesh - one material, listed, not split yet - into body and
        /// decoration meshes, one per material. Returns false when the chest does not qualify or the
        /// mesh has no decoration pieces - the chest then keeps one part.</summary>
        internal static bool Apply(Renderer r)
        {
            // Only a MeshRenderer takes its geometry from a MeshFilter; any other renderer gets
            // null here and fails CanSplit.
            MeshFilter filter = r is MeshRenderer ? r.GetComponent<MeshFilter>() : null;
            var mats = r.sharedMaterials;

            if (!CanSplit(filter, mats))
            {
                // A renderer that no longer qualifies but holds two materials, the second a
                // decoration one, was split before, so it still counts as two-part.
                bool already = mats.Length == 2 && PartName(mats[DecorSubMesh]) != null;
                if (RuleLog.IsOn()) ModLog.Every("GeometryParts.Apply", RuleLog.StatusSeconds,
                    $"GeometryParts.Apply: returns {already} - '{r.name}' not listed or already split");
                return already;
            }

            Mesh split = SplitOf(filter.sharedMesh);
            if (split == null) { ModLog.Verbose("GeometryParts.Apply: returns false - the mesh of '" + r.name + "' has no decoration pieces"); return false; }

            filter.sharedMesh = split;
            // Material index matches submesh index: the original material draws the body triangles
            // and its decoration copy draws the decoration triangles.
            r.sharedMaterials = new[] { mats[BodySubMesh], PartMaterialOf(mats[BodySubMesh]) };
            ModLog.Verbose("GeometryParts.Apply: returns true - '" + r.name + "' split, mesh '" + split.name + "'");
            return true;
        }

        private static bool CanSplit(MeshFilter filter, Material[] mats)
        {
            bool hasMesh = filter != null && filter.sharedMesh != null;
            // Exactly one material is required, so a renderer that already has its two materials
            // fails here and is not split again.
            bool oneKnown = mats.Length == 1 && mats[BodySubMesh] != null;
            bool canSplit = hasMesh && oneKnown
                         && Parts.ContainsKey(ChestPartScanner.KeyOf(mats[BodySubMesh]));

            if (RuleLog.IsOn()) ModLog.Every("GeometryParts.CanSplit", RuleLog.StatusSeconds,
                $"GeometryParts.CanSplit: returns {canSplit} - mesh {hasMesh}, one material {oneKnown}");
            return canSplit;
        }

        /// <summary>The cached two-part mesh of each split chest mesh - body triangles, then the
        /// decoration pieces.</summary>
        private static readonly Dictionary<int, Mesh> SplitMeshes = new Dictionary<int, Mesh>();
        /// <summary>The decoration material made from each chest material.</summary>
        private static readonly Dictionary<int, Material> PartMaterials = new Dictionary<int, Material>();
        /// <summary>Meshes known unsplittable, so they are not read again.</summary>
        private static readonly HashSet<int> Unsplittable = new HashSet<int>();

        private static Mesh SplitOf(Mesh source)
        {
            // Keyed by instance ID, so every chest sharing one source mesh gets the same split
            // copy.
            int key = source.GetInstanceID();
            if (SplitMeshes.TryGetValue(key, out Mesh cached) || Unsplittable.Contains(key))
            {
                // On an Unsplittable hit, TryGetValue has left cached null, so null comes back
                // without reading the mesh again.
                ModLog.Verbose($"GeometryParts.SplitOf: returns the cached result ({cached != null}) for '{source.name}'");
                return cached;
            }

            Mesh result = null;
            // A UnityException while building is logged and leaves result null, so the mesh is
            // marked unsplittable like one with no decoration.
            try { result = Build(source); }
            catch (UnityException e)
            {
                ModLog.Warn($"GeometryParts.SplitOf: {e.GetType().FullName}: {e.Message} " +
                    $"while reading mesh '{source.name}' (readable {source.isReadable}) - the chest keeps one part");
            }

            if (result == null) Unsplittable.Add(key); else SplitMeshes[key] = result;
            ModLog.Verbose("GeometryParts.SplitOf: returns " + (result != null ? result.name : "<none>")
                + " for '" + source.name + "'");
            return result;
        }

        private static Mesh Build(Mesh source)
        {
            // Vertex and triangle data can only be read from a readable mesh, and only a
            // single-submesh mesh is split.
            if (!source.isReadable || source.subMeshCount != 1)
            {
                ModLog.Verbose($"GeometryParts.Build: returns null - '{source.name}' readable {source.isReadable}, " +
                    $"submeshes {source.subMeshCount}");
                return null;
            }

            Vector3[] vertices = source.vertices;
            int[] triangles = source.triangles;
            var xs = new float[vertices.Length];
            var ys = new float[vertices.Length];
            var zs = new float[vertices.Length];
            for (int i = 0; i < vertices.Length; i++)
            {
                xs[i] = vertices[i].x; ys[i] = vertices[i].y; zs[i] = vertices[i].z;
            }
            // One flag per triangle, true for decoration; triangle t uses indices 3t to 3t+2 of
            // triangles.
            bool[] isPart = MeshIslands.SmallIslandTriangles(xs, ys, zs, triangles, MaxDiagonalShare);

            var body = new List<int>(triangles.Length);
            var part = new List<int>();
            for (int t = 0; t < isPart.Length; t++)
            {
                // Example: triangles {0,1,2, 2,3,0} with flags {false, true} give body {0,1,2} and
                // decoration {2,3,0}, each keeping its corner order and so its winding.
                var target = isPart[t] ? part : body;
                target.Add(triangles[t * TriangleCorners]);
                target.Add(triangles[t * TriangleCorners + 1]);
                target.Add(triangles[t * TriangleCorners + LastCorner]);
            }

            // With all triangles on one side there is nothing to split, so the chest keeps one
            // part.
            if (part.Count == 0 || body.Count == 0)
            {
                ModLog.Verbose($"GeometryParts.Build: returns null - '{source.name}' body " +
                    $"{body.Count / TriangleCorners}, decoration {part.Count / TriangleCorners} triangle(s)");
                return null;
            }

            Mesh split = Object.Instantiate(source); // every stream intact
            split.name = source.name + PartSuffix;
            // The count must be 2 before SetTriangles can fill submesh 1; vertices stay shared,
            // and only the index lists divide.
            split.subMeshCount = 2;
            split.SetTriangles(body, BodySubMesh);
            split.SetTriangles(part, DecorSubMesh);
            ModLog.Info($"Chest parts: mesh '{source.name}' split into body ({body.Count / TriangleCorners} " +
                $"triangles) and decoration ({part.Count / TriangleCorners} triangles)");
            return split;
        }

        private static Material PartMaterialOf(Material source)
        {
            int key = source.GetInstanceID();
            // One decoration material per body material, reused by every chest that shares it.
            if (!PartMaterials.TryGetValue(key, out Material part))
            {
                // Copying the body material keeps its shader and properties, so the two parts
                // start out identical and can then be coloured apart.
                part = new Material(source) { name = ChestPartScanner.StripInstance(source.name) + PartSuffix };
                PartMaterials[key] = part;
            }
            ModLog.Verbose("GeometryParts.PartMaterialOf: returns '" + part.name + "' for '" + source.name + "'");
            return part;
        }

        /// <summary>Destroys the split meshes and decoration materials and forgets the meshes
        /// known unsplittable.</summary>
        internal static void Clear()
        {
            int count = SplitMeshes.Count;
            // Runtime-created meshes and materials are Unity objects that need Destroy; clearing
            // the dictionaries alone would not free them.
            foreach (Mesh m in SplitMeshes.Values) Object.Destroy(m);
            foreach (Material p in PartMaterials.Values) Object.Destroy(p);
            SplitMeshes.Clear();
            PartMaterials.Clear();
            // Forgetting unsplittable meshes lets them be tried again on the next Apply.
            Unsplittable.Clear();
            ModLog.Verbose($"GeometryParts.Clear: {count} split mesh(es) dropped");
        }
    }
}
