using System;
using System.Collections;
using System.Reflection;
using BepInEx.Configuration;
using KydlCore.Common;

namespace ChestDecor
{
    // recovers a setting whose name / section changed in a later version. Reads the old line out of
    // ConfigFile.OrphanedEntries and sets it on the new entry - but only when the new entry is still
    // on its default, so a value already chosen under the new name always wins.
    internal static class ConfigMigration
    {
        // true -> the old value is the one in effect now
        internal static bool Move<T>(ConfigFile c, string oldSection, string oldKey, ConfigEntry<T> entry)
        {
            // OrphanedEntries is not public API, so it is read by reflection and any reflection
            // failure is logged and treated as nothing moved.
            try
            {
                PropertyInfo oprop = typeof(ConfigFile).GetProperty("OrphanedEntries",
                    BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                IDictionary orphans = oprop != null ? oprop.GetValue(c, null) as IDictionary : null;
                ConfigDefinition def = new ConfigDefinition(oldSection, oldKey);
                // No orphan under the old name means the setting never existed in this file or was
                // already moved and dropped.
                if (orphans == null || !orphans.Contains(def))
                {
                    ModLog.Verbose("ConfigMigration: nothing to move for [" + oldSection + "] " + oldKey);
                    return false;
                }
                // The orphan holds the raw text from the file, parsed by the new entry's own
                // converter when set.
                string raw = orphans[def] as string;
                // already set under the new name -> the old one is dropped
                if (!object.Equals(entry.Value, entry.DefaultValue))
                {
                    ModLog.Verbose("ConfigMigration: [" + entry.Definition.Section + "] " + entry.Definition.Key
                               + " is already set, the old [" + oldSection + "] " + oldKey + " is dropped");
                    return false;
                }
                // A value that cannot be parsed for the entry's type surfaces as an exception
                // caught below.
                entry.SetSerializedValue(raw);
                ModLog.Info("Config: [" + oldSection + "] " + oldKey + " = " + raw
                            + " kept as [" + entry.Definition.Section + "] " + entry.Definition.Key);
                return true;
            }
            catch (TargetInvocationException ex) { ModLog.Warn("Config: moving [" + oldSection + "] " + oldKey + " failed: " + (ex.InnerException != null ? ex.InnerException.Message : ex.Message)); return false; }
            catch (ArgumentException ex) { ModLog.Warn("Config: moving [" + oldSection + "] " + oldKey + " failed: " + ex.Message); return false; }
        }
    }
}
