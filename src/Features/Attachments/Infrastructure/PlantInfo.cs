/*
 * A plain data holder for one plant option: where it was found, its prefab, icon and shared name,
 * and the item and count it costs. Fields start as null or 0.
 */
using UnityEngine;

namespace ChestDecor.Features.Attachments.Infrastructure
{
    /// <summary>
    /// Everything a single plant option needs: the source it was found in, the prefab to instantiate, the icon for the GUI,
    /// and the resource this plant asks for if it is "bought" rather than built.
    /// </summary>
    internal sealed class PlantInfo
    {
        /// <summary>The source this prefab was found in.</summary>
        internal string Source;
        /// <summary>
        /// The prefab instantiated for this option.
        /// </summary>
        internal GameObject Object;
        /// <summary>The icon shown to the player when it is selected, or null.</summary>
        internal Sprite Icon;
        /// <summary>The shared name of the plant, or null.</summary>
        internal string SharedName;
        /// <summary>
        /// The resource this plant asks for when built on a chest, or null.
        /// </summary>
        internal GameObject CostItem;
        /// <summary>
        /// How many of CostItem are asked for; 0 unless set.
        /// </summary>
        internal int CostAmount;
    }
}
