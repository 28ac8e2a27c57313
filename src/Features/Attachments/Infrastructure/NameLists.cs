/*
 * A dictionary of name lists whose keys compare ignoring case. It logs its comparer type when
 * created.
 */
using System;
using System.Collections.Generic;
using KydlCore.Common;

namespace ChestDecor.Features.Attachments.Infrastructure
{
    /// <summary>
    /// Case-insensitive string-to-name-list store that logs when it is created (so BepInEx LogOutput shows which lists exist).
    /// </summary>
    internal sealed class NameLists : Dictionary<string, List<string>>
    {
        internal NameLists() : base(StringComparer.OrdinalIgnoreCase)
        {
            ModLog.Verbose("NameLists: created, comparer " + Comparer.GetType().Name);
        }
    }
}
