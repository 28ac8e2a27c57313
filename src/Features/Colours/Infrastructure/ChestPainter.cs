/*
 * Recolours the renderers found by the part scan, keyed by material. Paint walks every renderer,
 * and for each slot with a key asks ReplacementOf for a material, which builds at most one
 * replacement per original in a pass: a zoned key gets a clone carrying a baked two-colour
 * texture, and any other key with a chosen colour gets a tinted clone. Clones and baked textures
 * are kept per original material across passes and reused. After each pass FreeUnused destroys
 * those whose original was not recoloured, and DestroyClones destroys all that remain.
 */
using System.Collections.Generic;
using System.Linq;
using ChestDecor.Core;
using ChestDecor.Features.Decoration.Infrastructure;
using KydlCore.Common;
using UnityEngine;

namespace ChestDecor.Features.Colours.Infrastructure
{
  // Recolours a decorated chest. Each recoloured material is replaced by a tinted clone; a material split into
  // zones gets a baked two-colour texture instead. The bake needs a pixel buffer of the texture's size - it is
  // allocated once and kept.
  internal sealed class ChestPainter
  {
    /// <summary>
    /// Shared by every ChestPainter because it is static; it is reallocated only when a zone map of
    /// another pixel count is baked, and each bake overwrites it.
    /// </summary>
    private static Color32[] _bakeBuffer;

    /// <summary>
    /// Baked textures keyed by the original material, alongside its clone in _clones; each is freed
    /// together with its clone.
    /// </summary>
    private readonly Dictionary<Material, Texture2D> _baked = [];
    /// <summary>
    /// Clones keyed by their original material and kept between Paint calls, so a repaint reuses
    /// the same clone instead of building a new one.
    /// </summary>
    private readonly Dictionary<Material, Material> _clones = [];
    private readonly List<ChestDecoratorRendererInfo> _renderers;
    /// <summary>
    /// Zone maps keyed by the bare material key; a key found here is baked rather than tinted.
    /// </summary>
    private readonly Dictionary<string, ZoneMap> _zones;

    internal ChestPainter(List<ChestDecoratorRendererInfo> renderers, Dictionary<string, ZoneMap> zones)
    {
      if (RuleLog.IsOn()) ModLog.Every("ChestPainter.ChestPainter", RuleLog.StatusSeconds, $"ChestPainter.ChestPainter(renderers={renderers}, zones={zones})");
      _renderers = renderers;
      _zones = zones;
    }

    // One user colour across every material sharing a part.
    internal void Paint(IDictionary<string, PartColor> colors)
    {
      // Holds each original that got a replacement in this pass. FreeUnused frees the clones of
      // every other original, so it can only run after the loop has finished.
      var usedOriginals = new HashSet<Material>();
      // A per-pass cache that also stores null results, so an original shared by several renderers
      // is built at most once per pass.
      var replacements = new Dictionary<Material, Material>();

      foreach (var info in _renderers)
        if (info.Renderer != null)
          info.Renderer.sharedMaterials = Recoloured(info, colors, replacements, usedOriginals);

      var cloneCount = FreeUnused(usedOriginals);
      if (RuleLog.IsOn()) ModLog.Every("ChestPainter.Paint", RuleLog.StatusSeconds, $"ChestPainter.Paint: {_renderers.Count} renderer(s), {usedOriginals.Count} material(s) recoloured, "
            + $"{cloneCount} clone(s) freed");
    }

