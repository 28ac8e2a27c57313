/*
 * Builds a chest's recolour parts from its renderers. Scan visits every renderer under the root,
 * skips those that isAttachment flags, and passes mesh and skinned mesh renderers on to
 * ScanMaterials. ScanMaterials keys each material that has a _Color and records the renderer with
 * one key per slot. The first time a key is seen, AddSlots adds either one flat slot or, when the
 * texture yields a split, a base slot, a trim slot and a zone map. The caller's slot, renderer and
 * zone collections are filled in place, and the painter looks up colours by these keys.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ChestDecor.Configuration;
using ChestDecor.Core;
using ChestDecor.Features.Decoration.Infrastructure;
using KydlCore.Common;
using UnityEngine;

namespace ChestDecor.Features.Colours.Infrastructure
{
  // Walks a chest and turns every colourable material slot into a recolour part, splitting a multi-part
  // material along its texture's zones. Can log each shader and each material so the effective keys can be
  // recovered.
  internal static class ChestPartScanner
  {
    /// <summary>
    /// Root names already logged while the process runs; Add returns false for a repeat, so each
    /// chest name is logged at most once.
    /// </summary>
    internal static readonly HashSet<string> ScanLogged = [];

    /// <summary>
    /// Zone 0 is the base and zone 1 the trim.
    /// </summary>
    private const int ZoneCount = 2;

    // Resolved once per scan rather than passed to every method.
    private sealed class ScanRun
    {
      internal StringBuilder Log;
      internal List<ChestDecoratorRendererInfo> Renderers;
      internal Transform Root;
      /// <summary>
      /// Fresh for each scan, so keys are merged only among the renderers of one chest.
      /// </summary>
      internal Dictionary<string, ChestDecorator.Slot> SlotByKey { get; } = [];
      internal List<ChestDecorator.Slot> Slots;
      internal Dictionary<string, ZoneMap> Zones;
    }

    internal static void Scan(GameObject root, Func<Transform, bool> isAttachment, List<ChestDecorator.Slot> slots, List<ChestDecoratorRendererInfo> renderers, Dictionary<string, ZoneMap> zones)
    {
      // Strips Unity's "(Clone)" suffix so every spawned copy of a chest logs under one name.
      var rootName = root.name.Replace("(Clone)", "").Trim();
      var run = new ScanRun
      {
        Root = root.transform,
        Slots = slots,
        Renderers = renderers,
        Zones = zones,
        Log = ModSettings.LogPartScan.Value && ScanLogged.Add(rootName) ? new StringBuilder() : null,
      };

      var count = 0;
      // The true argument includes inactive renderers, so parts hidden at scan time still get
      // slots.
      foreach (var r in root.GetComponentsInChildren<Renderer>(true))
      {
        if (isAttachment(r.transform)) continue;
        // The count includes every mesh renderer, even one that ends up with no colourable
        // material.
        if (ScanRenderer(run, r)) count++;
      }

      if (run.Log != null)
        ModLog.Info($"Part scan of '{rootName}': {count} renderer(s), {slots.Count} "
            + "part(s)\n" + run.Log.ToString().TrimEnd());
    }

    private static bool ScanRenderer(ScanRun run, Renderer r)
    {
      // Other renderer types, such as particle or line renderers, are only logged and get no
      // slots.
      var meshRenderer = r is MeshRenderer || r is SkinnedMeshRenderer;
      if (!meshRenderer)
        run.Log?.AppendLine("  ignored " + r.GetType().Name + " '" + PathOf(r.transform, run.Root) + "'");
      else
      {
        // A vanilla decoration piece on a colourable part gets its own slot, recolour that leaves it alone.
        if (ModSettings.SplitParts.Value && GeometryParts.Apply(r))
          run.Log?.AppendLine("  '" + PathOf(r.transform, run.Root) + "': decoration pieces split into their own part");

        // The materials are read after the GeometryParts call above has run.
        ScanMaterials(run, r);
      }

      if (RuleLog.IsOn()) ModLog.Every("ChestPartScanner.ScanRenderer", RuleLog.StatusSeconds, $"ChestPartScanner.ScanRenderer: returns {meshRenderer} - {r.name}");
      return meshRenderer;
    }

    private static void ScanMaterials(ScanRun run, Renderer r)
    {
      var mats = r.sharedMaterials;
      // keys lines up with mats by index; a null entry marks a slot the painter leaves alone.
      var keys = new string[mats.Length];
      var anyKey = false;

      run.Log?.AppendLine($"  {r.GetType().Name} '{PathOf(r.transform, run.Root)}' mesh '{MeshNameOf(r)}', {mats.Length} "
          + "material slot(s)");
      for (var i = 0; i < mats.Length; i++)
      {
        keys[i] = ScanMaterial(run, i, mats[i]);
        anyKey |= keys[i] != null;
      }

      // A renderer with no colourable material is left out entirely.
      if (anyKey)
        run.Renderers.Add(new ChestDecoratorRendererInfo { Renderer = r, Original = mats, Keys = keys });

      ModLog.Verbose($"ChestPartScanner.ScanMaterials: {r.name}, {mats.Length} slot(s), colourable {anyKey}");
    }

    // A material shared between several renderers becomes one slot that recolours all of them, so its
    // saved colour is looked up under the same key wherever it appears.
    private static string ScanMaterial(ScanRun run, int i, Material m)
    {
      string key = null;
      // Materials without _Color are skipped because recolouring works through that property.
      if (m == null)
        run.Log?.AppendLine($"    [{i}] <no material>");
      else if (!m.HasProperty(ChestDecorator.ColorProperty))
        run.Log?.AppendLine($"    [{i}] '{m.name}' shader '{ShaderNameOf(m)}' -> SKIPPED "
            + "(no _Color property)");
      else
      {
        key = KeyOf(m);
        // Only the first material with a given key adds slots; a later one, from this or another
        // renderer, shares them under the same key.
        var note = !run.SlotByKey.ContainsKey(key) ? AddSlots(run, key, m) : " (already listed, shares this part)";

        run.Log?.AppendLine($"    [{i}] '{m.name}' shader '{ShaderNameOf(m)}' {DescribeMainTex(m)} -> part '{key}'{note}");
      }

      if (RuleLog.IsOn()) ModLog.Every("ChestPartScanner.ScanMaterial", RuleLog.StatusSeconds, "ChestPartScanner.ScanMaterial: returns " + (key ?? "null") + " for slot " + i);
      return key;
    }

    // A multi-part material gets no flat slot; it gets one per colour, each recolouring its own island of
    // UV. A multi-part material with no split to find gets a single flat slot as before.
    private static string AddSlots(ScanRun run, string key, Material m)
    {
      var partName = GeometryParts.PartName(m);
      ZoneMap zones = null;
      // A material that GeometryParts names is never split into zones, and with SplitParts off no
      // material is.
      if (ModSettings.SplitParts.Value && partName == null)
        zones = ZoneMap.TryGetSplit(m.HasProperty(ChestDecorator.MainTexProperty) ? m.GetTexture(ChestDecorator.MainTexProperty) : null);

      var note = "";
      if (zones != null)
      {
        AddZoneSlots(run, key, m, zones);
        note = $" (texture split into {ZoneCount} parts)";
      }
      else
      {
        var slot = new ChestDecorator.Slot
        {
          Key = key,
          DisplayName = partName ?? PrettyName(m.name),
          OriginalColor = Opaque(m.GetColor(ChestDecorator.ColorProperty)),
        };
        run.SlotByKey[key] = slot;
        run.Slots.Add(slot);
      }

      if (RuleLog.IsOn()) ModLog.Every("ChestPartScanner.AddSlots", RuleLog.StatusSeconds, $"ChestPartScanner.AddSlots: returns '{note}' for '{key}'");
      return note;
    }

    private static void AddZoneSlots(ScanRun run, string key, Material m, ZoneMap zones)
    {
      // The bare key indexes the zone map, which the painter checks before it looks for any
      // colour.
      run.Zones[key] = zones;
      for (var zone = 0; zone < ZoneCount; zone++)
      {
        var slot = new ChestDecorator.Slot
        {
          Key = ZoneKey(key, zone),
          DisplayName = PrettyName(m.name) + (zone == 0 ? " (base)" : " (trim)"),
          OriginalColor = Opaque(zones.Average[zone]),
        };
        run.Slots.Add(slot);

        // The lead slot keeps the bare material key so an unspecified colour still sees a saved choice.
        if (zone == 0) run.SlotByKey[key] = slot;
      }

      ModLog.Verbose($"ChestPartScanner.AddZoneSlots: '{key}' split into {ZoneCount} parts");
    }

    internal static string PathOf(Transform t, Transform root)
    {
      if (RuleLog.IsOn()) ModLog.Verbose($"ChestPartScanner.PathOf(t={t}, root={root})");

      if (t == root)
      {
        if (RuleLog.IsOn()) ModLog.Verbose($"ChestPartScanner.PathOf: returns {t.name}");
        return t.name;
      }
      var path = t.name;
      // Walks up to root but leaves it out: for Lid under Body under the root, the result is
      // "Body/Lid". A transform outside root walks up to the top of the hierarchy.
      for (var p = t.parent; p != null && p != root; p = p.parent)
        path = p.name + "/" + path;
      if (RuleLog.IsOn()) ModLog.Verbose($"ChestPartScanner.PathOf: returns {path}");
      return path;
    }

    internal static string MeshNameOf(Renderer r)
    {
      if (RuleLog.IsOn()) ModLog.Verbose($"ChestPartScanner.MeshNameOf(r={r})");

      Mesh mesh = null;
      // A skinned renderer holds its own mesh, and a plain mesh renderer takes it from its
      // MeshFilter; "?" stands for no mesh.
      if (r is SkinnedMeshRenderer smr) mesh = smr.sharedMesh;
      else
      {
        var mf = r.GetComponent<MeshFilter>();
        if (mf != null) mesh = mf.sharedMesh;
      }
      var name = mesh ? mesh.name : "?";
      if (RuleLog.IsOn()) ModLog.Verbose($"ChestPartScanner.MeshNameOf: returns {name}");
      return name;
    }

    internal static string ShaderNameOf(Material m)
    {
      var name = m.shader ? m.shader.name : "?";
      if (RuleLog.IsOn()) ModLog.Every("ChestPartScanner.ShaderNameOf:218", RuleLog.StatusSeconds, $"ChestPartScanner.ShaderNameOf: returns {name}");
      return name;
    }

    // Describes the material's artwork for the part-scan log; no decision is made here.
    internal static string DescribeMainTex(Material m)
    {
      if (RuleLog.IsOn()) ModLog.Verbose($"ChestPartScanner.DescribeMainTex(m={m})");

      if (!m.HasProperty(ChestDecorator.MainTexProperty))
      {
        if (RuleLog.IsOn()) ModLog.Verbose($"ChestPartScanner.DescribeMainTex: returns \"(no _MainTex)\" - inputs (m={m})");
        return "(no _MainTex)";
      }
      var tex = m.GetTexture(ChestDecorator.MainTexProperty);
      var description = tex ? "_MainTex '" + tex.name + "' " + tex.width + "x" + tex.height : "(_MainTex empty)";
      if (RuleLog.IsOn()) ModLog.Verbose($"ChestPartScanner.DescribeMainTex: returns {description}");
      return description;
    }

    // The captured original must not carry an exaggerated alpha; that is only a draw hint.
    private static Color Opaque(Color c)
    {
      c.a = 1f;
      if (RuleLog.IsOn()) ModLog.Every("ChestPartScanner.Opaque", RuleLog.StatusSeconds, $"ChestPartScanner.Opaque: returns {c}");
      return c;
    }

    // The part's key suffixed with its zone, so each colour is saved and applied on its own.
    internal static string ZoneKey(string materialKey, int zone)
    {
      var key = materialKey + "#" + zone;
      if (RuleLog.IsOn()) ModLog.Every("ChestPartScanner.ZoneKey:253", RuleLog.StatusSeconds, "ChestPartScanner.ZoneKey: returns " + key);
      return key;
    }

    internal static string StripInstance(string name)
    {
      if (RuleLog.IsOn()) ModLog.Verbose($"ChestPartScanner.StripInstance(name={name})");

      // Unity adds " (Instance)" to each material instance it creates, so repeated suffixes are
      // stripped in a loop: "Wood (Instance) (Instance)" gives "Wood".
      while (name.EndsWith(" (Instance)", StringComparison.Ordinal))
        name = name.Substring(0, name.Length - " (Instance)".Length);
      var stripped = name.Trim();
      if (RuleLog.IsOn()) ModLog.Verbose($"ChestPartScanner.StripInstance: returns {stripped}");
      return stripped;
    }

    internal static string KeyOf(Material m)
    {
      if (RuleLog.IsOn()) ModLog.Verbose($"ChestPartScanner.KeyOf(m={m})");

      // Lower-cases the name and turns ';' and '=' into '_', so a key contains neither:
      // "Chest;Trim (Instance)" becomes "chest_trim".
      var key = StripInstance(m.name).ToLowerInvariant()
          .Replace(';', '_').Replace('=', '_');
      if (RuleLog.IsOn()) ModLog.Verbose($"ChestPartScanner.KeyOf: returns {key}");
      return key;
    }

    internal static string PrettyName(string materialName)
    {
      if (RuleLog.IsOn()) ModLog.Verbose($"ChestPartScanner.PrettyName(materialName={materialName})");

      // "chest_wood (Instance)" becomes "Chest wood"; a name left empty becomes "Part".
      var n = StripInstance(materialName).Replace('_', ' ').Trim();
      if (n.Length == 0)
      {
        if (RuleLog.IsOn()) ModLog.Verbose($"ChestPartScanner.PrettyName: returns \"Part\" - inputs (materialName={materialName})");
        return "Part";
      }
      var pretty = char.ToUpperInvariant(n[0]) + n.Substring(1);
      if (RuleLog.IsOn()) ModLog.Verbose($"ChestPartScanner.PrettyName: returns {pretty}");
      return pretty;
    }
  }
}
