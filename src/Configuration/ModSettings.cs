/*
 * Holds the add-on's settings as static entries bound from the BepInEx config file, plus the
 * derived On switches that the rest of the code reads. Bind must run once before those entries are
 * used. It binds the general entries, then the colour, attachment and camera entries, then debug
 * logging, and takes several defaults from old keys still stored in the file. After binding it
 * runs the comma fix, moves old keys into the new entries, drops removed keys and attaches change
 * handlers. Those handlers close the window or mark the attachment list for rebuild, and the
 * Tunable fields are created with the class itself, apart from Bind.
 */
using BepInEx.Configuration;
using ChestDecor.Bootstrap;
using ChestDecor.Core;
using ChestDecor.Features.Attachments.Infrastructure;
using ChestDecor.Features.Decoration.Infrastructure;
using ChestDecor.Presentation.Editor;
using KydlCore.Common;
using UnityEngine;

namespace ChestDecor.Configuration
{
    /// <summary>
    /// All config entries.
    /// </summary>
    internal static class ModSettings
    {
        /// <summary>
        /// Old reads its string arguments as section/key pairs, so its loop steps by this many and
        /// needs both halves of a pair to be present.
        /// </summary>
        private const int PairLength = 2;

        // Attach limits
        private const int DefaultMaxAttachments = 5;

        // Camera
        private const float DefaultCameraDistance = 5f;
        /// <summary>
        /// Camera defaults, each inside its entry's range: 5 within 3 to 10 metres, and 3 within
        /// 0.5 to 20.
        /// </summary>
        private const float DefaultCameraSpeed = 3f;
        /// <summary>
        /// Also the fallback OldFloat returns when the file holds no readable old look sensitivity;
        /// it lies within the 0.02 to 1.0 range.
        /// </summary>
        private const float DefaultLookSensitivity = 0.2f;

        /// <summary>
        /// These stay null until Bind runs. The On properties below read a null entry as switched
        /// on, while code that reads .Value directly needs Bind to have run.
        /// </summary>
        internal static ConfigEntry<bool> EnableMod { get; private set; }
        internal static ConfigEntry<KeyboardShortcut> Hotkey { get; private set; }
        /// <summary>
        /// Not a ConfigEntry: KyPadCombo.Bind binds the pad combo text under General and returns
        /// this object.
        /// </summary>
        internal static KyPadCombo DecorPad { get; private set; }
        internal static ConfigEntry<bool> RequireAccess { get; private set; }
        internal static ConfigEntry<bool> OnlyPlayerBuilt { get; private set; }
        internal static ConfigEntry<bool> ShowHoverHint { get; private set; }

        internal static ConfigEntry<bool> ColoursEnable { get; private set; }
        internal static ConfigEntry<bool> LivePreview { get; private set; }
        internal static ConfigEntry<ColorMode> DefaultMode { get; private set; }
        internal static ConfigEntry<bool> SplitParts { get; private set; }

        internal static ConfigEntry<bool> AttachmentsEnable { get; private set; }
        internal static ConfigEntry<int> MaxAttachments { get; private set; }
        internal static ConfigEntry<bool> FreeAttachments { get; private set; }
        internal static ConfigEntry<bool> RequireKnown { get; private set; }
        internal static ConfigEntry<bool> RefundOnRemove { get; private set; }
        internal static ConfigEntry<string> ExtraDecorPrefabs { get; private set; }
        internal static ConfigEntry<bool> IncludeTreeSaplings { get; private set; }
        internal static ConfigEntry<string> IgnoredIngredientsSetting { get; private set; }

        internal static ConfigEntry<bool> FreeCameraEnabled { get; private set; }
        internal static ConfigEntry<float> FreeCameraMaxDistance { get; private set; }
        internal static ConfigEntry<float> FreeCameraSpeed { get; private set; }
        internal static ConfigEntry<float> FreeCameraLookSpeed { get; private set; }

