namespace ChestDecor
{
    /// <summary>
    /// Small pure helpers for page visibility.
    /// </summary>
    internal static class Functions
    {
        // EnableAll AND the page's own setting
        internal static bool IsOn(bool enableAll, bool own)
        {
            return enableAll && own;
        }

        // pages: colours, attachments, positions (positions follow attachments)
        internal static bool[] Pages(bool colours, bool attachments)
        {
            return new bool[] { colours, attachments, attachments };
        }

        /// <summary>
        /// Index of the first shown page, or -1 when none is shown or pages is null.
        /// </summary>
        internal static int FirstPage(bool[] pages)
        {
            if (pages == null) return -1;
            for (int i = 0; i < pages.Length; i++) if (pages[i]) return i;
            return -1;
        }

        internal static bool PageShown(bool[] pages, int page)
        {
            // Out-of-range or negative indexes count as hidden instead of throwing.
            return pages != null && page >= 0 && page < pages.Length && pages[page];
        }
    }
}
