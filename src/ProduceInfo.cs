using System;
using System.Collections.Generic;
using UnityEngine;

namespace ChestDecor
{
    /// <summary>
    /// The produce items, seeds and plants found by <see cref="ProduceCatalog"/>.
    /// </summary>
    internal sealed class ProduceInfo
    {
        /// <summary>
        /// Excluded before any other check, so it is not produce even though its name contains
        /// 'seed' or it is listed elsewhere.
        /// </summary>
        private static readonly HashSet<string> NotProduce = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "AncientSeed"
        };

        public readonly HashSet<string> Items = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<string> Seeds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public readonly List<PlantInfo> Plants = new List<PlantInfo>();

        /// <summary>
        /// True for a known produce item or seed, or a material whose prefab name
        /// contains 'seed'.
        /// </summary>
        public bool IsProduce(string prefabName, ItemDrop.ItemData.SharedData shared)
        {
            if (string.IsNullOrEmpty(prefabName))
                return false;
            if (NotProduce.Contains(prefabName))
                return false;
            if (Items.Contains(prefabName) || Seeds.Contains(prefabName))
                return true;
            // The 'seed' fallback applies only to Material items, so a consumable with 'seed' in
            // its name is not counted.
            return shared != null
                && shared.m_itemType.ToString() == "Material"
                && prefabName.IndexOf("seed", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