    private Material[] Recoloured(ChestDecoratorRendererInfo info, IDictionary<string, PartColor> colors, Dictionary<Material, Material> replacements, HashSet<Material> usedOriginals)
    {
      Material[] mats = null;
      // With null colours nothing is recoloured, so each renderer gets its original set and the
      // FreeUnused call that follows destroys every clone.
      for (var i = 0; colors != null && i < info.Keys.Length; i++)
      {
        // A null key marks a slot that the scan did not make colourable.
        var m = info.Keys[i] != null ? ReplacementOf(info.Keys[i], info.Original[i], colors, replacements) : null;
        if (m == null) continue;
        usedOriginals.Add(info.Original[i]);
        // The array is copied only at the first replacement, so info.Original itself stays as
        // scanned and a renderer with no colour keeps that array.
        if (mats == null) mats = (Material[])info.Original.Clone();
        mats[i] = m;
      }

      if (RuleLog.IsOn()) ModLog.Every("ChestPainter.Recoloured", RuleLog.StatusSeconds, "ChestPainter.Recoloured: returns " + (mats != null ? "a recoloured" : "the original") + " set - " + info.Renderer.name);
      return mats ?? info.Original;
    }

    // Builds the clone once per shared appearance and hands the same one to every slot that shares it, so a
    // split part still repaints in a single draw.
    private Material ReplacementOf(string key, Material original, IDictionary<string, PartColor> colors, Dictionary<Material, Material> replacements)
    {
      // A stored null also counts as found, so a material with no colour is not rebuilt for the
      // next slot that shares it.
      if (!replacements.TryGetValue(original, out var replacement))
      {
        replacement = BuildReplacement(key, original, colors);
        replacements[original] = replacement;
      }

      if (RuleLog.IsOn()) ModLog.Every("ChestPainter.ReplacementOf", RuleLog.StatusSeconds, $"ChestPainter.ReplacementOf: returns {replacement} for '{key}'");
      return replacement;
    }

    private int FreeUnused(HashSet<Material> usedOriginals)
    {
      // A clone whose original was not recoloured in this pass is no longer in use.
      var stale = _clones.Keys.Where(k => !usedOriginals.Contains(k)).ToList();
      // The stale list is built before this loop because removing entries from _clones while
      // enumerating its keys would throw.
      foreach (var key in stale)
      {
        if (_clones[key] != null) Object.Destroy(_clones[key]);
        _clones.Remove(key);
        // A zoned original also owns a baked texture, which goes with its clone.
        if (_baked.TryGetValue(key, out var baked))
        {
          FreeBaked(baked);
          _baked.Remove(key);
        }
      }

      ModLog.Verbose($"ChestPainter.FreeUnused: returns {stale.Count} - {_clones.Count} clone(s) still in use");
      return stale.Count;
    }

    // Destroying the texture is what releases its backing bytes - the material only keeps the reference.
    private static void FreeBaked(Texture2D baked)
    {
      if (baked != null) Object.Destroy(baked);
      ModLog.Verbose("ChestPainter.FreeBaked: freed " + (baked != null ? baked.name : "nothing"));
    }

    // A zoned material gets a baked texture; any other material with a chosen colour gets a tinted clone.
    private Material BuildReplacement(string key, Material original, IDictionary<string, PartColor> colors)
    {
      if (RuleLog.IsOn()) ModLog.Every("ChestPainter.BuildReplacement", RuleLog.StatusSeconds, $"ChestPainter.BuildReplacement(key={key}, original={original}, colors={colors})");

      // A multi-part material fans out into one slot per colour - each recolours its own island of this
      // shared texture, the untouched islands looking exactly as they did before.
      if (_zones.TryGetValue(key, out var zoneMap))
      {
        var zonal = ZoneReplacement(key, original, zoneMap, colors);
        if (RuleLog.IsOn()) ModLog.Every("ChestPainter.BuildReplacement:zones", RuleLog.StatusSeconds, $"ChestPainter.BuildReplacement: returns {zonal} - '{key}' has zones");
        return zonal;
      }

      // A plain material with no chosen colour gets no replacement, and its slot keeps the
      // original material.
      if (!colors.TryGetValue(key, out var c))
      {
        if (RuleLog.IsOn()) ModLog.Every("ChestPainter.BuildReplacement:104", RuleLog.StatusSeconds, $"ChestPainter.BuildReplacement: returns null - inputs (key={key}, "
            + $"original={original}, colors={colors})");
        return null;
      }

      // A clone reused from an earlier pass is fully rewritten by ConfigureClone on each pass.
      var material = GetClone(original);
      ConfigureClone(material, original, c);

      if (RuleLog.IsOn()) ModLog.Every("ChestPainter.BuildReplacement:108", RuleLog.StatusSeconds, $"ChestPainter.BuildReplacement: returns {material}");
      return material;
    }

