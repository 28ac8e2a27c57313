/*
 * Carries a value saved under an old section and key over to a newly bound entry. It reads
 * BepInEx's orphaned entries, values found in the file with no bound entry, through reflection,
 * because the property may not be public. A value is copied only when the new entry still holds
 * its default, so a setting the user already chose is kept. Move returns true only when it copies.
 * Failed reflection or a rejected value is logged as a warning and returns false.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx.Configuration;
using KydlCore.Common;

namespace ChestDecor.Configuration;

internal static class ConfigMigration
{
    internal static bool Move<T>(ConfigFile c, string oldSection, string oldKey, ConfigEntry<T> entry)
    {
        try
        {
            PropertyInfo orphanedEntries = typeof(ConfigFile).GetProperty("OrphanedEntries",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // If the property is missing or not a dictionary, orphaned is null and the method
            // reports nothing to move.
            IDictionary orphaned = orphanedEntries?.GetValue(c, null) as IDictionary;
            // Lookup relies on ConfigDefinition equality by section and key, so the keys must
            // match the old file exactly.
            ConfigDefinition legacy = new ConfigDefinition(oldSection, oldKey);
            if (orphaned == null || !orphaned.Contains(legacy))
            {
                ModLog.Verbose($"ConfigMigration: nothing to move for [{oldSection}] {oldKey}");
                return false;
            }
            string serialized = orphaned[legacy] as string;
            // Equals is used rather than == because T is unconstrained. An entry that differs from
            // its default wins over the old value.
            if (!Equals(entry.Value, entry.DefaultValue))
            {
                ModLog.Verbose($"ConfigMigration: [{entry.Definition.Section}] {entry.Definition.Key} is already set, the old [{oldSection}] {oldKey} is dropped");
                return false;
            }
            entry.SetSerializedValue(serialized);
            ModLog.Info($"Config: [{oldSection}] {oldKey} = {serialized} kept as [{entry.Definition.Section}] {entry.Definition.Key}");
            return true;
        }
        catch (TargetInvocationException exception)
        {
            ModLog.Warn($"Config: moving [{oldSection}] {oldKey} failed: {exception.InnerException?.Message}");
            return false;
        }
        catch (ArgumentException exception)
        {
            ModLog.Warn($"Config: moving [{oldSection}] {oldKey} failed: {exception.Message}");
            return false;
        }
    }
}
