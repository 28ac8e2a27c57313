/*
 * Scan walks every MeshRenderer and SkinnedMeshRenderer under a piece, including inactive ones,
 * and skips transforms that the caller's predicate marks as attachments. Each material with a
 * _Color property becomes a colourable slot, keyed by its normalised name. Materials that share a
 * key share one slot, so _slots holds distinct parts. _renderers keeps each renderer's original
 * shared materials beside an index-aligned key array. When splitting is on and ZoneMap finds two
 * regions in the material's _MainTex, two zone slots replace the single slot and the map is stored
 * under the material key. A text log is built only the first time a piece name is scanned with
 * logging on.
 */
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using KydlCore.Common;
using UnityEngine;

namespace ChestDecor
{
    /// <summary>
    /// Finds the colourable parts of a piece: one slot per distinct material on its renderers,
    /// attachments excluded.
    /// </summary>
    internal static class ChestPartScanner
    {
        /// <summary>
        /// Materials without this property are never paintable, and its value becomes the original
        /// colour of an unsplit slot.
        /// </summary>
        private const string TintProperty = "_Color";
        private const string MainTexProperty = "_MainTex";

        // Instantiate() fires once per placed copy, only the first logs.
        internal static readonly HashSet<string> ScanLogged = new HashSet<string>();

        /// <summary>
        /// Results are appended to the caller's lists and dictionary, which are not cleared here,
        /// so the final log's part count includes any slots already in _slots.
        /// </summary>
        internal static void Scan(
            GameObject root,
            System.Func<Transform, bool> isAttachment,
            List<ChestDecorator.Slot> _slots,
            List<ChestDecoratorRendererInfo> _renderers,
            Dictionary<string, ZoneMap> _zones)
        {
            // Dedups materials within this one call; for a split material it maps the material key
            // to the zone 0 slot, used only to recognise repeats.
            var byKey = new Dictionary<string, ChestDecorator.Slot>();
            // Every placed copy logs under the same name, e.g. "chest(Clone)" becomes "chest".
            string pieceName = root.name.Replace("(Clone)", "").Trim();
            StringBuilder log = null;
            // Add returns false for a name already logged, so log stays null and every log?. call
            // below does nothing.
            if (ModSettings.LogPartScan.Value && ScanLogged.Add(pieceName))
            {
                log = new StringBuilder();
            }

            Transform rootTransform = root.transform;
            int rendererCount = 0;
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(includeInactive: true))
            {
                if (isAttachment(r.transform))
                {
                    continue;
                }
                // TrailRenderer is not a MeshRenderer
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer))
                {
                    // Renderers of any other type go into neither list.
                    log?.AppendLine("  ignored " + r.GetType().Name + " '" + PathOf(r.transform, rootTransform) + "'");
                    continue;
                }

                // This array is stored as Original and the keys array matches it index for index;
                // entries left null in keys mark materials that are not painted.
                Material[] mats = r.sharedMaterials;
                // null = slot always shows its original colour.
                string[] keys = new string[mats.Length];
                bool paintable = false;
                // Counts every mesh renderer examined, including ones that end up with no
                // paintable material.
                rendererCount++;
                log?.AppendLine(string.Format("  {0} '{1}' mesh '{2}', {3} material slot(s)",
                    r.GetType().Name, PathOf(r.transform, rootTransform), MeshNameOf(r), mats.Length));

                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if (m == null)
                    {
                        log?.AppendLine(string.Format("    [{0}] <no material>", i));
                        continue;
                    }
                    if (!m.HasProperty(TintProperty))
                    {
                        log?.AppendLine(string.Format("    [{0}] '{1}' shader '{2}' -> SKIPPED (no {3} property)",
                            i, m.name, ShaderNameOf(m), TintProperty));
                        continue;
                    }

                    // Instanced copies of one material collapse to one key, e.g. "Wood_Dark
                    // (Instance)" gives "wood_dark", so they share a slot.
                    string key = KeyOf(m);
                    keys[i] = key;
                    paintable = true;

