/*
 * Builds and updates the clones of attached items under the storage model, and measures the model
 * and each attachment for placement. ShowAttachments keeps a holder list in step with the
 * attachment list by index, rebuilding a slot only when its prefab changed or its holder is
 * missing, and destroying surplus holders from the end. LocalBounds memoises the model's box
 * without attachment descendants, and CreateDefault combines it with ExtentOf to pick a starting
 * pose that PlacementLimits.Clamp then bounds. The owner's ModelRoot must be set before anything
 * is shown, since the attachment root is parented under it.
 */
using System.Collections.Generic;
using KydlCore;
using KydlCore.Common;
using UnityEngine;

namespace ChestDecor
{
    // The storage's attached-items layer and its metadata: placement bounds, extents, defaults.
    internal sealed class ChestAttachmentView
    {
        private readonly ChestDecorator _owner;
        private Transform _attachRoot;
        /// <summary>
        /// Parallel to _attachPrefabs index for index; a null entry is a slot whose prefab could
        /// not be built.
        /// </summary>
        private readonly List<Transform> _attachHolders = new List<Transform>();
        private readonly List<string> _attachPrefabs = new List<string>();
        /// <summary>
        /// Reused on every call; holds at most 8 entries, all with a non-null, non-empty prefab.
        /// </summary>
        private readonly List<ChestAttachment> _showBuffer = new List<ChestAttachment>();
        // Memo of LocalBounds: measured once, on first use.
        private Bounds? _localBounds;

        internal ChestAttachmentView(ChestDecorator owner)
        {
            _owner = owner;
        }

        // An object counts as owned when it is an attached-piece descendant.
        internal bool IsAttachment(Transform t)
        {
            return _attachRoot != null && t != null && t.IsChildOf(_attachRoot);
        }

        /// <summary>
        /// Null entries and entries without a prefab are dropped before the cap of 8, so a slot
        /// index is the position among valid entries only.
        /// </summary>
        internal void ShowAttachments(IList<ChestAttachment> list)
        {
            _showBuffer.Clear();
            if (list != null)
                foreach (ChestAttachment a in list)
                    if (a != null && !string.IsNullOrEmpty(a.Prefab)) { if (_showBuffer.Count >= 8) break; _showBuffer.Add(a); }

            // Nothing to show and nothing to clear: returns before creating a root, so storages
            // without attachments get no extra object.
            if (_showBuffer.Count == 0 && _attachHolders.Count == 0) return;
            EnsureAttachRoot();

            for (int i = 0; i < _showBuffer.Count; i++)
            {
                ChestAttachment a = _showBuffer[i];
                if (i >= _attachHolders.Count)
                {
                    _attachHolders.Add(BuildHolder(a));
                    _attachPrefabs.Add(a.Prefab);
                }
                else if (_attachPrefabs[i] != a.Prefab || _attachHolders[i] == null)
                {
                    if (_attachHolders[i] != null) Object.Destroy(_attachHolders[i].gameObject);
                    _attachHolders[i] = BuildHolder(a);
                    _attachPrefabs[i] = a.Prefab;
                }
                // The pose is reapplied even to a reused holder, so a moved or rescaled attachment
                // updates without a rebuild.
                PlaceHolder(_attachHolders[i], a);
            }
            // Surplus holders are removed from the end, keeping both lists aligned with the shown
            // entries.
            while (_attachHolders.Count > _showBuffer.Count)
            {
                int last = _attachHolders.Count - 1;
                if (_attachHolders[last] != null) Object.Destroy(_attachHolders[last].gameObject);
                _attachHolders.RemoveAt(last);
                _attachPrefabs.RemoveAt(last);
            }
        }

        private void EnsureAttachRoot()
        {
            if (_attachRoot != null) return;
            var go = new GameObject("ChestDecor_Attachments");
            go.layer = _owner.ModelRoot.gameObject.layer;   // same layer as the storage clone
            go.transform.SetParent(_owner.ModelRoot, false);
            _attachRoot = go.transform;
        }

        private Transform BuildHolder(ChestAttachment a)
        {
            GameObject src = AttachCatalog.ResolvePrefab(a.Prefab);
            if (src == null)
            {
                LogMissingOnce(a.Prefab, "was not found (removed mod or renamed prefab?)");
                return null;
            }
            // The visual model is taken from AttachVisuals and cloned under the attachment root.
            AttachVisualModel model = AttachVisuals.GetModel(src);
            if (!model.Valid)
            {
                LogMissingOnce(a.Prefab, "has no model that can be shown");
                return null;
            }
            return AttachVisuals.Build(model, a.Prefab, _attachRoot, _attachRoot.gameObject.layer);
        }

        /// <summary>
        /// Static, so shared by every view: each prefab name is warned about only once.
        /// </summary>
        private static readonly HashSet<string> MissingLogged = new HashSet<string>();

        private static void LogMissingOnce(string prefab, string problem)
        {
            if (MissingLogged.Add(prefab))
                ModLog.Warn("Attached item '" + prefab + "' " + problem + "; it is skipped.");
        }

        private static void PlaceHolder(Transform holder, ChestAttachment a)
        {
            if (holder == null) return;
            holder.localPosition = a.Position;
            holder.localRotation = Quaternion.Euler(a.Euler);
            // Scale is clamped again here, so a value set in code outside Parse stays in range.
            holder.localScale = Vector3.one * Mathf.Clamp(a.Scale, ChestAttachment.MinScale, ChestAttachment.MaxScale);
        }

