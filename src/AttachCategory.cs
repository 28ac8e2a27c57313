/*
 * Defines catalogue categories as bit flags that combine with bitwise OR, where each named value
 * occupies its own bit.
 */
using System;

namespace ChestDecor
{
    /// <summary>Catalogue categories for attachable items.</summary>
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