    // A multi-part material shows no flat colour: each part is recoloured where its island of the UV is. The
    // base colour sits on one island, its trimming on another.
    //
    // Either half of a split is optional; the one left alone shows original pixels.
    private Material ZoneReplacement(string key, Material original, ZoneMap map, IDictionary<string, PartColor> colors)
    {
      var base0 = ColorOf(colors, ChestDecorator.ZoneKey(key, 0));
      var trim1 = ColorOf(colors, ChestDecorator.ZoneKey(key, 1));

      // An older save recoloured the divider as a whole, one colour mapped onto every island - carry it onto both.
      if (base0 == null && trim1 == null)
      {
        base0 = ColorOf(colors, key);
        trim1 = base0;
      }

      // Nothing to bake - the clone would only amount to a copy of the original, so leave it untouched.
      Material material = null;
      if (base0 != null || trim1 != null)
      {
        material = GetClone(original);
        ConfigureBaked(material, original, map, base0, trim1);
      }

      if (RuleLog.IsOn()) ModLog.Every("ChestPainter.ZoneReplacement", RuleLog.StatusSeconds, $"ChestPainter.ZoneReplacement: returns {material} - '{key}' base {base0 is not null}, "
            + $"trim {trim1 is not null}");
      return material;
    }

    private static PartColor? ColorOf(IDictionary<string, PartColor> colors, string key)
    {
      // Returns null when the key is absent, which ZoneReplacement reads as that half being left
      // alone.
      var color = colors.TryGetValue(key, out var c) ? c : (PartColor?)null;
      if (RuleLog.IsOn()) ModLog.Every("ChestPainter.ColorOf", RuleLog.StatusSeconds, "ChestPainter.ColorOf: returns " + (color.HasValue ? color.Value.ToString() : "null") + " for '" + key + "'");
      return color;
    }

    // Bakes the painted recolour into the clone's own texture. The texture is built once and kept; every
    // repaint rebakes its pixels.
    private void ConfigureBaked(Material clone, Material original, ZoneMap map, PartColor? zone0, PartColor? zone1)
    {
      if (RuleLog.IsOn()) ModLog.Every("ChestPainter.ConfigureBaked", RuleLog.StatusSeconds, $"ChestPainter.ConfigureBaked(clone={clone}, original={original}, map={map}, zone0={zone0}, "
            + $"zone1={zone1})");

      if (!_baked.TryGetValue(original, out var baked) || baked == null)
      {
        // Sized like the zone map and built with mipmaps. HideAndDontSave keeps Unity from
        // unloading or saving it, so it lives until FreeBaked or DestroyClones destroys it.
        baked = new Texture2D(map.Width, map.Height, TextureFormat.RGBA32, mipChain: true)
        {
          name = map.TextureName + "_ChestDecorBaked",
          hideFlags = HideFlags.HideAndDontSave,
        };
        var source = original.GetTexture(ChestDecorator.MainTexProperty);
        // Sampling settings are copied from the original artwork so the baked texture wraps and
        // filters the same way; without artwork a new texture's defaults stay.
        if (source != null)
        {
          baked.wrapMode = source.wrapMode;
          baked.filterMode = source.filterMode;
          baked.anisoLevel = source.anisoLevel;
        }

        _baked[original] = baked;
      }

      var pixels = BakeBuffer(map.Pixels.Length);
      var frameColor = original.GetColor(ChestDecorator.ColorProperty);
      // The material's tint is handed to Bake with alpha forced to 1: a _Color of (0.8, 0.6, 0.4,
      // 0.5) goes in as (0.8, 0.6, 0.4, 1).
      map.Bake(zone0, zone1, new Color(frameColor.r, frameColor.g, frameColor.b, 1f), pixels);

      baked.SetPixels32(pixels);
      // With its default arguments, Apply uploads the pixels and also rebuilds the mip chain.
      baked.Apply();

      clone.SetTexture(ChestDecorator.MainTexProperty, baked);
      // The tint's colour now lives in the texture, so the clone is tinted white and keeps only
      // the original alpha; the example above gets (1, 1, 1, 0.5).
      clone.SetColor(ChestDecorator.ColorProperty, new Color(1f, 1f, 1f, frameColor.a));
    }

