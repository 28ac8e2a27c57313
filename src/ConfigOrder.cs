using BepInEx.Configuration;

namespace ChestDecor
{
    /// <summary>
    /// Placement settings for an entry as read by BepInEx.ConfigurationManager.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        /// Higher orders are drawn further up.
        /// </summary>
        public int? Order;
    }

    /// <summary>
    /// <see cref="BepInEx.Configuration.ConfigDescription"/> with ConfigurationManager
    /// placement. Higher orders are drawn first.
    /// </summary>
    internal static class ConfigOrder
    {
        /// <summary>Above every ordinary setting: the master switch comes first inside the mod's block.</summary>
        public const int FirstOrder = 1000;
        /// <summary>Below every ordinary setting: rarely used options are pushed down inside the mod's block.</summary>
        public const int LastOrder = -1000;

        /// <summary>Description with the most prominent placement (drawn first within the mod).</summary>
        public static ConfigDescription First(string description) =>
            new ConfigDescription(description, null, new ConfigurationManagerAttributes { Order = FirstOrder });

        /// <summary>Description with the least prominent placement (drawn last within the mod).</summary>
        public static ConfigDescription Last(string description) =>
            new ConfigDescription(description, null, new ConfigurationManagerAttributes { Order = LastOrder });
    }
}
