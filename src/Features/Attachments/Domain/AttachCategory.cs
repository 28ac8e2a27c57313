/*
 * Kinds of item an attach-list row can offer; each value other than None is its own single bit, so
 * kinds combine with | and None means no kind.
 */
using System;

namespace ChestDecor.Features.Attachments.Domain
{
    /// <summary>
    /// What kind of item an attach-list row offers (combinable flags).
    /// </summary>
    [Flags]
    public enum AttachCategory
    {
        None = 0,
        Trophy = 1,
        Weapon = 2,
        Armor = 4,
        Trader = 8,
        Decor = 16,
        Ammo = 64,
        Food = 128,
        Drop = 256,
        Produce = 512,
        KyItems = 1024,
    }
}
