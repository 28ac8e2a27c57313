namespace ChestDecor
{
    /// <summary>Small pure helpers for the on / off switches and the window pages.</summary>
    internal static class Functions
    {
        /// <summary>A function is on only when the mod and the function itself are on.</summary>
        internal static bool IsOn(bool enableAll, bool own) => enableAll && own;

        /// <summary>Pages of the window: Colours, Attach items, Position items.</summary>
        internal static bool[] Pages(bool colours, bool attachments) =>
            new bool[] { colours, attachments, attachments };

        /// <summary>Index of the first shown page, or -1 when none is shown.</summary>
        internal static int FirstPage(bool[] pages)
        {
            // A null array counts as no page shown, so callers get -1 instead of an exception.
            if (pages == null) return -1;
            for (int i = 0; i < pages.Length; i++)
                if (pages[i]) return i;
            // Also -1 for an empty array or all pages hidden. PageShown rejects -1, so it is safe
            // to pass on.
            return -1;
        }

        /// <summary>True when <paramref name="page"/> exists and is shown.</summary>
        internal static bool PageShown(bool[] pages, int page) =>
            pages != null && page >= 0 && page < pages.Length && pages[page];
    }
}
