using UnityEngine;

namespace ChestDecor
{
    /// <summary>
    /// One renderer with splittable materials: its original material array
    /// and one key per entry (itself or a zone of it).
    /// </summary>
    internal sealed class ChestDecoratorRendererInfo
    {
        public Renderer Renderer;
        public Material[] Original;
        /// <summary>
        /// Parallel to Original: Keys[i] names the part that Original[i] or one of its zones
        /// belongs to.
        /// </summary>
        public string[] Keys;
    }
}
