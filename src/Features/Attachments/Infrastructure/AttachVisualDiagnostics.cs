/*
 * Logs as warnings, renderer by renderer under a prefab's root, why each one would be rejected as
 * a model renderer. LogModelDiagnostics lists every renderer and builds its path. It collects
 * rejection reasons in a fixed order: LOD skip, disabled, shadows-only, lying under an attachment,
 * then a missing mesh from DiagnoseMesh, then missing materials. A renderer with no reasons is
 * marked WOULD-BE-ACCEPTED. The skip set and lodInfo come from the caller and are only read.
 */
using System.Collections.Generic;
using KydlCore.Common;
using ChestDecor.Core;
using UnityEngine;

namespace ChestDecor.Features.Attachments.Infrastructure
{
    // Explains why a model yielded no usable renderer.
    internal static class AttachVisualDiagnostics
    {
        // Finds the renderer's mesh in whichever place its renderer type stores it, and
        // appends which one was missing when there is none.
        private static Mesh DiagnoseMesh(Renderer r, List<string> reasons)
        {
            Mesh mesh = null;
            string reason;

            // A MeshRenderer keeps its mesh on a MeshFilter on the same object. The reason is
            // chosen up front but is added only if the mesh turns out null.
            if (r is MeshRenderer)
            {
                MeshFilter filter = r.GetComponent<MeshFilter>();
                mesh = filter != null ? filter.sharedMesh : null;
                reason = filter == null ? "MeshRenderer-without-MeshFilter" : "MeshFilter.sharedMesh-null";
            }
            else if (r is SkinnedMeshRenderer smr)
            {
                mesh = smr.sharedMesh;
                reason = "SkinnedMeshRenderer.sharedMesh-null";
            }
            else
                reason = "renderer-type-not-supported-by-collector";

            if (mesh == null) reasons.Add(reason);
            ModLog.Verbose("AttachVisualDiagnostics.DiagnoseMesh: returns "
                      + $"{(mesh != null ? mesh.name : "null")} - {r.name}");
            return mesh;
        }

        // Warns, renderer by renderer, why a model is invalid.
        internal static void LogModelDiagnostics(GameObject prefab, Transform root,
            HashSet<Renderer> skip, LODGroup lodGroup, Dictionary<Renderer, string> lodInfo)
        {
            // Inactive children are included, and each log line shows activeSelf so they can be
            // told apart.
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            ModLog.Warn($"[ModelDiag] {prefab.name}: INVALID physical model; renderer count={renderers.Length}, "
                      + $"LODGroup={(lodGroup != null ? "yes" : "no")}, skippedByLOD={skip.Count}");

            foreach (Renderer r in renderers)
            {
                // A destroyed Unity object compares equal to null, so it is skipped.
                if (r == null) continue;
                string path = GetTransformPath(r.transform, root);
                List<string> reasons = RejectReasons(r, root, skip, lodInfo);
                Mesh mesh = DiagnoseMesh(r, reasons);
                Material[] materials = r.sharedMaterials;
                // A null material array and an empty one are both reported as having no materials.
                if (materials == null || materials.Length == 0) reasons.Add("no-materials");
                string status = reasons.Count == 0 ? "WOULD-BE-ACCEPTED" : string.Join(", ", reasons);
                ModLog.Warn($"[ModelDiag] {prefab.name}: {path} [{r.GetType().Name}] enabled={r.enabled} "
                          + $"active={r.gameObject.activeSelf} mesh={(mesh != null ? mesh.name : "<null>")} "
                          + $"materials={(materials == null ? "<null>" : materials.Length.ToString())} => {status}");
            }

            ModLog.Warn($"[ModelDiag] {prefab.name}: If no renderer is marked WOULD-BE-ACCEPTED, the reasons above "
                      + "explain the exclusion. Skinned meshes are only accepted in the final collector pass.");
        }

        // Why a renderer would be excluded: LOD skip, disabled, shadows-only, or lying under
        // an attachment.
        private static List<string> RejectReasons(Renderer r, Transform root,
            HashSet<Renderer> skip, Dictionary<Renderer, string> lodInfo)
        {
            var reasons = new List<string>();
            if (skip.Contains(r))
            {
                // The caller's LOD detail replaces the generic label when lodInfo has an entry for
                // this renderer.
                reasons.Add(lodInfo.TryGetValue(r, out string info) ? info : "LOD-skipped");
            }
            if (!r.enabled) reasons.Add("renderer-disabled");
            if (r.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly)
                reasons.Add("shadows-only");
            if (AttachVisualWalk.UnderAttach(r.transform, root)) reasons.Add("under-attach");
            ModLog.Verbose($"AttachVisualDiagnostics.RejectReasons: returns {reasons.Count} reason(s) - {r.name}");
            return reasons;
        }

        private static string GetTransformPath(Transform t, Transform root)
        {
            if (RuleLog.IsOn()) ModLog.Every("AttachVisualDiagnostics.GetTransformPath", RuleLog.StatusSeconds, $"AttachVisualDiagnostics.GetTransformPath(t={t}, root={root})");
            var parts = new List<string>();
            // Walks up through the parents and stops after adding the root. Example: root Chest
            // with a renderer on Chest/Lid/Mesh collects Mesh, Lid, Chest, which reverses to
            // "Chest/Lid/Mesh". A transform that is not under the root walks to the top of its
            // hierarchy.
            for (Transform current = t; current != null; current = current.parent)
            {
                parts.Add(current.name);
                if (current == root) break;
            }

            parts.Reverse();
            string path = string.Join("/", parts.ToArray());
            if (RuleLog.IsOn()) ModLog.Every("AttachVisualDiagnostics.GetTransformPath:181", RuleLog.StatusSeconds, $"AttachVisualDiagnostics.GetTransformPath: returns {path}");
            return path;
        }
    }
}
