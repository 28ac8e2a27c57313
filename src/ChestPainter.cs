using System.Collections.Generic;
using UnityEngine;

namespace ChestDecor
{
    /// <summary>
    /// The two ways paint gets onto a chest, and the material clones behind both. Zoned parts get a
    /// texture baked from their zone map and the zone colours; other parts get a tint over the original
    /// texture, or the neutral texture under the colour in full mode. Everything written onto a clone is
    /// recorded here, so the game's own materials can be put back and only what the mod made destroyed.
    /// </summary>
    internal sealed class ChestPainter
    {
        private readonly List<ChestDecoratorRendererInfo> _renderers;
        private readonly Dictionary<string, ZoneMap> _zones;

        // The clones this painter is holding, each keyed by what it was cloned from, so parts that share
        // one material share one clone. Gone as soon as the colours they were built to apply are gone.
        private readonly Dictionary<Material, Material> _clones = new Dictionary<Material, Material>();

        // One texture per original material, rebuilt in place as colours change and gone with the
        // clone that owns it.
        private readonly Dictionary<Material, Texture2D> _baked = new Dictionary<Material, Texture2D>();

        /// <summary>One pixel buffer shared by every bake.</summary>
        private static Color32[] _bakeBuffer;

        internal ChestPainter(List<ChestDecoratorRendererInfo> renderers, Dictionary<string, ZoneMap> zones)
        {
            _renderers = renderers;
            _zones = zones;
        }

        /// <summary>
        /// Puts onto each part of the chest the colour from the dictionary, keyed by part name or by
        /// ChestDecorator.ZoneKey, swaps the materials that are to be repainted and puts the originals
        /// back on every part that now has neither.
        /// </summary>
        internal void Paint(IDictionary<string, PartColor> colors)
        {
            var touched = new HashSet<Material>();

            // One replacement per original material instance, so parts sharing a material share a clone.
            var replacements = new Dictionary<Material, Material>();
            foreach (ChestDecoratorRendererInfo info in _renderers)
            {
                if (info.Renderer == null)
                {
                    continue;
                }

                Material[] mats = null;
                for (int m = 0; m < info.Keys.Length; m++)
                {
                    string key = info.Keys[m];
                    if (key == null || colors == null)
                    {
                        continue;
                    }

                    Material original = info.Original[m];
                    // Built once per original in this call, so a shared material gets one bake or
                    // clone even when several parts use it.
                    if (!replacements.TryGetValue(original, out Material replaced))
                    {
                        replaced = BuildReplacement(key, original, colors);
                        replacements[original] = replaced;
                    }

                    if (replaced == null)
                    {
                        continue;
                    }

                    touched.Add(original);
                    if (mats == null)
                    {
                        // The array is copied lazily so untouched renderers get their originals
                        // back unchanged.
                        mats = (Material[])info.Original.Clone();
                    }

                    mats[m] = replaced;
                }

                info.Renderer.sharedMaterials = mats ?? info.Original;
            }

            // A clone of a material that the requested colours no longer paint is destroyed, texture
            // baked from it and all.
            List<Material> released = null;
            foreach (KeyValuePair<Material, Material> pair in _clones)
            {
                // Collected first and removed afterwards, since removing from _clones while
                // enumerating it would throw.
                if (!touched.Contains(pair.Key))
                {
                    (released ?? (released = new List<Material>())).Add(pair.Key);
                }
            }

            if (released == null)
            {
                return;
            }

            foreach (Material original in released)
            {
                if (_clones[original] != null)
                {
                    Object.Destroy(_clones[original]);
                }

                _clones.Remove(original);
                if (_baked.TryGetValue(original, out Texture2D baked))
                {
                    if (baked != null)
                    {
                        Object.Destroy(baked);
                    }

                    _baked.Remove(original);
                }
            }
        }

        /// <summary>
        /// A replacement material for this key, or null when no colour applies to it.
        ///
        /// A part with a zone map takes the colours under ChestDecorator.ZoneKey for zone 0 and zone 1;
        /// only when neither is set does the part's own colour go on both. The result is baked into a
        /// texture. A part without a zone map gets its colour on a plain clone.
        /// </summary>
        private Material BuildReplacement(string key, Material original, IDictionary<string, PartColor> colors)
        {
            if (_zones.TryGetValue(key, out ZoneMap map))
            {
                PartColor? zone0 = null;
                PartColor? zone1 = null;
                if (colors.TryGetValue(ChestDecorator.ZoneKey(key, 0), out PartColor stein0))
                {
                    zone0 = stein0;
                }

                if (colors.TryGetValue(ChestDecorator.ZoneKey(key, 1), out PartColor stein1))
                {
                    zone1 = stein1;
                }

                // A part's own colour covers both zones only when no zone key is set; a single
                // zone key leaves the other zone null.
                if (zone0 == null && zone1 == null && colors.TryGetValue(key, out PartColor stein))
                {
                    zone0 = stein;
                    zone1 = stein;
                }

                if (zone0 == null && zone1 == null)
                {
                    return null;
                }

                Material clone = GetClone(original);
                ConfigureBaked(clone, original, map, zone0, zone1);
                return clone;
            }

            if (!colors.TryGetValue(key, out PartColor color))
            {
                return null;
            }

            Material c = GetClone(original);
            ConfigureClone(c, original, color);
            return c;
        }

