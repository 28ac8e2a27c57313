using System;
using KydlCore.Common;
using UnityEngine;

namespace ChestDecor
{
    /// <summary>
    /// One plant that can be offered: the object shown and what planting it costs.
    /// </summary>
    internal sealed class PlantInfo
    {
        /// <summary>What is placed.</summary>
        public GameObject Object;
        /// <summary>The name shown: the piece's name if there is one, else the plant's own
        /// name, else the name of what can be picked from it.</summary>
        public string SharedName;
        /// <summary>The icon shown next to the name.</summary>
        public Sprite Icon;
        /// <summary>The item planting it costs: a seed, a fruit, or Wood when there is
        /// neither.</summary>
        public GameObject CostItem;
        /// <summary>How many of <see cref="CostItem"/> planting it takes.</summary>
        public int CostAmount;
        /// <summary>
        /// Text saying where the plant came from and how its cost was chosen, as written by
        /// ProduceCatalog.
        /// </summary>
        public string Source;
    }
}
