/*
 * Holds one renderer, its original materials and each material's slot key, for the chest's scan
 * and painting.
 */
using UnityEngine;

namespace ChestDecor.Features.Decoration.Infrastructure
{
    /// <summary>
    ///   One renderer of a chest with its original materials and the slot key of each material.
    /// </summary>
    internal sealed class ChestDecoratorRendererInfo
    {
        internal string[] Keys;
        internal Material[] Original;
        internal Renderer Renderer;
    }
}