        internal static ConfigEntry<bool> DebugLog { get; private set; }
        /// <summary>
        /// Created when the class is first used, not by Bind. HookChanges still subscribes to
        /// ShowTestItems and AttachRowsPerPage, and static initialisation makes sure these exist by
        /// then.
        /// </summary>
        internal static readonly Tunable<bool> DumpTextures = new Tunable<bool>("Debug", "DumpTextures", false,
            "Writes the chest textures and the detected part masks as PNG files to BepInEx/cache/ChestDecorDump (once per texture per game start).");
        internal static readonly Tunable<bool> DumpCatalog = new Tunable<bool>("Debug", "DumpCatalog", false,
            "Writes the attachable items (categories, costs, sources) and the left-out candidates (with the reason) to BepInEx/cache/ChestDecorDump/AttachCatalog.txt whenever the list is built.");
        internal static readonly Tunable<bool> VerboseModelDiagnostics = new Tunable<bool>("Debug", "VerboseModelDiagnostics", false,
            "Logs renderer / LOD filtering details for prefabs that have no usable model (why an item is left out).");
        internal static readonly Tunable<bool> ShowTestItems = new Tunable<bool>("Debug", "ShowTestItems", false,
            "Lists developer / test items (\"test\" in the prefab or shown name) in the Attach items tab. Applies at once.");
        internal static readonly Tunable<bool> LogPartScan = new Tunable<bool>("Debug", "LogPartScan", false,
            "Writes a one-time report per chest type listing every renderer and material and which became colourable parts.");
        internal static readonly Tunable<float> MaxWindowDistance = new Tunable<float>("Window", "MaxWindowDistance", 10f, 3f, 30f,
            "The decorate window closes when the player is further than this from the chest (metres).");
        internal static readonly Tunable<float> AttachRefreshSeconds = new Tunable<float>("Window", "AttachRefreshSeconds", 1.5f, 0.25f, 10f,
            "How often the Attach items rows re-check what the player can afford (seconds).");
        internal static readonly Tunable<int> AttachRowsPerPage = new Tunable<int>("Window", "AttachRowsPerPage", 8, 4, 20,
            "Rows on one page of the Attach items list (the window scrolls when they do not fit).");

        /// <summary>
        /// Before Bind, EnableMod is null and the add-on counts as on; afterwards the stored value
        /// decides.
        /// </summary>
        internal static bool On => EnableMod == null || EnableMod.Value;
        /// <summary>
        /// Each feature switch is passed with On to Functions.IsOn; an unbound switch passes true
        /// in its place.
        /// </summary>
        internal static bool ColoursOn => Functions.IsOn(On, ColoursEnable == null || ColoursEnable.Value);
        internal static bool AttachmentsOn => Functions.IsOn(On, AttachmentsEnable == null || AttachmentsEnable.Value);
        internal static bool CameraOn => Functions.IsOn(On, FreeCameraEnabled == null || FreeCameraEnabled.Value);
        /// <summary>
        /// The camera switch does not count here: the editor has a page only when colours or
        /// attachments are available.
        /// </summary>
        internal static bool AnyEditorPage => ColoursOn || AttachmentsOn;

