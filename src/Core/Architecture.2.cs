namespace ChestDecor.Core
{
    /// <summary>Sibling-parity tags (KYDL-SPEC-V1).</summary>
    internal static class Architecture
    {
        /// <summary>
        /// Tag string compared across sibling mods; keep its exact text.
        /// </summary>
        internal static readonly string Tag = "ChestDecor-KYDL-SPEC-V1";
    }
}
