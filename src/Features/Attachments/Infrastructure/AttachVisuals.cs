/*
 * The model of a prefab that is shown on a chest: the enabled mesh renderers of the prefab that
 * draw more than shadows and lie under no "attach" point (the pose an item takes in a hand).
 * GetModel measures them once per prefab; Build copies their meshes and materials under a parent.
 */
using System.Collections.Generic;
using ChestDecor.Core;
using KydlCore.Common;
using UnityEngine;

namespace ChestDecor.Features.Attachments.Infrastructure
{
    internal sealed class AttachVisualModel
    {
        internal readonly List<(Mesh Mesh, Material[] Materials, Vector3 Position, Quaternion Rotation, Vector3 Scale)> Parts =
            new List<(Mesh, Material[], Vector3, Quaternion, Vector3)>();

        internal bool Valid => Parts.Count > 0;

        /// <summary>The parts' box in the prefab root's space.</summary>
        internal Bounds Bounds { get; set; }

        /// <summary>The box around the model's bounds turned by rotation and scaled evenly.</summary>
        internal Bounds ExtentAround(Quaternion rotation, float scale)
        {
            var result = new Bounds(rotation * (Bounds.center * scale), Vector3.zero);
            for (int i = 0; i < 8; i++) result.Encapsulate(rotation * (AttachVisuals.Corner(Bounds, i) * scale));
            return result;
        }
    }

    internal static class AttachVisuals
    {
        private static readonly Dictionary<GameObject, AttachVisualModel> Cache = new Dictionary<GameObject, AttachVisualModel>();

        internal static AttachVisualModel GetModel(GameObject prefab)
        {
            var model = new AttachVisualModel();
            if (prefab == null) return model;
            if (Cache.TryGetValue(prefab, out var cached)) return cached;
            Transform root = prefab.transform;
            bool found = false;
            var box = new Bounds(Vector3.zero, Vector3.zero);
            foreach (MeshRenderer r in prefab.GetComponentsInChildren<MeshRenderer>(false))
            {
                var filter = r.GetComponent<MeshFilter>();
                if (!r.enabled || filter == null || filter.sharedMesh == null || AttachVisualWalk.UnderAttach(r.transform, root)
                    || r.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly) continue;
                Transform t = r.transform;
                Vector3 rootScale = root.lossyScale, scale = t.lossyScale;
                model.Parts.Add((filter.sharedMesh, r.sharedMaterials, root.InverseTransformPoint(t.position),
                    Quaternion.Inverse(root.rotation) * t.rotation,
                    new Vector3(scale.x / rootScale.x, scale.y / rootScale.y, scale.z / rootScale.z)));
                Matrix4x4 toRoot = root.worldToLocalMatrix * t.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = toRoot.MultiplyPoint3x4(Corner(filter.sharedMesh.bounds, i));
                    if (found) box.Encapsulate(p); else box = new Bounds(p, Vector3.zero);
                    found = true;
                }
            }
            model.Bounds = box;
            Cache[prefab] = model;
            if (RuleLog.IsOn()) ModLog.Every("AttachVisuals.GetModel", RuleLog.StatusSeconds, $"AttachVisuals.GetModel: {prefab.name} has {model.Parts.Count} part(s), bounds {box}");
            return model;
        }

        /// <summary>Copies the model's parts under parent in one holder named after the prefab.</summary>
        internal static Transform Build(AttachVisualModel model, string prefabName, Transform parent, int layer)
        {
            var holder = new GameObject("ChestDecor_" + prefabName) { layer = layer };
            holder.transform.SetParent(parent, false);
            foreach (var part in model.Parts)
            {
                var go = new GameObject(part.Mesh.name) { layer = layer };
                go.transform.SetParent(holder.transform, false);
                go.transform.localPosition = part.Position;
                go.transform.localRotation = part.Rotation;
                go.transform.localScale = part.Scale;
                go.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
                go.AddComponent<MeshRenderer>().sharedMaterials = part.Materials;
            }
            return holder.transform;
        }

        /// <summary>Corner i (0 to 7) of the box: bit 0 picks x, bit 1 y, bit 2 z.</summary>
        internal static Vector3 Corner(Bounds b, int i) =>
            new Vector3((i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z);

        internal static void ClearCache() => Cache.Clear();
    }

    internal static class AttachVisualWalk
    {
        /// <summary>Whether t lies under an "attach" point of root (the transform itself counts).</summary>
        internal static bool UnderAttach(Transform t, Transform root)
        {
            for (; t != null && t != root; t = t.parent)
                if (t.name.StartsWith("attach", System.StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
