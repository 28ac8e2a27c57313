using System.Collections.Generic;
using System.Text;
using KydlCore.Common;
using UnityEngine;
using ItemData = ItemDrop.ItemData;

namespace ChestDecor
{
    /// <summary>
    /// What counts as a light source for the 'No lights' setting: a known light by name,
    /// a name containing a light word, a torch item, or a prefab that carries a light.
    /// </summary>
    internal static class LightSources
    {
        /// <summary>
        /// Display names of known lights; they are normalized before any comparison, so spacing and
        /// case here do not matter.
        /// </summary>
        private static readonly string[] WikiNames = new string[]
        {
            "Blue Standing Brazier", "Dverger Circlet", "Dvergr Pole Lantern",
            "Dvergr Wall Lantern", "Hanging Brazier", "Hooded Lantern",
            "Jack-O-Turnip", "Lava Lantern", "Salvaged Lantern", "Snow Lantern",
            "Standing Brazier", "Standing Iron Torch", "Standing Wood Torch", "Torch",
            "Wisp Torch"
        };
        /// <summary>
        /// Matched as substrings of the normalized names, so 'piece_groundtorch_wood' counts
        /// through 'torch'.
        /// </summary>
        private static readonly string[] NameWords = new string[]
        {
            "torch", "lantern", "brazier", "sconce"
        };
        // Item types that count as a light when the prefab carries a light.
        private static readonly HashSet<string> CarriedTypes = new HashSet<string>
            { "Torch", "Tool", "Utility", "Helmet", "Shoulder", "Trinket" };
        // The normalized known light names, built on first use.
        private static HashSet<string> _wikiTokens;

        /// <summary>
        /// An item that is a light: by name, a torch, or a carried type that has a light.
        /// </summary>
        public static bool IsLightItem(GameObject item, ItemData.SharedData shared, string shownName)
        {
            if (item == null || shared == null)
                return false;
            // The name check runs first, so an item named like a light counts even without a light
            // component or a fitting type.
            if (NameIsLight(item.name, shownName))
                return true;
            // Compared by the enum's name, so the set holds names such as 'Helmet' rather than
            // enum values.
            string type = shared.m_itemType.ToString();
            if (type == "Torch")
                return true;
            // Weapons and materials never count through a carried light; only the types in
            // CarriedTypes do.
            return CarriedTypes.Contains(type) && HasLight(item);
        }

        /// <summary>
        /// A piece that is a light (not a machine).
        /// </summary>
        public static bool IsLightPiece(GameObject piece, string shownName)
        {
            if (piece == null)
                return false;
            // A fireplace counts even without a Light component, but any prefab that is also a
            // station, door, bed, chest, ship, cart or similar is never treated as a light, even
            // if its name says lantern.
            return (NameIsLight(piece.name, shownName)
                    || piece.GetComponentInChildren<Fireplace>(true) != null
                    || HasLight(piece))
                && !IsMachine(piece);
        }

        /// <summary>
        /// A point or spot light with a range, among the prefab's own lights.
        /// </summary>
        private static bool HasLight(GameObject go)
        {
            // Inactive children are searched too, so lights that are switched off on the prefab
            // still count.
            Light[] lights = go.GetComponentsInChildren<Light>(true);
            for (int i = 0; i < lights.Length; i++)
            {
                if (lights[i] == null)
                    continue;
                // Directional and area lights and zero-range lights are skipped, as they do not
                // light a spot the way a torch does.
                if ((lights[i].type == LightType.Point || lights[i].type == LightType.Spot)
                    && lights[i].range > 0f)
                    return true;
            }
            return false;
        }

        private static bool IsMachine(GameObject go)
        {
            return go.GetComponentInChildren<CraftingStation>(true) != null
                || go.GetComponentInChildren<Smelter>(true) != null
                || go.GetComponentInChildren<CookingStation>(true) != null
                || go.GetComponentInChildren<Fermenter>(true) != null
                || go.GetComponentInChildren<Beehive>(true) != null
                || go.GetComponentInChildren<TeleportWorld>(true) != null
                || go.GetComponentInChildren<PrivateArea>(true) != null
                || go.GetComponentInChildren<Incinerator>(true) != null
                || go.GetComponentInChildren<Turret>(true) != null
                || go.GetComponentInChildren<Door>(true) != null
                || go.GetComponentInChildren<Bed>(true) != null
                || go.GetComponentInChildren<Container>(true) != null
                || go.GetComponentInChildren<Ship>(true) != null
                || go.GetComponentInChildren<Vagon>(true) != null;
        }

        private static bool NameIsLight(string prefabName, string shownName)
        {
            // The set is built lazily on first call and never rebuilt, since WikiNames is fixed.
            if (_wikiTokens == null)
            {
                _wikiTokens = new HashSet<string>();
                for (int i = 0; i < WikiNames.Length; i++)
                    _wikiTokens.Add(Normalize(WikiNames[i]));
            }

            string clone = Normalize(prefabName);
            string shared = Normalize(shownName);
            // Empty names are skipped for the exact match; an empty string also contains no light
            // word, so an empty name never counts.
            if (shared.Length > 0 && _wikiTokens.Contains(shared))
                return true;
            if (clone.Length > 0 && _wikiTokens.Contains(clone))
                return true;

            for (int i = 0; i < NameWords.Length; i++)
            {
                if (clone.Contains(NameWords[i]) || shared.Contains(NameWords[i]))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Lower case, punctuation and spaces removed: 'Standing_Torch' and 'Standing
        /// Torch' both become 'standingtorch'.
        /// </summary>
        private static string Normalize(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "";
            StringBuilder sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (char.IsLetterOrDigit(c))
                    sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }
    }
}