    // Tinting an untextured material still colours it; tinting a textured one with a hue colours the artwork.
    private static void ConfigureClone(Material clone, Material original, PartColor part)
    {
      if (RuleLog.IsOn()) ModLog.Every("ChestPainter.ConfigureClone", RuleLog.StatusSeconds, $"ChestPainter.ConfigureClone(clone={clone}, original={original}, part={part})");

      var a = original.GetColor(ChestDecorator.ColorProperty).a;
      var color = part.Rgb;

      // On a reused clone the else branch sets the original artwork back, undoing a neutral twin
      // that an earlier Full-mode pass left in place.
      var hasMainTex = original.HasProperty(ChestDecorator.MainTexProperty);
      var mainTex = hasMainTex ? original.GetTexture(ChestDecorator.MainTexProperty) : null;

      // In Full mode, artwork that has a neutral grayscale twin is swapped for it and the colour scaled by its
      // gain, so the artwork's own hue does not tint the chosen colour. Any other artwork is kept as it is.
      if (part.Mode == ColorMode.Full && mainTex != null && NeutralTextures.TryGet(mainTex, out var neutral))
      {
        clone.SetTexture(ChestDecorator.MainTexProperty, neutral.Texture);
        // For example, a chosen (0.5, 0.2, 0.1) with a gain of 2 becomes (1.0, 0.4, 0.2).
        color = new Color(color.r * neutral.Gain, color.g * neutral.Gain, color.b * neutral.Gain, 1f);
      }
      else if (hasMainTex)
        clone.SetTexture(ChestDecorator.MainTexProperty, mainTex);

      clone.SetColor(ChestDecorator.ColorProperty, new Color(color.r, color.g, color.b, a));
    }

    private static Color32[] BakeBuffer(int length)
    {
      if (_bakeBuffer == null || _bakeBuffer.Length != length)
        _bakeBuffer = new Color32[length];

      if (RuleLog.IsOn()) ModLog.Every("ChestPainter.BakeBuffer", RuleLog.StatusSeconds, $"ChestPainter.BakeBuffer: returns {_bakeBuffer.Length} pixel(s)");
      return _bakeBuffer;
    }

    private Material GetClone(Material original)
    {
      if (RuleLog.IsOn()) ModLog.Every("ChestPainter.GetClone", RuleLog.StatusSeconds, $"ChestPainter.GetClone(original={original})");

      // A clone destroyed elsewhere compares equal to null and is rebuilt.
      if (!_clones.TryGetValue(original, out var clone) || clone == null)
      {
        // The Material copy constructor takes the original's shader and properties, so properties
        // this class never sets look as they did.
        clone = new Material(original) { name = original.name + " (ChestDecor)" };
        _clones[original] = clone;
      }

      if (RuleLog.IsOn()) ModLog.Every("ChestPainter.GetClone:183", RuleLog.StatusSeconds, $"ChestPainter.GetClone: returns {clone}");
      return clone;
    }

    internal void DestroyClones()
    {
      if (RuleLog.IsOn()) ModLog.Verbose($"ChestPainter.DestroyClones: destroying {_clones.Count} clone(s)");

      // Destroys every clone and baked texture, whatever the last pass used; a later Paint builds
      // new ones on demand.
      foreach (var c in _clones.Values)
        if (c != null) Object.Destroy(c);
      _clones.Clear();

      foreach (var t in _baked.Values)
        if (t != null) Object.Destroy(t);
      _baked.Clear();
    }
  }
}