                    // Only the first material with a given key creates slots; later ones only
                    // record the key in keys.
                    bool added = !byKey.ContainsKey(key);
                    string how = "";
                    if (added)
                    {
                        ZoneMap zones = null;
                        if (ModSettings.SplitParts.Value)
                        {
                            // Returns null when there is no _MainTex, when it is not a Texture2D,
                            // or when no clear two-region split was found, which falls through to
                            // a single slot.
                            zones = ZoneMap.TryGetSplit(
                                m.HasProperty(MainTexProperty) ? m.GetTexture(MainTexProperty) : null);
                        }
                        if (zones != null)
                        {
                            // The zone map is filed under the plain material key, while the two
                            // slots use "key#0" and "key#1".
                            _zones[key] = zones;
                            how = " (texture split into 2 parts)";
                            for (int z = 0; z < 2; z++)
                            {
                                var zslot = new ChestDecorator.Slot
                                {
                                    Key = ZoneKey(key, z),
                                    DisplayName = PrettyName(m.name) + (z == 0 ? " (base)" : " (trim)"),
                                    OriginalColor = zones.Average[z]
                                };
                                // Only the RGB of the zone's average colour is kept; alpha is
                                // forced opaque.
                                zslot.OriginalColor.a = 1f;
                                _slots.Add(zslot);
                                if (z == 0)
                                {
                                    // Only zone 0 is entered, as the marker that this key has been
                                    // handled.
                                    byKey[key] = zslot;
                                }
                            }
                        }
                        else
                        {
                            var slot = new ChestDecorator.Slot
                            {
                                Key = key,
                                DisplayName = PrettyName(m.name),
                                OriginalColor = m.GetColor(TintProperty)
                            };
                            slot.OriginalColor.a = 1f;
                            byKey[key] = slot;
                            _slots.Add(slot);
                        }
                    }
                    log?.AppendLine(string.Format("    [{0}] '{1}' shader '{2}' {3} -> part '{4}'{5}",
                        i, m.name, ShaderNameOf(m), DescribeMainTex(m), key,
                        added ? how : " (already listed, shares this part)"));
                }

                // Renderers where no material index is paintable are not recorded at all.
                if (paintable)
                {
                    _renderers.Add(new ChestDecoratorRendererInfo
                    {
                        Renderer = r,
                        Original = mats,
                        Keys = keys
                    });
                }
            }

            if (log != null)
            {
                ModLog.Info(string.Format("Part scan of '{0}': {1} renderer(s), {2} part(s)\n{3}",
                    pieceName, rendererCount, _slots.Count, log.ToString().TrimEnd()));
            }
        }

        /// <summary>
        /// Builds a slash-separated path from just below root down to t, e.g. root/Lid/Hinge gives
        /// "Lid/Hinge"; the root name appears only when t is the root itself.
        /// </summary>
        internal static string PathOf(Transform t, Transform root)
        {
            if (t == root)
            {
                return t.name;
            }
            string path = t.name;
            for (Transform p = t.parent; p != null && p != root; p = p.parent)
            {
                path = p.name + "/" + path;
            }
            return path;
        }

        /// <summary>
        /// Skinned renderers carry their own mesh; other renderers use a sibling MeshFilter. "?" is
        /// returned when neither yields a mesh.
        /// </summary>
        internal static string MeshNameOf(Renderer r)
        {
            Mesh mesh = null;
            if (r is SkinnedMeshRenderer smr)
            {
                mesh = smr.sharedMesh;
            }
            else
            {
                MeshFilter mf = r.GetComponent<MeshFilter>();
                if (mf != null)
                {
                    mesh = mf.sharedMesh;
                }
            }
            return mesh != null ? mesh.name : "?";
        }

        internal static string ShaderNameOf(Material m)
        {
            return m.shader != null ? m.shader.name : "?";
        }

        /// <summary>
        /// Used only for the log line and reports a missing property, an empty slot, or the texture
        /// name and size.
        /// </summary>
        internal static string DescribeMainTex(Material m)
        {
            if (!m.HasProperty(MainTexProperty))
            {
                return "(no " + MainTexProperty + ")";
            }
            Texture tex = m.GetTexture(MainTexProperty);
            return tex != null ? "_MainTex '" + tex.name + "' " + tex.width + "x" + tex.height : "(" + MainTexProperty + " empty)";
        }

        // Key of one zone of a split material: "<materialKey>#<zone>".
        internal static string ZoneKey(string materialKey, int zone)
        {
            return materialKey + "#" + zone;
        }

        // Strip " (Instance)" suffixes left by instanced materials.
        internal static string StripInstance(string name)
        {
            // Repeated suffixes are all removed, e.g. "Iron (Instance) (Instance)" gives "Iron".
            while (name.EndsWith(" (Instance)", System.StringComparison.Ordinal))
            {
                name = name.Substring(0, name.Length - " (Instance)".Length);
            }
            return name.Trim();
        }

        internal static string KeyOf(Material m)
        {
            // Lower case, ';' and '=' become '_'.
            return StripInstance(m.name).ToLowerInvariant().Replace(';', '_').Replace('=', '_');
        }

        /// <summary>
        /// Underscores become spaces and the first letter is capitalised, e.g. "dark_wood
        /// (Instance)" gives "Dark wood". A name that is empty after trimming becomes "Part".
        /// </summary>
        internal static string PrettyName(string materialName)
        {
            string pretty = StripInstance(materialName).Replace('_', ' ').Trim();
            return pretty.Length > 0 ? char.ToUpperInvariant(pretty[0]) + pretty.Substring(1) : "Part";
        }
    }
}
