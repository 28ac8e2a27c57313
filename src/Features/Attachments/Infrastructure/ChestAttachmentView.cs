/*
 * Keeps the models of items attached to one chest in step with a list of attachments, and measures
 * the chest itself. ShowAttachments filters the list, then walks it by index: it reuses, rebuilds
 * or adds one holder per entry under a single container made on first need, and then destroys any
 * holder past the list's end. _attachHolders and _attachPrefabs stay index-aligned throughout.
 * LocalBounds measures only the chest's own meshes, leaving out anything under the container, and
 * caches that box. CreateDefault combines the box with ExtentOf to size a new attachment and seat
 * it on the chest's top.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using KydlCore.Common;
using ChestDecor.Core;
using ChestDecor.Features.Decoration.Infrastructure;

namespace ChestDecor.Features.Attachments.Infrastructure
{
    // The attached items on a chest: where the chest's own meshes end, the
    // natural place for anything added.
    internal sealed class ChestAttachmentView
    {
        /// <summary>
        /// Supplies ModelRoot, the transform under which the chest is measured and the attachment
        /// container is parented.
        /// </summary>
        private readonly ChestDecorator _owner;
        /// <summary>
        /// Null until EnsureAttachRoot first runs; while it is null, IsAttachment returns false for
        /// every transform.
        /// </summary>
        private Transform _attachRoot;                       // container for attached items
        /// <summary>
        /// Entry i can be null when its prefab could not be built; ShowAt then retries the build on
        /// its next call.
        /// </summary>
        private readonly List<Transform> _attachHolders = new List<Transform>();  // one per shown item, in order
        private readonly List<string> _attachPrefabs = new List<string>();        // prefab each holder shows
        private readonly List<ChestAttachment> _showBuffer = new List<ChestAttachment>();  // attachments shown this time
        /// <summary>
        /// Only the LocalBounds getter sets this, so the chest is measured once per view and later
        /// changes to its meshes are not seen.
        /// </summary>
        private Bounds? _localBounds;                        // cached chest measurement

        internal ChestAttachmentView(ChestDecorator owner)
        {
            if (RuleLog.IsOn()) ModLog.Every("ChestAttachmentView.ChestAttachmentView", RuleLog.StatusSeconds,
                $"ChestAttachmentView.ChestAttachmentView(owner={owner})");
            _owner = owner;
        }

        // The chest's own envelope, ignoring everything we add.
        internal Bounds LocalBounds
        {
            get
            {
                if (_localBounds.HasValue) return _localBounds.Value;
                Bounds b = MeasureLocalBounds();
                _localBounds = b;
                return b;
            }
        }

        /// <summary>
        /// Builds the chest's box in ModelRoot's local space. Each of the 8 corners of every chest
        /// mesh's own bounds is carried from the renderer's local space, through world space, into
        /// root space, and the box grows to enclose each one. A rotated part therefore contributes
        /// the box around its rotated corners rather than its axis-aligned local box.
        /// </summary>
        private Bounds MeasureLocalBounds()
        {
            Transform root = _owner.ModelRoot;
            Matrix4x4 worldToRoot = root.worldToLocalMatrix;
            bool found = false;
            Bounds result = new Bounds(Vector3.zero, Vector3.zero);
            // Passing false leaves out renderers on inactive objects.
            foreach (MeshRenderer r in root.GetComponentsInChildren<MeshRenderer>(false))
            {
                Mesh m = ChestMesh(r);
                // A null mesh fails the loop condition at once, so that renderer adds nothing.
                for (int i = 0; m != null && i < 8; i++)
                {
                    Vector3 p = (worldToRoot * r.transform.localToWorldMatrix)
                        .MultiplyPoint3x4(AttachVisuals.Corner(m.bounds, i));
                    // The first corner seeds a zero-size box at itself; growing the initial zero
                    // box would wrongly pull the root's origin into the measurement.
                    result = found ? Grown(result, p) : new Bounds(p, Vector3.zero);
                    found = true;
                }
            }
            // With no measurable mesh, a fixed default box is returned so callers get a non-zero
            // size rather than an empty box.
            Bounds b = found ? result : new Bounds(new Vector3(0f, 0.4f, 0f), new Vector3(1f, 0.8f, 0.7f));
            ModLog.Verbose($"ChestAttachmentView.MeasureLocalBounds: returns {b} - measured {found}");
            return b;
        }

        // A renderable, active mesh of the chest itself - no effects, no clutter.
        private Mesh ChestMesh(MeshRenderer r)
        {
            // Disabled renderers and anything under the attachment container are skipped, so
            // attached items do not enlarge the chest's measurement.
            bool part = r != null && r.enabled && !IsAttachment(r.transform);
            MeshFilter filter = part ? r.GetComponent<MeshFilter>() : null;
            Mesh mesh = filter != null ? filter.sharedMesh : null;
            if (RuleLog.IsOn()) ModLog.Every("ChestAttachmentView.ChestMesh", RuleLog.StatusSeconds,
                $"ChestAttachmentView.ChestMesh: returns {(mesh != null ? mesh.name : "null")} - part {part}");
            return mesh;
        }

        /// <summary>
        /// Bounds is a struct, so Encapsulate changes this copy and the grown copy is returned.
        /// </summary>
        private static Bounds Grown(Bounds bounds, Vector3 p)
        {
            bounds.Encapsulate(p);
            if (RuleLog.IsOn()) ModLog.Every("ChestAttachmentView.Grown", RuleLog.StatusSeconds,
                $"ChestAttachmentView.Grown: returns {bounds}");
            return bounds;
        }

        // True for anything on an attached item's own model, so measuring the
        // chest leaves it out.
        internal bool IsAttachment(Transform t)
        {
            // IsChildOf is also true for the container itself, not only for its descendants.
            bool result = _attachRoot != null && t != null && t.IsChildOf(_attachRoot);
            if (RuleLog.IsOn()) ModLog.Every("ChestAttachmentView.IsAttachment:95", RuleLog.StatusSeconds,
                $"ChestAttachmentView.IsAttachment: returns {result}");
            return result;
        }

        // Every requested attachment, in list order - the chest decides what
        // it may carry, the view shows it.
        internal void ShowAttachments(IList<ChestAttachment> list)
        {
            if (RuleLog.IsOn()) ModLog.Every("ChestAttachmentView.ShowAttachments", RuleLog.StatusSeconds,
                $"ChestAttachmentView.ShowAttachments(list={list})");
            // Example: holders show A, B, C and the new list is A, D. Slot 0 keeps A's holder and
            // is only re-placed, slot 1 is rebuilt for D, and TrimHolders destroys C.
            FillShowBuffer(list);
            // Nothing to show and nothing shown: returning here means a chest without attachments
            // never gets a container.
            if (_showBuffer.Count == 0 && _attachHolders.Count == 0)
            {
                if (RuleLog.IsOn()) ModLog.Every("ChestAttachmentView.ShowAttachments:43", RuleLog.StatusSeconds,
                    $"ChestAttachmentView.ShowAttachments: returns - inputs (list={list})");
                return;
            }
            // The container must exist before BuildHolder parents new models to it.
            EnsureAttachRoot();
            for (int i = 0; i < _showBuffer.Count; i++) ShowAt(i, _showBuffer[i]);
            TrimHolders(_showBuffer.Count);
        }

        // Only the attachments that can be shown, capped at the hard maximum.
        private void FillShowBuffer(IList<ChestAttachment> list)
        {
            // Null entries and entries without a prefab are dropped before the cap applies, so the
            // cap counts only showable entries.
            _showBuffer.Clear();
            if (list != null) _showBuffer.AddRange(
                list.Where(a => a != null && !string.IsNullOrEmpty(a.Prefab))
                    .Take(ChestDecorator.HardMaxAttachments));
            ModLog.Verbose($"ChestAttachmentView.FillShowBuffer: {_showBuffer.Count} of {(list != null ? list.Count : 0)} shown");
        }

        // Fills position i with attachment a, reusing the holder that is
        // already there whenever the prefab is unchanged.
        private void ShowAt(int i, ChestAttachment a)
        {
            // A new slot is appended to both lists together, which keeps holder i and prefab i
            // aligned.
            if (i >= _attachHolders.Count)
            {
                _attachHolders.Add(BuildHolder(a));
                _attachPrefabs.Add(a.Prefab);
            }
            else if (_attachPrefabs[i] != a.Prefab || _attachHolders[i] == null)
            {
                // Rebuilds on a prefab change, and also when the stored holder is null because an
                // earlier build failed or Unity destroyed it.
                DestroyHolder(i);
                _attachHolders[i] = BuildHolder(a);
                _attachPrefabs[i] = a.Prefab;
            }
            // Placement runs for reused holders too, so position, rotation and size changes apply
            // without a rebuild.
            PlaceHolder(_attachHolders[i], a);
            if (RuleLog.IsOn()) ModLog.Every("ChestAttachmentView.ShowAt", RuleLog.StatusSeconds,
                $"ChestAttachmentView.ShowAt: holder {i} shows {a.Prefab}");
        }

        // Removes whatever is left after the first count entries.
        private void TrimHolders(int count)
        {
            int before = _attachHolders.Count;
            // Removing from the end keeps the indices of the remaining slots valid.
            while (_attachHolders.Count > count)
            {
                int last = _attachHolders.Count - 1;
                DestroyHolder(last);
                _attachHolders.RemoveAt(last);
                _attachPrefabs.RemoveAt(last);
            }
            ModLog.Verbose(
                $"ChestAttachmentView.TrimHolders: {before} -> {_attachHolders.Count} holder(s)");
        }

        // Tears down one attachment's model.
        private void DestroyHolder(int i)
        {
            Transform h = _attachHolders[i];
            // Unity's Destroy is deferred to the end of the frame; the slot entry is removed or
            // replaced by the caller right after.
            if (h != null) UnityEngine.Object.Destroy(h.gameObject);
            ModLog.Verbose(
                $"ChestAttachmentView.DestroyHolder: slot {i}, had a model {h != null}");
        }

        // Creates the empty holder for all attachments the first time any are needed.
        private void EnsureAttachRoot()
        {
            if (RuleLog.IsOn()) ModLog.Every("ChestAttachmentView.EnsureAttachRoot", RuleLog.StatusSeconds,
                $"ChestAttachmentView.EnsureAttachRoot: root exists={_attachRoot != null}");
            if (_attachRoot != null)
            {
                if (RuleLog.IsOn()) ModLog.Every("ChestAttachmentView.EnsureAttachRoot:77", RuleLog.StatusSeconds,
                    "ChestAttachmentView.EnsureAttachRoot: returns - when _attachRoot != null: " +
                    $"_attachRoot={_attachRoot}");
                return;
            }
            var go = new GameObject("ChestDecor_Attachments");
            go.layer = _owner.ModelRoot.gameObject.layer;
            // Passing false puts the container at ModelRoot's origin with no local rotation or
            // scale, so attachment positions are in the chest's local space.
            go.transform.SetParent(_owner.ModelRoot, false);
            _attachRoot = go.transform;
        }

        // Makes the holder for one attachment: its model at its own position,
        // rotation and size, or an empty holder when its prefab is not there.
        private Transform BuildHolder(ChestAttachment a)
        {
            if (RuleLog.IsOn()) ModLog.Every("ChestAttachmentView.BuildHolder", RuleLog.StatusSeconds,
                $"ChestAttachmentView.BuildHolder(a={a})");
            GameObject prefab = AttachCatalog.ResolvePrefab(a.Prefab);
            // The model is looked up only when the prefab resolved, so model is never null when
            // model.Valid is read below.
            AttachVisualModel model = prefab != null ? AttachVisuals.GetModel(prefab) : null;
            Transform result = null;
            // A missing prefab, or one with nothing to show, leaves result null; ShowAt still
            // stores it so the slot keeps its index.
            if (prefab == null) LogMissingOnce(a.Prefab, "was not found (removed mod or renamed prefab?)");
            else if (!model.Valid) LogMissingOnce(a.Prefab, "has no model that can be shown");
            else result = AttachVisuals.Build(model, a.Prefab, _attachRoot, _attachRoot.gameObject.layer);
            if (RuleLog.IsOn()) ModLog.Every("ChestAttachmentView.BuildHolder:end", RuleLog.StatusSeconds,
                $"ChestAttachmentView.BuildHolder: returns {result} - {a.Prefab}");
            return result;
        }

        // Reports a prefab we cannot show, once.
        private static void LogMissingOnce(string prefab, string problem)
        {
            // HashSet.Add returns false for a name already seen, and the set is static, so each
            // prefab warns once for the life of the process however many chests use it.
            if (MissingLogged.Add(prefab)) ModLog.Warn($"Attached item '{prefab}' {problem}; it is skipped.");
        }
        private static readonly HashSet<string> MissingLogged = new HashSet<string>();

        // Puts an attachment's holder at its own position, rotation and size.
        private static void PlaceHolder(Transform holder, ChestAttachment a)
        {
            if (RuleLog.IsOn()) ModLog.Every("ChestAttachmentView.PlaceHolder", RuleLog.StatusSeconds,
                $"ChestAttachmentView.PlaceHolder(holder={holder}, a={a})");
            if (holder == null)
            {
                if (RuleLog.IsOn()) ModLog.Every("ChestAttachmentView.PlaceHolder:114", RuleLog.StatusSeconds,
                    $"ChestAttachmentView.PlaceHolder: returns - inputs (holder={holder}, a={a})");
                return;
            }
            holder.localPosition = a.Position;
            holder.localRotation = Quaternion.Euler(a.Euler);
            // Scale is clamped to 0.05–2, the same range ExtentOf uses, so the measured box
            // matches the model as shown.
            holder.localScale = Vector3.one * Mathf.Clamp(a.Scale, ChestAttachment.MinScale, ChestAttachment.MaxScale);
        }

        // The box one attachment occupies: its own model at its own scale,
        // rotated into place, still in the chest's local space.
        internal Bounds ExtentOf(ChestAttachment a)
        {
            // Returns a zero box at the origin when the attachment, its prefab or its model is
            // missing, so such an entry takes up no room. The box is around the holder's own
            // origin and does not include a.Position.
            if (RuleLog.IsOn()) ModLog.Every("ChestAttachmentView.ExtentOf", RuleLog.StatusSeconds,
                $"ChestAttachmentView.ExtentOf(a={a})");
            Bounds r;
            if (a == null) { r = new Bounds(Vector3.zero, Vector3.zero); if (RuleLog.IsOn()) ModLog.Every("ChestAttachmentView.ExtentOf:171", RuleLog.StatusSeconds, $"ChestAttachmentView.ExtentOf: returns {r}"); return r; }
            var prefab = AttachCatalog.ResolvePrefab(a.Prefab);
            if (prefab == null) { r = new Bounds(Vector3.zero, Vector3.zero); if (RuleLog.IsOn()) ModLog.Every("ChestAttachmentView.ExtentOf:174", RuleLog.StatusSeconds, $"ChestAttachmentView.ExtentOf: returns {r}"); return r; }
            var model = AttachVisuals.GetModel(prefab);
            if (!model.Valid) { r = new Bounds(Vector3.zero, Vector3.zero); if (RuleLog.IsOn()) ModLog.Every("ChestAttachmentView.ExtentOf:177", RuleLog.StatusSeconds, $"ChestAttachmentView.ExtentOf: returns {r}"); return r; }
            float scale = Mathf.Clamp(a.Scale, ChestAttachment.MinScale, ChestAttachment.MaxScale);
            Bounds result = model.ExtentAround(Quaternion.Euler(a.Euler), scale);
            if (RuleLog.IsOn()) ModLog.Every("ChestAttachmentView.ExtentOf:181", RuleLog.StatusSeconds,
                $"ChestAttachmentView.ExtentOf: returns {result}");
            return result;
        }
        // A default spot and size for an attachment: on top of the chest,
        // spread along its width by index, kept within the placement limit.
        internal ChestAttachment CreateDefault(string prefab, int index)
        {
            // Scale example: a chest 1.0 wide and 0.7 deep gives targetWidth max(0.25, 0.7×0.55) =
            // 0.385. A model whose largest side is 0.5 gets 0.77. A model of 0.2 would get 1.925,
            // which is capped to 1, so small models are never enlarged. The 0.01 floor on maxDim
            // prevents division by zero.
            var a = new ChestAttachment { Prefab = prefab };
            var chestBounds = LocalBounds;
            // Assumed model size when the prefab or its model is unavailable.
            var proto = new Vector3(0.3f, 0.3f, 0.3f);
            var metaPrefab = AttachCatalog.ResolvePrefab(prefab);
            if (metaPrefab != null) { var pm = AttachVisuals.GetModel(metaPrefab); if (pm.Valid) proto = pm.Bounds.size; }
            float maxDim = Mathf.Max(proto.x, Mathf.Max(proto.y, Mathf.Max(proto.z, 0.01f)));
            float targetWidth = Mathf.Max(0.25f, Mathf.Min(chestBounds.size.x, chestBounds.size.z) * 0.55f);
            float mscale = Mathf.Clamp(Mathf.Min(1f, targetWidth / maxDim), ChestAttachment.MinScale, 1f);
            a.Scale = mscale;
            int maxAttach = Features.Decoration.Infrastructure.ChestDecorator.MaxAttachments;
            // Spreads slots evenly across the chest's width around its centre. For example, with 3
            // slots on a chest 1.0 wide, indices 0, 1 and 2 get offsets −0.333, 0 and +0.333.
            float offX = (index - (maxAttach - 1) * 0.5f) * (chestBounds.size.x / maxAttach);
            a.Euler = Vector3.zero;
            // Euler is set to zero before measuring, so the extent matches an unrotated model.
            var extent = ExtentOf(a);
            var proposed = new Vector3(
                chestBounds.center.x + offX,
                chestBounds.max.y - extent.min.y,
                chestBounds.center.z);
            // PlacementLimits.Clamp may move the proposed spot; the log below notes when it
            // differs.
            a.Position = PlacementLimits.Clamp(proposed, chestBounds);
            ModLog.Verbose("ChestAttachmentView: default spot for '" + prefab + "' at " + a.Position.ToString("F3") +
                ", size " + mscale.ToString("0.00") +
                (a.Position == proposed ? "" : " (lowered from " + proposed.ToString("F3") + " by the placement limit)"));
            if (RuleLog.IsOn()) ModLog.Every("ChestAttachmentView.CreateDefault:217", RuleLog.StatusSeconds,
                $"ChestAttachmentView.CreateDefault: returns {a}");
            return a;
        }
    }
}
