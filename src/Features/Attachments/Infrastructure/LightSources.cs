/*
 * Decides whether items and pieces count as light sources. IsLightItem accepts an item in one of
 * three cases: NameIsLight matches its name, its type is Torch, or its type is in CarriedTypes and
 * its prefab has a point or spot Light with positive range. IsLightPiece accepts a piece that
 * matches by name, has a Fireplace, or has such a Light, then rejects it if any child has a
 * MachineTypes component. Name checks first compare normalized names against the known names,
 * which are built into _wikiTokens on first use, and then look for NameWords as substrings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ChestDecor.Core;
using KydlCore.Common;
using UnityEngine;

namespace ChestDecor.Features.Attachments.Infrastructure
{
    /// <summary>
    /// Detects torches and lanterns among items and pieces: a table of known light names, the
    /// item type, an actual light part, and words in the name as the fallback. Machines with a
    /// light part are left out.
    /// </summary>
    internal static class LightSources
    {
        // Names of the known torch, lantern and brazier prefabs.
        private static readonly string[] WikiNames = new[]
        {
            "Blue Standing Brazier", "Dverger Circlet", "Dvergr Pole Lantern", "Dvergr Wall Lantern",
            "Hanging Brazier", "Hooded Lantern", "Jack-O-Turnip", "Lava Lantern", "Salvaged Lantern",
            "Snow Lantern", "Standing Brazier", "Standing Iron Torch", "Standing Wood Torch", "Torch", "Wisp Torch",
        };

        // Fallback: torch, lantern, brazier or sconce in the item's name.
        private static readonly string[] NameWords = { "torch", "lantern", "brazier", "sconce" };

        // Item types that count as a light when the prefab carries a light part.
        private static readonly HashSet<string> CarriedTypes = new HashSet<string>
            { "Torch", "Tool", "Utility", "Helmet", "Shoulder", "Trinket" };

        // Machines with a light part inside: left out so "On what" never offers e.g. a cooking station.
        private static readonly Type[] MachineTypes =
        {
            typeof(CraftingStation), typeof(Smelter), typeof(CookingStation), typeof(Fermenter),
            typeof(Beehive), typeof(TeleportWorld), typeof(PrivateArea), typeof(Incinerator),
            typeof(Turret), typeof(Door), typeof(Bed), typeof(Container), typeof(Ship), typeof(Vagon),
        };

        /// <summary>
        /// The normalized WikiNames, filled lazily by NameIsLight. IsWikiName reads it without a
        /// null check, so it relies on NameIsLight having filled it first.
        /// </summary>
        private static System.Collections.Generic.HashSet<string> _wikiTokens;

        /// <summary>A torch or lantern carried or worn: name, item type or an actual light part.</summary>
        internal static bool IsLightItem(GameObject item, ItemDrop.ItemData.SharedData shared, string shownName)
        {
            // The enum name of the item type, so the Torch test and CarriedTypes compare strings.
            // It is empty when shared is null.
            var type = shared != null ? shared.m_itemType.ToString() : "";
            // A null item or null shared data gives false before any name check. The checks run as
            // name, then Torch type, then the component scan in CarriedLight.
            var isLight = item != null && shared != null
                && (NameIsLight(item.name, shownName) || type == "Torch"
                    || CarriedLight(item, type));
            if (RuleLog.IsOn())
                ModLog.Every("LightSources.IsLightItem", RuleLog.StatusSeconds, $"LightSources.IsLightItem: returns {isLight} - item {item}, type {type}, shown '{shownName}'");
            return isLight;
        }

        private static bool CarriedLight(GameObject item, string type)
        {
            // Both conditions are needed. For example, a Helmet without a qualifying Light counts
            // only if its name matches.
            var carried = CarriedTypes.Contains(type) && HasLight(item);
            if (RuleLog.IsOn())
                ModLog.Every("LightSources.CarriedLight", RuleLog.StatusSeconds, $"LightSources.CarriedLight: returns {carried} - {item.name}, type {type}");
            return carried;
        }

        /// <summary>A standing-piece torch/lantern: name, a fireplace or an actual light part, never a machine.</summary>
        internal static bool IsLightPiece(GameObject piece, string shownName)
        {
            if (RuleLog.IsOn())
                ModLog.Every("LightSources.IsLightPiece", RuleLog.StatusSeconds, $"LightSources.IsLightPiece(piece={piece}, shownName={shownName})");
            if (piece == null)
            {
                if (RuleLog.IsOn())
                    ModLog.Every("LightSources.IsLightPiece:69", RuleLog.StatusSeconds, $"LightSources.IsLightPiece: returns false - inputs (piece={piece}, shownName={shownName})");
                return false;
            }
            // The Fireplace and Light searches include inactive children. The machine exclusion
            // applies even after a name match, so a piece named with 'torch' that also holds a
            // CraftingStation is rejected.
            var isLight = (NameIsLight(piece.name, shownName) || piece.GetComponentInChildren<Fireplace>(true) != null
                    || HasLight(piece))
                && !IsMachine(piece);
            if (RuleLog.IsOn())
                ModLog.Every("LightSources.IsLightPiece:74", RuleLog.StatusSeconds, $"LightSources.IsLightPiece: returns {isLight}");
            return isLight;
        }

        /// <summary>A light part of the prefab: a point or spot Light with range.</summary>
        private static bool HasLight(GameObject go)
        {
            if (RuleLog.IsOn())
                ModLog.Every("LightSources.HasLight", RuleLog.StatusSeconds, $"LightSources.HasLight(go={go})");
            // Directional and area lights do not count, and neither does a light with range 0. The
            // first qualifying Light ends the scan.
            foreach (var light in go.GetComponentsInChildren<Light>(true))
                if (light != null && (light.type == LightType.Point || light.type == LightType.Spot) && light.range > 0f)
                {
                    if (RuleLog.IsOn())
                        ModLog.Every("LightSources.HasLight:85", RuleLog.StatusSeconds, $"LightSources.HasLight: returns true - inputs (go={go})");
                    return true;
                }
            if (RuleLog.IsOn())
                ModLog.Every("LightSources.HasLight:87", RuleLog.StatusSeconds, $"LightSources.HasLight: returns false - inputs (go={go})");
            return false;
        }

        private static bool IsMachine(GameObject go)
        {
            // Checks the machine types in array order, including inactive children. The first type
            // found is returned for the log.
            var machine = MachineTypes.FirstOrDefault(t => go.GetComponentInChildren(t, true) != null);
            if (RuleLog.IsOn())
                ModLog.Every("LightSources.IsMachine", RuleLog.StatusSeconds, $"LightSources.IsMachine: returns {machine != null} - {go.name} " +
                                                            $"has {(machine != null ? machine.Name : "no machine part")}");
            return machine != null;
        }

        /// <summary>
        /// Whether the name is that of a known light source: the prefab or shown name on the
        /// known list, or one of the name words in either.
        /// </summary>
        private static bool NameIsLight(string prefabName, string shownName)
        {
            // Built once. Later calls reuse the same set, so it follows WikiNames as it stood on
            // first use.
            if (_wikiTokens == null)
                _wikiTokens = new HashSet<string>(WikiNames.Select(AttachText.Normalize));
            var prefab = AttachText.Normalize(prefabName);
            var shown = AttachText.Normalize(shownName);
            var wiki = IsWikiName(shown) || IsWikiName(prefab);
            // The known-name test comes first. The word test is a plain substring search in either
            // normalized name, so 'torch' anywhere in a name counts.
            var isLight = wiki || NameWords.Any(word => prefab.Contains(word) || shown.Contains(word));
            if (RuleLog.IsOn())
                ModLog.Every("LightSources.NameIsLight", RuleLog.StatusSeconds, $"LightSources.NameIsLight: returns {isLight} - prefab '{prefabName}', shown '{shownName}', wiki {wiki}");
            return isLight;
        }

        // -- wiki names ------------------------------------------------------
        private static bool IsWikiName(string name)
        {
            // An empty name never matches, even if some known name normalized to empty.
            var isWiki = name.Length > 0 && _wikiTokens.Contains(name);
            if (RuleLog.IsOn())
                ModLog.Every("LightSources.IsWikiName", RuleLog.StatusSeconds, $"LightSources.IsWikiName: returns {isWiki} for '{name}'");
            return isWiki;
        }

    }
}