        /// <summary>
        /// Reads a float that the file still holds under a key no entry binds, found through
        /// ConfigFile's OrphanedEntries property by reflection, and parses it with invariant
        /// culture. It returns fallback when the property is not found, the key is absent or the
        /// text is not a number. For example, "0.35" gives 0.35, while "0,35" fails because
        /// NumberStyles.Float allows no group separator, so it gives the fallback.
        /// </summary>
        private static float OldFloat(ConfigFile c, string section, string key, float fallback)
        {
            if (RuleLog.IsOn()) { ModLog.Verbose($"ModSettings.OldFloat(c={c}, section={section}, key={key}, fallback={fallback})"); }
            // Public and non-public flags let the property be found either way; a null property
            // leaves rem null and falls through to the fallback.
            var prop = typeof(ConfigFile).GetProperty("OrphanedEntries", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            var rem = prop != null ? prop.GetValue(c, null) as System.Collections.IDictionary : null;
            // The orphan dictionary is keyed by ConfigDefinition, so the lookup key is built from
            // the same section and key.
            var k = new ConfigDefinition(section, key);
            if (rem != null && rem.Contains(k) && float.TryParse((rem[k] as string ?? "").Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v)) { if (RuleLog.IsOn()) { ModLog.Verbose($"ModSettings.OldFloat: returns {v}"); } return v; }
            if (RuleLog.IsOn()) { ModLog.Verbose($"ModSettings.OldFloat: returns {fallback}"); } return fallback;
        }

        /// <summary>
        /// Walks the section/key pairs in order and returns the first stored value that parses as a
        /// bool; with none, it returns true. For Old(c, "General", "Enable mod", "General",
        /// "EnableAll"): if "Enable mod" is absent and "EnableAll" holds "False", the result is
        /// false, since bool.TryParse ignores case. If neither holds a bool, the result is true.
        /// </summary>
        private static bool Old(ConfigFile c, params string[] sectionAndKey)
        {
            if (RuleLog.IsOn()) { ModLog.Verbose($"ModSettings.Old(c={c})"); }
            var prop = typeof(ConfigFile).GetProperty("OrphanedEntries", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            var rem = prop != null ? prop.GetValue(c, null) as System.Collections.IDictionary : null;
            // The condition means i + 1 < Length, so an odd trailing string with no key is
            // skipped, and a missing orphan dictionary ends the loop before any lookup.
            for (int i = 0; rem != null && i + PairLength - 1 < sectionAndKey.Length; i += PairLength)
            {
                var k = new ConfigDefinition(sectionAndKey[i], sectionAndKey[i + 1]);
                // Text that is not a bool, such as "yes", is passed over and the next pair is
                // tried.
                if (rem.Contains(k) && bool.TryParse((rem[k] as string ?? "").Trim(), out bool b))
                {
                    if (RuleLog.IsOn()) { ModLog.Verbose($"ModSettings.Old: returns {b}"); } return b;
                }
            }
            if (RuleLog.IsOn()) { ModLog.Verbose($"ModSettings.Old: returns true - inputs (c={c})"); }
            // True, so switches whose default comes from old keys start on when no old value
            // exists.
            return true;
        }
        /// <summary>
        /// Binds every entry and returns true when the first general entry, the hotkey, the last
        /// camera entry and the debug switch all exist; Awake does not use the result. The order
        /// matters: old keys are read while binding, the file fixes follow only once every entry
        /// exists, and the handlers are hooked last.
        /// </summary>
        internal static bool Bind(ConfigFile c)
        {
            // a wrongly typed value (e.g. "Attach Pieces,") is kept as text in the file; the
            // comma fix re-reads it there afterwards.
            var rescue = ConfigTools.Capture(c);
            // The old keys only decide the default, which BepInEx uses when the file has no value
            // under General / Enable Mod yet.
            EnableMod = c.Bind("General", "Enable Mod", Old(c, "General", "Enable mod", "General", "EnableAll"),
                ConfigOrder.First("Switches Chest Decor on / off while playing. Off: no hotkey, no hover hint and no window; decorated chests keep their look."));
            Hotkey = c.Bind("General", "Customize Hotkey", new KeyboardShortcut(KeyCode.K),
                "Look at a chest and press this key to open the decorate window (colours, attachments, positions).");
            // beside the keyboard hotkey; hold LT + LB and press Y by default
            DecorPad = KyPadCombo.Bind(c, "General", "Customize Pad", "JoyLTrigger+JoyLBumper+JoyButtonY",
                "Gamepad combo (hold LT + LB, press Y): look at a chest and open the decorate window (same as the Customize Hotkey).");
            RequireAccess = c.Bind("General", "Require Chest Access", true,
                "Only allow decorating chests you could also open (private chests, wards).");
            OnlyPlayerBuilt = c.Bind("General", "Only Player Built Chests", true,
                "Only allow decorating chests that players built (not world-generated loot chests).");
            ShowHoverHint = c.Bind("General", "Show Hover Hint", true,
                "Add a '[key] Decorate chest' line to the chest hover text.");
            // Colour, attachment and camera entries are bound after the general ones and before
            // the debug switch.
            BindColours(c);
            BindAttachments(c);
            BindCamera(c);
            // Bound last of the entries; the log predicate set up in Awake checks this for null
            // until then.
            DebugLog = c.Bind("DebugLog", "Enable", false,
                "Writes detailed lines about everything the mod does to the BepInEx log (for bug reports). Leave off while playing normally.");
            // Runs after every Bind, so all the entries that the captured text is re-read into
            // exist.
            ConfigTools.ApplyCommaFix(c, rescue);
            // Each move is given an entry bound above, which must not be null, so these run after
            // BindColours and BindCamera.
            ConfigMigration.Move(c, "General", "Live Preview", LivePreview);
            ConfigMigration.Move(c, "General", "Default Colour Mode", DefaultMode);
            ConfigMigration.Move(c, "General", "Split Texture Into Parts", SplitParts);
            ConfigMigration.Move(c, "Camera", "Free Camera", FreeCameraEnabled);
            // Runs after Old, OldFloat and the moves have read the old keys.
            ConfigTools.DropRemoved(c);
            // HookChanges reads every entry it subscribes to, so it would throw
            // NullReferenceException before the binds. Each call adds another set of handlers, so
            // it runs once per Bind.
            HookChanges();
            ModLog.Verbose($"Config: bound (Enable Mod {EnableMod.Value}, hotkey {Hotkey.Value}, max attachments {MaxAttachments.Value}, colours {ColoursEnable.Value}, attachments {AttachmentsEnable.Value}, camera {FreeCameraEnabled.Value}, debug log {DebugLog.Value})");
            var bound = EnableMod != null && Hotkey != null && FreeCameraLookSpeed != null && DebugLog != null;
            ModLog.Verbose($"ModSettings.Bind: returns {bound}");
            return bound;
        }

        private static void BindColours(ConfigFile c)
        {
            // The Colours switch lives under General; its default comes from the old [Colours]
            // Enable value, or true.
            ColoursEnable = c.Bind("General", "Enable Colours", Old(c, "Colours", "Enable"),
                "The Colours page of the decorate window (colour the parts of a chest). Off: the page is hidden. Needs EnableMod to be on as well.");
            LivePreview = c.Bind("Colours", "Live Preview", false,
                "Apply colour changes to the chest immediately while editing, instead of only when pressing Preview.");
            DefaultMode = c.Bind("Colours", "Default Colour Mode", ColorMode.Tint,
                "Colour mode used for parts that have no colour yet. Tint multiplies the chest's existing texture (dark textures stay dark). Full repaints the texture so dark chests change colour too. You can still switch per part in the editor.");
            SplitParts = c.Bind("Colours", "Split Texture Into Parts", true,
                "Most chests use one material and one texture for both wood and metal. When enabled, the texture is analysed and split into two colour regions (base / trim) that can be coloured separately. Decorations that share the body's texture (the skulls of the Grausten chest) become their own part too. Disable to colour each material as a single part.");
            ModLog.Verbose($"ModSettings.BindColours: enable={ColoursEnable.Value}, live={LivePreview.Value}, " +
                           $"mode={DefaultMode.Value}, split={SplitParts.Value}");
        }

        private static void BindAttachments(ConfigFile c)
        {
            AttachmentsEnable = c.Bind("General", "Enable Attachments", Old(c, "Attachments", "Enable"),
                "The Attach items and Position items pages of the decorate window (attach decorations to a chest). Off: the pages are hidden; attachments already on chests stay visible. Needs EnableMod to be on as well.");
            // AcceptableValueRange keeps stored values within 1 to 8.
            MaxAttachments = c.Bind("Attachments", "Max Attachments Per Chest", DefaultMaxAttachments,
                new ConfigDescription("How many items can be attached to one chest.", new AcceptableValueRange<int>(1, ChestDecorator.HardMaxAttachments)));
            FreeAttachments = c.Bind("Attachments", "Free Attachments", false,
                "Attaching costs nothing. Mostly useful for admins / testing. Items attached while this is on are remembered as free and are never refunded, even after you turn it off. Items that were paid for are still refunded (exactly what was paid) when removed.");
            RequireKnown = c.Bind("Attachments", "Require Known Recipe", true,
                "Only allow attaching things whose recipe / piece you have already unlocked.");
            RefundOnRemove = c.Bind("Attachments", "Refund On Remove", true,
                "Removing an attachment drops the materials it cost at your feet: crafted items and furniture are broken down into their ingredients, trader goods give back the coins. The finished item is never returned. Each attachment remembers exactly what was paid, so recipe or config changes made afterwards do not change the refund.");
            ExtraDecorPrefabs = c.Bind("Attachments", "Extra Decorative Prefabs", "",
                "Comma separated prefab names (items or pieces) to list under 'Decor' in addition to the hammer's Furniture category, e.g. 'Cloudberry,Pickable_Mushroom'. Takes effect immediately.");
            IncludeTreeSaplings = c.Bind("Attachments", "Include Tree Saplings", true,
                "List the small saplings of trees (Beech, Birch, Oak, Fir, Pine, ...) under 'Produce', planted with the tree's seed, cone or acorn. Only the sapling is ever shown, never the grown tree. Off: no trees at all (the seeds, cones and acorns stay listed). Takes effect immediately.");
            // When this changes, IgnoredIngredients is invalidated before the catalog is rebuilt.
            IgnoredIngredientsSetting = c.Bind("Attachments", "Ignored Ingredients", "BattleIdol,ProtectionIdol",
                "Comma separated ingredient names that are left out of every attachment cost, e.g. items some recipes list only for upgrading. The Battle / Protection Idols (Upgrader1..7Weapon / Armor) are always left out. Matches the prefab or item name, ignoring case, spaces and symbols. Takes effect immediately.");
            ModLog.Verbose($"ModSettings.BindAttachments: enable={AttachmentsEnable.Value}, max={MaxAttachments.Value}, " +
                           $"free={FreeAttachments.Value}, refund={RefundOnRemove.Value}");
        }

        private static void BindCamera(ConfigFile c)
        {
            FreeCameraEnabled = c.Bind("General", "Enable Camera", Old(c, "Camera", "Enable"),
                "While the decorate window is open, let the camera circle the chest (WASD / arrows or hold right mouse to circle, mouse wheel or E / Q to zoom, F to go back to the normal camera). Needs no admin rights.");
            // Only the far limit is a setting, held to 3 to 10 metres.
            FreeCameraMaxDistance = c.Bind("Camera", "Camera Max Distance", DefaultCameraDistance,
                new ConfigDescription("Furthest the camera may zoom out from the chest, in metres (closest is always 1 m from it).", new AcceptableValueRange<float>(3f, 10f)));
            FreeCameraSpeed = c.Bind("Camera", "Camera Speed", DefaultCameraSpeed,
                new ConfigDescription("How fast the keys circle (x 30 degrees per second) and zoom (metres per second); hold Shift for 3x.",
                new AcceptableValueRange<float>(0.5f, 20f)));
            // Key renamed from "Camera Look Sensitivity": the old stored value becomes the
            // default. A file holding 0.5 under the old key and nothing under the new one
            // therefore starts at 0.5.
            FreeCameraLookSpeed = c.Bind("Camera", "Camera Turn Sensitivity",
                OldFloat(c, "Camera", "Camera Look Sensitivity", DefaultLookSensitivity),
                new ConfigDescription("How far the camera circles per pixel of mouse movement (right mouse drag), in degrees.",
                new AcceptableValueRange<float>(0.02f, 1.0f)));
            ModLog.Verbose($"ModSettings.BindCamera: enable={FreeCameraEnabled.Value}, max={FreeCameraMaxDistance.Value}, " +
                           $"speed={FreeCameraSpeed.Value}, look={FreeCameraLookSpeed.Value}");
        }

        /// <summary>
        /// Three kinds of handler: feature switches close the window, list settings drop the
        /// attachment catalog and tell the window, and limits or costs only tell the window.
        /// </summary>
        private static void HookChanges()
        {
            EnableMod.SettingChanged += (s, e) =>
            {
                ModLog.Info("Config: Enable Mod = " + EnableMod.Value + (EnableMod.Value ? ", Chest Decor is on" : ", Chest Decor is inert (no hotkey, hint or window)"));
                // The window closes only when the add-on is turned off; turning it on just logs.
                if (!EnableMod.Value) { ChestDecorUI.Close(); }
            };
            ColoursEnable.SettingChanged += (s, e) =>
            {
                ModLog.Info("Config: [Colours] Enable = " + ColoursEnable.Value);
                // the window's page index may no longer be valid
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
            // catalog rebuilds + open list tabs; values that are re-read on the next
            // use just get the new value
            ShowTestItems.SettingChanged += (s, e) => Plugin.OnCatalogSettingChanged("ShowTestItems");
            ExtraDecorPrefabs.SettingChanged += (s, e) => Plugin.OnCatalogSettingChanged("Extra Decorative Prefabs");
            IncludeTreeSaplings.SettingChanged += (s, e) => Plugin.OnCatalogSettingChanged("Include Tree Saplings");
            // Invalidated before the catalog, so the rebuilt list uses the new ingredient names.
            IgnoredIngredientsSetting.SettingChanged += (s, e) => { IgnoredIngredients.Invalidate(); Plugin.OnCatalogSettingChanged("Ignored Ingredients"); };
            // These change limits or costs, not which items are listed, so the catalog is kept and
            // only the window is told.
            MaxAttachments.SettingChanged += (s, e) => ChestDecorUI.SettingsChanged("Max Attachments Per Chest");
            FreeAttachments.SettingChanged += (s, e) => ChestDecorUI.SettingsChanged("Free Attachments");
            RequireKnown.SettingChanged += (s, e) => ChestDecorUI.SettingsChanged("Require Known Recipe");
            AttachRowsPerPage.SettingChanged += (s, e) => ChestDecorUI.SettingsChanged("AttachRowsPerPage");
            ModLog.Verbose($"ModSettings.HookChanges: change handlers on {EnableMod.Definition} and the feature switches");
        }

    }
}
