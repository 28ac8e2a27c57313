/*
 * Registers the add-on's GUID, name and version with KyNetwork when the class is first used, and
 * marks entries as decided by the server through that registration. In Awake the first use is
 * ShareAdminOnly, called after the settings are bound. Start logs the registration, and Share and
 * ShareAdminOnly log and pass back what KyNetwork returns.
 */
using BepInEx.Configuration;
using ChestDecor.Bootstrap;
using KydlCore.Common;
using KydlCore.ServerSync;

namespace ChestDecor.Configuration
{
    /// <summary>
    /// Server sync registration for the plugin's settings (<see cref="KydlCore.Common.KyNetwork" />).
    /// </summary>
    internal static class ModSync
    {
        /// <summary>
        /// Identity to the server: GUID, name and version.
        /// </summary>
        internal static readonly ConfigSync Sync = KyNetwork.Register(Plugin.ModGuid, Plugin.ModName, Plugin.ModVersion);

        /// <summary>Starts the connection (after the settings are bound).</summary>
        internal static void Start()
        {
            ModLog.Verbose("ModSync.Start: network check active for " + Sync.Name + " " + Sync.CurrentVersion +
                           $" (required on every player: {Sync.ModRequired})");
        }

        internal static ConfigEntry<T> Share<T>(ConfigEntry<T> entry)
        {
            // The entry KyNetwork.Share returns is what the caller gets; the log line runs only
            // after this call returns.
            var shared = KyNetwork.Share(Sync, entry);
            ModLog.Verbose("ModSync.Share: [" + entry.Definition.Section + "] " + entry.Definition.Key +
                           $" is decided by the server (mod version {Plugin.ModVersion})");
            return shared;
        }

        /// <summary>Marks the admin-only settings of the file as decided by the server.</summary>
        internal static int ShareAdminOnly(ConfigFile config)
        {
            var marked = KyNetwork.ShareAdminOnly(Sync, config);
            // The count is returned to Awake, which does not use it.
            ModLog.Verbose($"ModSync.ShareAdminOnly: {marked} admin-only setting(s) decided by the server");
            return marked;
        }
    }
}