        /// <summary>
        /// Gives the clone a main texture baked from the zone map and the zone colours over the original
        /// material's colour, and a white colour that carries no further tint on top. The texture is made
        /// once per original material and rebuilt in place on every call.
        /// </summary>
        private void ConfigureBaked(
            Material clone,
            Material original,
            ZoneMap map,
            PartColor? zone0,
            PartColor? zone1)
        {
            if (!_baked.TryGetValue(original, out Texture2D texture) || texture == null)
            {
                // Mipmapped, and hidden from the scene and from saving; it is destroyed only by
                // this painter.
                texture = new Texture2D(map.Width, map.Height, TextureFormat.RGBA32, true)
                {
                    name = map.TextureName + "_ChestDecorBaked",
                    hideFlags = HideFlags.HideAndDontSave
                };
                Texture texBase = original.GetTexture("_MainTex"); // the piece's own texture
                if (texBase != null)
                {
                    texture.wrapMode = texBase.wrapMode;
                    texture.filterMode = texBase.filterMode;
                    texture.anisoLevel = texBase.anisoLevel;
                }

                _baked[original] = texture;
            }

            // Reused across bakes and only reallocated when a zone map of another size comes
            // along.
            if (_bakeBuffer == null || _bakeBuffer.Length != map.Pixels.Length)
            {
                _bakeBuffer = new Color32[map.Pixels.Length];
            }

            Color picked = original.GetColor("_Color");
            map.Bake(zone0, zone1, new Color(picked.r, picked.g, picked.b, 1f), _bakeBuffer);
            texture.SetPixels32(_bakeBuffer);
            // Rebuilds mipmaps; the texture stays readable so later bakes can write into it again.
            texture.Apply(true, false);

            clone.SetTexture("_MainTex", texture);
            // The original's colour is baked into the texture, so the clone's colour is white and
            // keeps only the original alpha.
            clone.SetColor("_Color", new Color(1f, 1f, 1f, picked.a));
        }

        private static void ConfigureClone(Material clone, Material original, PartColor part)
        {
            // The original alpha is kept in every mode.
            float alpha = original.GetColor("_Color").a;
            Color tint = part.Rgb;
            bool hasMain = original.HasProperty("_MainTex");
            Texture wood = hasMain ? original.GetTexture("_MainTex") : null;
            // Full mode needs a main texture with a registered neutral twin; otherwise the colour
            // tints the original texture.
            if (part.Mode == ColorMode.Full && wood != null && NeutralTextures.TryGet(wood, out NeutralTextureEntry neutral))
            {
                // In full mode the neutral texture goes under the chosen colour, scaled by its gain.
                clone.SetTexture("_MainTex", neutral.Texture);
                tint = new Color(
                    tint.r * neutral.Gain,
                    tint.g * neutral.Gain,
                    tint.b * neutral.Gain,
                    1f);
            }
            else if (hasMain)
            {
                clone.SetTexture("_MainTex", wood);
            }

            clone.SetColor("_Color", new Color(tint.r, tint.g, tint.b, alpha));
        }

        /// <summary>
        /// A clone of the original material, made once and kept for as long as the applied colours keep
        /// it alive: everything this mod does to a part's material happens on that copy, so the game's
        /// material asset is never modified.
        /// </summary>
        private Material GetClone(Material original)
        {
            // A clone destroyed from outside reads as null here and is rebuilt.
            if (!_clones.TryGetValue(original, out Material clone) || clone == null)
            {
                clone = new Material(original)
                {
                    name = original.name + " (ChestDecor)"
                };
                _clones[original] = clone;
            }

            return clone;
        }

        internal void DestroyClones()
        {
            // Destroys every clone and baked texture; renderers still using a clone are not
            // switched back here.
            foreach (Material clone in _clones.Values)
            {
                if (clone != null)
                {
                    Object.Destroy(clone);
                }
            }

            _clones.Clear();
            foreach (Texture2D texture in _baked.Values)
            {
                if (texture != null)
                {
                    Object.Destroy(texture);
                }
            }

            _baked.Clear();
        }
    }
}
