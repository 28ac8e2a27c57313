using System;
using System.Reflection;
using BepInEx.Configuration;

namespace ChestDecor
{
    /// <summary>
    /// Moves settings between mod versions: when an entry was renamed or moved to
    /// another section before, the old config value is carried over instead of being
    /// lost.
    /// </summary>
    internal static class ConfigMigration
    {
        /// <summary>
        /// Moves the value sitting in [<paramref name="oldSection"/>] <paramref name="oldKey"/>
        /// (from an older mod version, now an orphaned entry) to the entry when the entry
        /// still has its default value. Does nothing when the entry was already changed by
        /// the player or when no old value exists.
        /// </summary>
        /// <returns>True when a value was moved.</returns>
        internal static bool Move<T>(ConfigFile c, string oldSection, string oldKey,
            ConfigEntry<T> entry)
        {
            // Reflection and value conversion can throw. Both are logged as warnings and the entry
            // keeps its current value.
            try
            {
                PropertyInfo pi = typeof(ConfigFile).GetProperty(
                    "OrphanedEntries", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                System.Collections.IDictionary orphaned = pi != null
                    ? pi.GetValue(c, null) as System.Collections.IDictionary : null;
                ConfigDefinition def = new ConfigDefinition(oldSection, oldKey);
                if (orphaned == null || !orphaned.Contains(def))
                {
                    ModLog.Verbose("ConfigMigration: nothing to move for [" + oldSection + "] " + oldKey);
                    return false;
                }
                // This is null when the stored old value is not a string.
                string old = orphaned[def] as string;
                // The check compares against the default, so an entry the player set back to
                // exactly its default counts as untouched and is overwritten. object.Equals
                // handles boxed value types.
                if (!object.Equals(entry.Value, entry.DefaultValue))
                {
                    // the player already decided at the new place - keep that decision
                    ModLog.Verbose("ConfigMigration: [" + entry.Definition.Section + "] " + entry.Definition.Key +
                                      " is already set, the old [" + oldSection + "] " + oldKey + " is dropped");
                    return false;
                }
                // The old text is parsed as the file would be. Example: old [General] Default
                // Colour Mode = Full becomes Full under [Colours]. This fires the entry's
                // SettingChanged, and the orphaned entry is left in place.
                entry.SetSerializedValue(old);
                ModLog.Info("Config: [" + oldSection + "] " + oldKey + " = " + old +
                              " kept as [" + entry.Definition.Section + "] " + entry.Definition.Key);
                return true;
            }
            catch (TargetInvocationException ex)
            { ModLog.Warn("Config: moving [" + oldSection + "] " + oldKey + " failed: " + ex.InnerException?.Message); return false; }
            catch (ArgumentException ex)
            { ModLog.Warn("Config: moving [" + oldSection + "] " + oldKey + " failed: " + ex.Message); return false; }
        }
    }
}
