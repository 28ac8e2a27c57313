/*
 * Declares every config entry of the mod and binds them in one Bind call, which takes a snapshot
 * of the file, binds each entry, carries old values over from renamed or moved keys and then hooks
 * the change handlers. Renamed switches get their old value as the Bind default through Old and
 * OldFloat. Both read BepInEx's OrphanedEntries dictionary by reflection. Values that only moved
 * to another section are copied afterwards with ConfigMigration.Move, which needs the bound entry.
 * The read-only properties combine the master switch with each function switch, and they treat an
 * entry that is still null, before Bind, as on.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using KydlCore.Common;
using UnityEngine;

namespace ChestDecor
{
    /// <summary>BepInEx config surfaced in the BepInEx Configuration Manager.</summary>
    internal static class ModSettings
    {
        /// <summary>
        /// Every entry stays null until Bind runs. The On, ColoursOn, AttachmentsOn and CameraOn
        /// properties read a null entry as on, so code that asks before Bind sees every function
        /// enabled.
        /// </summary>
        public static ConfigEntry<bool> EnableMod;
        public static ConfigEntry<KeyboardShortcut> Hotkey;
        public static ConfigEntry<bool> RequireAccess;
        public static ConfigEntry<bool> OnlyPlayerBuilt;
        public static ConfigEntry<bool> ShowHoverHint;
        public static ConfigEntry<bool> ColoursEnable;
        public static ConfigEntry<bool> LivePreview;
        public static ConfigEntry<ColorMode> DefaultMode;
        public static ConfigEntry<bool> SplitParts;
        public static ConfigEntry<bool> AttachmentsEnable;
        public static ConfigEntry<int> MaxAttachments;
        public static ConfigEntry<bool> FreeAttachments;
        public static ConfigEntry<bool> RequireKnown;
        public static ConfigEntry<bool> RefundOnRemove;
        public static ConfigEntry<string> ExtraDecorPrefabs;
        public static ConfigEntry<bool> IncludeTreeSaplings;
        public static ConfigEntry<string> IgnoredIngredientsSetting;
        public static ConfigEntry<bool> FreeCameraEnabled;
        public static ConfigEntry<float> FreeCameraMaxDistance;
        public static ConfigEntry<float> FreeCameraSpeed;
        public static ConfigEntry<float> FreeCameraLookSpeed;
        public static ConfigEntry<bool> DebugLog;

        /// <summary>
        /// The Debug and Window tunables are built when the class is first used, not in Bind. Bind
        /// only subscribes to changes of ShowTestItems and AttachRowsPerPage.
        /// </summary>
        public static readonly Tunable<bool> DumpTextures = new Tunable<bool>(
            "Debug", "DumpTextures", false,
            "Writes the chest textures and the detected part masks as PNG files to " +
            "BepInEx/cache/ChestDecorDump (once per texture per game start).");
        public static readonly Tunable<bool> DumpCatalog = new Tunable<bool>(
            "Debug", "DumpCatalog", false,
            "Writes the attachable items (categories, costs, sources) and the left-out " +
            "candidates (with the reason) to BepInEx/cache/ChestDecorDump/AttachCatalog.txt " +
            "whenever the list is built.");
        public static readonly Tunable<bool> VerboseModelDiagnostics = new Tunable<bool>(
            "Debug", "VerboseModelDiagnostics", false,
            "Logs renderer / LOD filtering details for prefabs that have no usable model " +
            "(why an item is left out).");
        public static readonly Tunable<bool> ShowTestItems = new Tunable<bool>(
            "Debug", "ShowTestItems", false,
            "Lists developer / test items (\"test\" in the prefab or shown name) in the " +
            "Attach items tab. Applies at once.");
        public static readonly Tunable<bool> LogPartScan = new Tunable<bool>(
            "Debug", "LogPartScan", false,
            "Writes a one-time report per chest type listing every renderer and material " +
            "and which became colourable parts.");
        public static readonly Tunable<float> MaxWindowDistance = new Tunable<float>(
            "Window", "MaxWindowDistance", 10f, 3f, 30f,
            "The decorate window closes when the player is further than this from the chest (metres).");
        public static readonly Tunable<float> AttachRefreshSeconds = new Tunable<float>(
            "Window", "AttachRefreshSeconds", 1.5f, 0.25f, 10f,
            "How often the Attach items rows re-check what the player can afford (seconds).");
        public static readonly Tunable<int> AttachRowsPerPage = new Tunable<int>(
            "Window", "AttachRowsPerPage", 8, 4, 20,
            "Rows on one page of the Attach items list (the window scrolls when they do not fit).");

        /// <summary>
        /// When false the mod does nothing at all: no hotkey, no hover hint, no window.
        /// </summary>
        public static bool On => EnableMod == null || EnableMod.Value;

        /// <summary>True when the Colours page should be shown (and the hover hint).</summary>
        public static bool ColoursOn => Functions.IsOn(On, ColoursEnable == null || ColoursEnable.Value);

        /// <summary>True when the Attach items / Position items pages should be shown (and the hover hint).</summary>
        public static bool AttachmentsOn => Functions.IsOn(On, AttachmentsEnable == null || AttachmentsEnable.Value);

        /// <summary>True when the free camera circle may be used while the window is open.</summary>
        public static bool CameraOn => Functions.IsOn(On, FreeCameraEnabled == null || FreeCameraEnabled.Value);

        /// <summary>True when the hotkey / hover hint apply: the mod is on and at least one function is.</summary>
        public static bool AnyEditorPage => ColoursOn || AttachmentsOn;

        /// <summary>
        /// An orphaned entry of BepInEx/config/com.velvemex.chestdecor.cfg as a decimal, or the
        /// default when it is absent or broken.
        /// </summary>
        private static float OldFloat(ConfigFile c, string section, string key, float fallback)
        {
            // The lookup uses both public and non-public flags, so it finds the property whatever
            // its visibility. When the property is missing, pi is null and the method returns the
            // fallback.
            PropertyInfo pi = typeof(ConfigFile).GetProperty(
                "OrphanedEntries", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            System.Collections.IDictionary orphaned = pi != null
                ? pi.GetValue(c, null) as System.Collections.IDictionary : null;
            // The dictionary is keyed by ConfigDefinition, so section and key must name the old
            // entry exactly as it was written.
            ConfigDefinition def = new ConfigDefinition(section, key);
            if (orphaned != null && orphaned.Contains(def))
            {
                float parsed;
                // A null value becomes an empty string, which fails to parse and gives the
                // fallback. Invariant culture reads '0.35' the same on every system locale.
                // NumberStyles.Float allows no group separator, so '0,35' fails.
                if (float.TryParse((orphaned[def] as string ?? "").Trim(),
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out parsed))
                    return parsed;
            }
            // An absent entry, a missing property and unparsable text all end here with the
            // caller's fallback.
            return fallback;
        }

        /// <summary>
        /// The old value of a renamed switch, read from the orphaned entries of
        /// BepInEx/config/com.velvemex.chestdecor.cfg. Several names are checked in
        /// turn; true when none of them is there.
        /// </summary>
        private static bool Old(ConfigFile c, params string[] sectionAndKey)
        {
            // This is the same reflective lookup as in OldFloat. A null dictionary makes the loop
            // below run zero times.
            System.Reflection.PropertyInfo pi = typeof(ConfigFile).GetProperty(
                "OrphanedEntries", System.Reflection.BindingFlags.NonPublic |
                                   System.Reflection.BindingFlags.Public |
                                   System.Reflection.BindingFlags.Instance);
            System.Collections.IDictionary orphaned = pi != null
                ? pi.GetValue(c, null) as System.Collections.IDictionary : null;
            // The arguments are read as section and key pairs. The null check sits in the loop
            // condition, and because i + 1 must stay inside the array, a trailing name without a
            // pair is ignored.
            for (int i = 0; orphaned != null && i + 1 < sectionAndKey.Length; i += 2)
            {
                ConfigDefinition def = new ConfigDefinition(sectionAndKey[i], sectionAndKey[i + 1]);
                // A missing name, or a value that is not a boolean, moves on to the next pair. For
                // example, 'Enable mod' = 'yes' and 'EnableAll' = 'false' give false.
                if (!orphaned.Contains(def)) continue;
                bool parsed;
                // bool.TryParse accepts True or False in any letter case, and surrounding
                // whitespace has already been trimmed.
                if (bool.TryParse(((orphaned[def] as string) ?? "").Trim(), out parsed))
                    return parsed;
            }
            // Every caller falls back to true, so a switch with no readable old value starts on.
            return true;
        }

        /// <summary>
        /// Must run before anything reads the entries. For a key already in the file, c.Bind
        /// returns the saved value; the default given here is used only when the key is not there
        /// yet.
        /// </summary>
        public static bool Bind(ConfigFile c)
        {
            // what is in the config file today - before our entries rewrite it
            string[] disk = KydlCore.Common.ConfigTools.Capture(c);

            // Old runs before this Bind and only supplies the default, so it matters only when
            // [General] Enable Mod is not yet in the file. Both older spellings are tried, 'Enable
            // mod' first.
            EnableMod = c.Bind("General", "Enable Mod", Old(c,
                    "General", "Enable mod", "General", "EnableAll"),
                ConfigOrder.First("Switches Chest Decor on / off while playing. " +
                    "Off: no hotkey, no hover hint and no window; decorated chests keep their look."));
            // The default shortcut is the K key with no modifiers.
            Hotkey = c.Bind("General", "Customize Hotkey",
                new KeyboardShortcut(KeyCode.K),
                "Look at a chest and press this key to open the decorate window (colours, attachments, positions).");
            RequireAccess = c.Bind("General", "Require Chest Access", true,
                "Only allow decorating chests you could also open (private chests, wards).");
            OnlyPlayerBuilt = c.Bind("General", "Only Player Built Chests", true,
                "Only allow decorating chests that players built (not world-generated loot chests).");
            ShowHoverHint = c.Bind("General", "Show Hover Hint", true,
                "Add a '[key] Decorate chest' line to the chest hover text.");
            // ColoursEnable, AttachmentsEnable and FreeCameraEnabled live in General now. Each
            // takes its old section's Enable value as its default, and is on when that value is
            // absent.
            ColoursEnable = c.Bind("General", "Enable Colours", Old(c,
                    "Colours", "Enable"),
                "The Colours page of the decorate window (colour the parts of a chest). " +
                "Off: the page is hidden. Needs EnableMod to be on as well.");
            LivePreview = c.Bind("Colours", "Live Preview", false,
                "Apply colour changes to the chest immediately while editing, " +
                "instead of only when pressing Preview.");
            DefaultMode = c.Bind("Colours", "Default Colour Mode", ColorMode.Tint,
                "Colour mode used for parts that have no colour yet. " +
                "Tint multiplies the chest's existing texture (dark textures stay dark). " +
                "Full repaints the texture so dark chests change colour too. " +
                "You can still switch per part in the editor.");
            SplitParts = c.Bind("Colours", "Split Texture Into Parts", true,
                "Most chests use one material and one texture for both wood and metal. " +
                "When enabled, the texture is analysed and split into two colour regions " +
                "(base / trim) that can be coloured separately. Disable to colour each " +
                "material as a single part.");
            AttachmentsEnable = c.Bind("General", "Enable Attachments", Old(c,
                    "Attachments", "Enable"),
                "The Attach items and Position items pages of the decorate window " +
                "(attach decorations to a chest). Off: the pages are hidden; attachments " +
                "already on chests stay visible. Needs EnableMod to be on as well.");
            // AcceptableValueRange limits the entry to 1 through 8.
            MaxAttachments = c.Bind("Attachments", "Max Attachments Per Chest", 5,
                new ConfigDescription(
                    "How many items can be attached to one chest.",
                    new AcceptableValueRange<int>(1, 8)));
            FreeAttachments = c.Bind("Attachments", "Free Attachments", false,
                "Attaching costs nothing. Mostly useful for admins / testing. " +
                "Items attached while this is on are remembered as free and are never refunded, " +
                "even after you turn it off. Items that were paid for are still refunded " +
                "(exactly what was paid) when removed.");
            RequireKnown = c.Bind("Attachments", "Require Known Recipe", true,
                "Only allow attaching things whose recipe / piece you have already unlocked.");
            RefundOnRemove = c.Bind("Attachments", "Refund On Remove", true,
                "Removing an attachment drops the materials it cost at your feet: crafted " +
                "items and furniture are broken down into their ingredients, trader goods " +
                "give back the coins. The finished item is never returned. " +
                "Each attachment remembers exactly what was paid, so recipe or config " +
                "changes made afterwards do not change the refund.");
            ExtraDecorPrefabs = c.Bind("Attachments", "Extra Decorative Prefabs", "",
                "Comma separated prefab names (items or pieces) to list under 'Decor' in " +
                "addition to the hammer's Furniture category, e.g. 'Cloudberry,Pickable_Mushroom'. " +
                "Takes effect immediately.");
            IncludeTreeSaplings = c.Bind("Attachments", "Include Tree Saplings", true,
                "List the small saplings of trees (Beech, Birch, Oak, Fir, Pine, ...) under " +
                "'Produce', planted with the tree's seed, cone or acorn. Only the sapling is " +
                "ever shown, never the grown tree. Off: no trees at all (the seeds, cones and " +
                "acorns stay listed). Takes effect immediately.");
            // The default holds the two idol names, so a fresh config already leaves them out.
            IgnoredIngredientsSetting = c.Bind("Attachments", "Ignored Ingredients",
                "BattleIdol,ProtectionIdol",
                "Comma separated ingredient names that are left out of every attachment cost, " +
                "e.g. items some recipes list only for upgrading. The Battle / Protection Idols " +
                "(Upgrader1..7Weapon / Armor) are always left out. Matches the prefab or item " +
                "name, ignoring case, spaces and symbols. Takes effect immediately.");
            FreeCameraEnabled = c.Bind("General", "Enable Camera", Old(c,
                    "Camera", "Enable"),
                "While the decorate window is open, let the camera circle the chest " +
                "(WASD / arrows or hold right mouse to circle, mouse wheel or E / Q to zoom, " +
                "F to go back to the normal camera). Needs no admin rights.");
            FreeCameraMaxDistance = c.Bind("Camera", "Camera Max Distance", 5f,
                new ConfigDescription(
                    "Furthest the camera may zoom out from the chest, in metres (closest is always 1 m from it).",
                    new AcceptableValueRange<float>(3f, 10f)));
            FreeCameraSpeed = c.Bind("Camera", "Camera Speed", 3f,
                new ConfigDescription(
                    "How fast the keys circle (x 30 degrees per second) and zoom (metres per second); hold Shift for 3x.",
                    new AcceptableValueRange<float>(0.5f, 20f)));
            // The default comes from the old 'Camera Look Sensitivity' key. An old value of 0.35
            // makes 0.35 the default of the new key; a missing or broken value gives 0.2.
            FreeCameraLookSpeed = c.Bind("Camera", "Camera Turn Sensitivity",
                OldFloat(c, "Camera", "Camera Look Sensitivity", 0.2f),
                new ConfigDescription(
                    "How far the camera circles per pixel of mouse movement (right mouse drag), in degrees.",
                    new AcceptableValueRange<float>(0.02f, 1f)));
            // ModLog's verbose gate reads this entry, so verbose lines appear only once it is
            // bound and set on.
            DebugLog = c.Bind("DebugLog", "Enable", false,
                "Writes detailed lines about everything the mod does to the BepInEx log " +
                "(for bug reports). Leave off while playing normally.");

            // Gets the snapshot taken before any entry was bound, and runs only after the last
            // Bind.
            KydlCore.Common.ConfigTools.ApplyCommaFix(c, disk);
            // Move copies an orphaned value into the new entry only while that entry still holds
            // its default. For example, an old [General] Live Preview = true switches on the new
            // [Colours] Live Preview, whose default is false, but a [Colours] value the player
            // already changed is kept. These calls need the bound entries, so they come after the
            // Binds.
            ConfigMigration.Move(c, "General", "Live Preview", LivePreview);
            ConfigMigration.Move(c, "General", "Default Colour Mode", DefaultMode);
            ConfigMigration.Move(c, "General", "Split Texture Into Parts", SplitParts);
            // Move compares against DefaultValue, and this entry's default came from Old. A
            // freshly bound Enable Camera therefore still counts as unchanged, and an orphaned
            // [Camera] Free Camera value replaces what Old supplied.
            ConfigMigration.Move(c, "Camera", "Free Camera", FreeCameraEnabled);
            // Runs after the migrations have read the orphaned entries.
            KydlCore.Common.ConfigTools.DropRemoved(c);

            // Turning the master switch off closes an open window; turning it on only logs.
            EnableMod.SettingChanged += (s, e) =>
            {
                ModLog.Info("Config: Enable Mod = " + EnableMod.Value +
                              (EnableMod.Value ? ", Chest Decor is on"
                                               : ", Chest Decor is inert (no hotkey, hint or window)"));
                if (!EnableMod.Value) ChestDecorUI.Close();
            };
            // A change to a function switch closes the window whichever way it goes, because these
            // switches decide which pages it has.
            ColoursEnable.SettingChanged += (s, e) =>
            {
                ModLog.Info("Config: [Colours] Enable = " + ColoursEnable.Value);
                ChestDecorUI.Close();
            };
            AttachmentsEnable.SettingChanged += (s, e) =>
            {
                ModLog.Info("Config: [Attachments] Enable = " + AttachmentsEnable.Value);
                ChestDecorUI.Close();
            };
            FreeCameraEnabled.SettingChanged += (s, e) =>
            {
                ModLog.Info("Config: [Camera] Enable = " + FreeCameraEnabled.Value);
                ChestDecorUI.Close();
            };
            // These settings shape the attachment list, so a change marks it for a rebuild through
            // Plugin.OnCatalogSettingChanged.
            ShowTestItems.SettingChanged += (s, e) =>
                Plugin.OnCatalogSettingChanged("ShowTestItems");
            ExtraDecorPrefabs.SettingChanged += (s, e) =>
                Plugin.OnCatalogSettingChanged("Extra Decorative Prefabs");
            IncludeTreeSaplings.SettingChanged += (s, e) =>
                Plugin.OnCatalogSettingChanged("Include Tree Saplings");
            IgnoredIngredientsSetting.SettingChanged += (s, e) =>
            {
                // The ignored-ingredient list is invalidated first, and only then is the catalog
                // change announced.
                IgnoredIngredients.Invalidate();
                Plugin.OnCatalogSettingChanged("Ignored Ingredients");
            };
            // These settings are passed to ChestDecorUI.SettingsChanged under their display name
            // instead of closing the window.
            MaxAttachments.SettingChanged += (s, e) =>
                ChestDecorUI.SettingsChanged("Max Attachments Per Chest");
            FreeAttachments.SettingChanged += (s, e) =>
                ChestDecorUI.SettingsChanged("Free Attachments");
            RequireKnown.SettingChanged += (s, e) =>
                ChestDecorUI.SettingsChanged("Require Known Recipe");
            AttachRowsPerPage.SettingChanged += (s, e) =>
                ChestDecorUI.SettingsChanged("AttachRowsPerPage");
            // The summary is verbose, so it is written only when DebugLog, bound above, is on.
            ModLog.Verbose("Config: bound (Enable Mod " + EnableMod.Value + ", hotkey " + Hotkey.Value +
                              ", max attachments " + MaxAttachments.Value + ", colours " + ColoursEnable.Value +
                              ", attachments " + AttachmentsEnable.Value + ", camera " + FreeCameraEnabled.Value +
                              ", debug log " + DebugLog.Value + ")");
            // Only four of the entries are checked for null.
            return EnableMod != null && Hotkey != null && FreeCameraLookSpeed != null && DebugLog != null;
        }
    }
}
