/*
 * Turns the colour and attachment switches into the list of settings pages to show, and finds the
 * first page to open. The results rest only on their arguments. With colours off and attachments
 * on, Pages gives [false, true, true], FirstPage gives 1, and PageShown for index 3 gives false.
 * Each result is logged through a throttled key while logging is on.
 */
using ChestDecor.Core;
using KydlCore.Common;

namespace ChestDecor.Configuration;

// The pure decisions the mod's branches turn on. No BepInEx or Valheim
// state in any of them.
internal static class Functions
{

    // The mod's normal switch: the plugin is enabled as a whole and its
    // own Function is enabled.
    internal static bool IsOn(bool enableAll, bool own)
    {
        // For example, IsOn(true, false) is false: a feature stays off while the plugin as a whole
        // is off.
        bool returnValue = enableAll && own;
        if (RuleLog.IsOn()) ModLog.Every("Functions.IsOn:17", RuleLog.StatusSeconds, $"Functions.IsOn: returns {returnValue}");
        return returnValue;
    }

    // The order of the pages in the GUI: colours, positions,
    // rotations.
    internal static bool[] Pages(bool colours, bool attachments)
    {
        // Both later pages follow the attachments flag, so positions and rotations are always
        // shown or hidden together.
        var returnValue = new[] { colours, attachments, attachments };
        if (RuleLog.IsOn()) ModLog.Every("Functions.Pages:24", RuleLog.StatusSeconds, $"Functions.Pages: returns {returnValue}");
        return returnValue;
    }

    // The first page of the GUI that is shown, -1 when no page is.
    internal static int FirstPage(bool[] pages)
    {
        if (RuleLog.IsOn()) ModLog.Every("Functions.FirstPage", RuleLog.StatusSeconds, $"Functions.FirstPage(pages={pages})");
        // A null array gives -1, the same as an array with no page shown.
        if (pages == null) { if (RuleLog.IsOn()) ModLog.Every("Functions.FirstPage:22", RuleLog.StatusSeconds, $"Functions.FirstPage: returns -1 - inputs (pages={pages})"); return -1; }
        for (int page = 0; page < pages.Length; page++)
        {
            if (pages[page]) { if (RuleLog.IsOn()) ModLog.Every("Functions.FirstPage:23", RuleLog.StatusSeconds, $"Functions.FirstPage: returns {page}"); return page; }
        }
        if (RuleLog.IsOn()) ModLog.Every("Functions.FirstPage:24", RuleLog.StatusSeconds, $"Functions.FirstPage: returns -1 - inputs (pages={pages})");
        return -1;
    }

    internal static bool PageShown(bool[] pages, int page)
    {
        // A negative or out-of-range index gives false instead of throwing, so -1 from FirstPage
        // can be passed in directly.
        bool returnValue = pages != null && page >= 0 && page < pages.Length && pages[page];
        if (RuleLog.IsOn()) ModLog.Every("Functions.PageShown:75", RuleLog.StatusSeconds, $"Functions.PageShown: returns {returnValue}");
        return returnValue;
    }
}
