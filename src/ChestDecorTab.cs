namespace ChestDecor
{
    /// <summary>Which tab of the decorate sheet is shown.</summary>
    internal enum ChestDecorTab
    {
        /// <summary>
        /// Explicit values because tabs may be handled by index; keep them stable.
        /// </summary>
        Colors = 0,
        Attach = 1,
        Position = 2,
    }
}