        // Bounds of the model in its own space, measured as one box and memoised.
        internal Bounds LocalBounds
        {
            get
            {
                // The memo is never reset; attachments do not affect it because ComputeLocalBounds
                // skips them.
                if (_localBounds.HasValue) return _localBounds.Value;
                var r = ComputeLocalBounds();
                _localBounds = r;
                return r;
            }
        }

        private Bounds ComputeLocalBounds()
        {
            // Attached pieces are skipped, so the box covers only the model itself.
            Transform root = _owner.ModelRoot;
            Matrix4x4 fromWorld = root.worldToLocalMatrix;
            bool any = false;
            Bounds result = new Bounds(Vector3.zero, Vector3.zero);
            // Passing false leaves out inactive objects.
            foreach (MeshRenderer r in root.GetComponentsInChildren<MeshRenderer>(false))
            {
                if (r == null || !r.enabled || IsAttachment(r.transform)) continue;
                MeshFilter f = r.GetComponent<MeshFilter>();
                if (f == null || f.sharedMesh == null) continue;
                Bounds lb = f.sharedMesh.bounds;
                // Maps mesh space into the model root's space; transforming all eight corners
                // keeps rotated or scaled child meshes inside the box.
                Matrix4x4 toRoot = fromWorld * r.transform.localToWorldMatrix;
                for (int c = 0; c < 8; c++)
                {
                    // Bits of c pick each corner's sign: c = 5 gives (+x, -y, +z).
                    Vector3 corner = lb.center + Vector3.Scale(lb.extents,
                        new Vector3((c & 1) == 0 ? -1f : 1f, (c & 2) == 0 ? -1f : 1f, (c & 4) == 0 ? -1f : 1f));
                    Vector3 p = toRoot.MultiplyPoint3x4(corner);
                    // The first corner seeds the box so the origin is not included by accident.
                    if (!any) { result = new Bounds(p, Vector3.zero); any = true; }
                    else result.Encapsulate(p);
                }
            }
            // No visible mesh: a fallback box 1 × 0.8 × 0.7 with its centre 0.4 above the root.
            if (!any) result = new Bounds(new Vector3(0f, 0.4f, 0f), new Vector3(1f, 0.8f, 0.7f));
            return result;
        }

        // True extent of one attachment, tilt and scale included. A piece can stick out wider than
        // the chest; confinement must use this, not the attacher's pose.
        internal Bounds ExtentOf(ChestAttachment a)
        {
            // An empty box at the origin stands for anything that cannot be resolved or shown.
            if (a == null) return new Bounds(Vector3.zero, Vector3.zero);
            GameObject src = AttachCatalog.ResolvePrefab(a.Prefab);
            if (src == null) return new Bounds(Vector3.zero, Vector3.zero);
            AttachVisualModel model = AttachVisuals.GetModel(src);
            if (!model.Valid) return new Bounds(Vector3.zero, Vector3.zero);
            float s = Mathf.Clamp(a.Scale, ChestAttachment.MinScale, ChestAttachment.MaxScale);
            return model.ExtentAround(Quaternion.Euler(a.Euler), s);
        }

        // Where a freshly created slot starts: upright and small enough that the pile shows at once.
        internal ChestAttachment CreateDefault(string prefab, int index)
        {
            var a = new ChestAttachment { Prefab = prefab };
            Bounds b = LocalBounds;
            Vector3 size = new Vector3(0.3f, 0.3f, 0.3f);
            GameObject src = AttachCatalog.ResolvePrefab(prefab);
            if (src != null)
            {
                AttachVisualModel m = AttachVisuals.GetModel(src);
                if (m.Valid) size = m.Bounds.size;
            }
            float big = Mathf.Max(size.x, Mathf.Max(size.y, Mathf.Max(size.z, 0.01f)));
            // Example: a 1.0 × 0.7 footprint gives target max(0.25, 0.385) = 0.385; a model whose
            // largest side is 1.2 then gets scale 0.32, while one of 0.2 stays at 1.
            float target = Mathf.Max(0.25f, Mathf.Min(b.size.x, b.size.z) * 0.55f);  // ~55% of the footprint
            float scale = Mathf.Clamp(Mathf.Min(1f, target / big), 0.05f, 1f);
            a.Scale = scale;
            // spread defaults along x so they don't overlap; the raw spot then goes through the same
            // limit the placement controller uses
            int maxAtt = _owner.MaxAttachments;
            // Centres the slots across the width: with 4 slots and width 1.0, indexes 0 to 3 get
            // offsets -0.375, -0.125, 0.125, 0.375.
            float xOffset = (index - (maxAtt - 1) * 0.5f) * (b.size.x / maxAtt);
            a.Euler = Vector3.zero;
            // rest point: the scaled shape's own bottom on the chest's top plane.
            Bounds ext = ExtentOf(a);
            // Subtracting the extent's bottom lifts the shape so its lowest point rests on the top
            // plane: top 0.8 and ext.min.y -0.1 give y = 0.9.
            Vector3 raw = new Vector3(b.center.x + xOffset, b.max.y - ext.min.y, b.center.z);
            a.Position = PlacementLimits.Clamp(raw, b);
            ModLog.Verbose("ChestAttachmentView: default spot for '" + prefab + "' at " + a.Position.ToString("F3") + ", size " + scale.ToString("0.00")
                + (a.Position == raw ? "" : " (lowered from " + raw.ToString("F3") + " by the placement limit)"));
            return a;
        }

    }
}
