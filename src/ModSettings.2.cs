using BepInEx.Configuration;
using KydlCore.Common;

namespace ChestDecor
{
    /// <summary>
    /// All settings of the mod; fields stay null until Bind runs, and the getters below treat null
    /// as on.
    /// </summary>
    internal static class ModSettings
    {
        public static ConfigEntry<bool> EnableAll;

        public static ConfigEntry<KeyboardShortcut> Hotkey;
        public static ConfigEntry<bool> RequireAccess;
        public static ConfigEntry<bool> OnlyPlayerBuilt;
        public static ConfigEntry<bool> ShowHoverHint;

        // the window has two pages: Colours and Attachments. Each is on by default, independently.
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
        // the decorate window's free camera (circle / zoom around the chest while decorating)
        // needs no admin rights, so it is on by default
        public static ConfigEntry<bool> FreeCameraEnabled;
        public static ConfigEntry<float> FreeCameraMaxDistance;
        public static ConfigEntry<float> FreeCameraSpeed;
        public static ConfigEntry<float> FreeCameraLookSpeed;
        public static ConfigEntry<bool> DebugLog;

        // mod wide kill switch
        public static bool On { get { return EnableAll == null || EnableAll.Value; } }

        // a page is shown only when the mod is on AND its own page setting is on
        public static bool ColoursOn { get { return Functions.IsOn(On, ColoursEnable == null || ColoursEnable.Value); } }
        public static bool AttachmentsOn { get { return Functions.IsOn(On, AttachmentsEnable == null || AttachmentsEnable.Value); } }

        public static bool CameraOn { get { return Functions.IsOn(On, FreeCameraEnabled == null || FreeCameraEnabled.Value); } }

        // the window itself opens when at least one page is on
        public static bool AnyEditorPage { get { return ColoursOn || AttachmentsOn; } }

        public static readonly Tunable<bool> DumpTextures = new Tunable<bool>("Debug", "DumpTextures", false,
            "Writes the chest textures and the detected part masks as PNG files to BepInEx/cache/ChestDecorDump (once per texture per game start).");

        public static readonly Tunable<bool> DumpCatalog = new Tunable<bool>("Debug", "DumpCatalog", false,
            "Writes the attachable items (categories, costs, sources) and the left-out candidates (with the reason) to BepInEx/cache/ChestDecorDump/AttachCatalog.txt whenever the list is built.");

        public static readonly Tunable<bool> VerboseModelDiagnostics = new Tunable<bool>("Debug", "VerboseModelDiagnostics", false,
            "Logs renderer / LOD filtering details for prefabs that have no usable model (why an item is left out).");

        public static readonly Tunable<bool> ShowTestItems = new Tunable<bool>("Debug", "ShowTestItems", false,
            "Lists developer / test items (\"test\" in the prefab or shown name) in the Attach items tab. Applies at once.");

        public static readonly Tunable<bool> LogPartScan = new Tunable<bool>("Debug", "LogPartScan", false,
            "Writes a one-time report per chest type listing every renderer and material and which became colourable parts.");

        public static readonly Tunable<float> MaxWindowDistance = new Tunable<float>("Window", "MaxWindowDistance", 10f, 3f, 30f,
            "The decorate window closes when the player is further than this from the chest (metres).");

        public static readonly Tunable<float> AttachRefreshSeconds = new Tunable<float>("Window", "AttachRefreshSeconds", 1.5f, 0.25f, 10f,
            "How often the Attach items rows re-check what the player can afford (seconds).");

        public static readonly Tunable<int> AttachRowsPerPage = new Tunable<int>("Window", "AttachRowsPerPage", 8, 4, 20,
            "Rows on one page of the Attach items list (the window scrolls when they do not fit).");

        /// <summary>
        /// Returns false only if binding left a key entry unset; migration has to run after every
        /// new entry exists.
        /// </summary>
        public static bool Bind(ConfigFile c)
        {
            // The raw file lines are captured before binding so ApplyCommaFix can compare against
            // what was on disk.
            string[] files = ConfigTools.Capture(c);
            EnableAll = c.Bind("General", "EnableAll", true, "Switches Chest Decor on / off while playing. Off: no hotkey, no hover hint and no window; decorated chests keep their look.");
            Hotkey = c.Bind("General", "Customize Hotkey", new KeyboardShortcut(UnityEngine.KeyCode.K), "Look at a chest and press this key to open the decorate window (colours, attachments, positions).");
            RequireAccess = c.Bind("General", "Require Chest Access", true, "Only allow decorating chests you could also open (private chests, wards).");
            OnlyPlayerBuilt = c.Bind("General", "Only Player Built Chests", true, "Only allow decorating chests that players built (not world-generated loot chests).");
            ShowHoverHint = c.Bind("General", "Show Hover Hint", true, "Add a '[key] Decorate chest' line to the chest hover text.");
            ColoursEnable = c.Bind("Colours", "Enable", true, "The Colours page of the decorate window (colour the parts of a chest). Off: the page is hidden. Needs EnableAll to be on as well.");
            LivePreview = c.Bind("Colours", "Live Preview", false, "Apply colour changes to the chest immediately while editing, instead of only when pressing Preview.");
            DefaultMode = c.Bind("Colours", "Default Colour Mode", ColorMode.Tint, "Colour mode used for parts that have no colour yet. Tint multiplies the chest's existing texture (dark textures stay dark). Full repaints the texture so dark chests change colour too. You can still switch per part in the editor.");
            SplitParts = c.Bind("Colours", "Split Texture Into Parts", true, "Most chests use one material and one texture for both wood and metal. When enabled, the texture is analysed and split into two colour regions (base / trim) that can be coloured separately. Disable to colour each material as a single part.");
            AttachmentsEnable = c.Bind("Attachments", "Enable", true, "The Attach items and Position items pages of the decorate window (attach decorations to a chest). Off: the pages are hidden; attachments already on chests stay visible. Needs EnableAll to be on as well.");
            // Range 1 to 8; BepInEx clamps out-of-range values from the file into it.
            MaxAttachments = c.Bind("Attachments", "Max Attachments Per Chest", 5, new ConfigDescription("How many items can be attached to one chest.", new AcceptableValueRange<int>(1, 8)));
            FreeAttachments = c.Bind("Attachments", "Free Attachments", false, "Attaching costs nothing. Mostly useful for admins / testing. Items attached while this is on are remembered as free and are never refunded, even after you turn it off. Items that were paid for are still refunded (exactly what was paid) when removed.");
            RequireKnown = c.Bind("Attachments", "Require Known Recipe", true, "Only allow attaching things whose recipe / piece you have already unlocked.");
            RefundOnRemove = c.Bind("Attachments", "Refund On Remove", true, "Removing an attachment drops the materials it cost at your feet: crafted items and furniture are broken down into their ingredients, trader goods give back the coins. The finished item is never returned. Each attachment remembers exactly what was paid, so recipe or config changes made afterwards do not change the refund.");
            ExtraDecorPrefabs = c.Bind("Attachments", "Extra Decorative Prefabs", "", "Comma separated prefab names (items or pieces) to list under 'Decor' in addition to the hammer's Furniture category, e.g. 'Cloudberry,Pickable_Mushroom'. Takes effect immediately.");
            IncludeTreeSaplings = c.Bind("Attachments", "Include Tree Saplings", true, "List the small saplings of trees (Beech, Birch, Oak, Fir, Pine, ...) under 'Produce', planted with the tree's seed, cone or acorn. Only the sapling is ever shown, never the grown tree. Off: no trees at all (the seeds, cones and acorns stay listed). Takes effect immediately.");
            IgnoredIngredientsSetting = c.Bind("Attachments", "Ignored Ingredients", "BattleIdol,ProtectionIdol", "Comma separated ingredient names that are left out of every attachment cost, e.g. items some recipes list only for upgrading. The Battle / Protection Idols (Upgrader1..7Weapon / Armor) are always left out. Matches the prefab or item name, ignoring case, spaces and symbols. Takes effect immediately.");
            FreeCameraEnabled = c.Bind("Camera", "Enable", true, "While the decorate window is open, let the camera circle the chest (WASD / arrows or hold right mouse to circle, mouse wheel or E / Q to zoom, F to go back to the normal camera). Needs no admin rights.");
            // Only the maximum is configurable; the minimum of 1 m is fixed, so the range starts
            // at 3 to keep room to zoom.
            FreeCameraMaxDistance = c.Bind("Camera", "Camera Max Distance", 5f, new ConfigDescription("Furthest the camera may zoom out from the chest, in metres (closest is always 1 m from it).", new AcceptableValueRange<float>(3f, 10f)));
            FreeCameraSpeed = c.Bind("Camera", "Camera Speed", 3f, new ConfigDescription("How fast the keys circle (x 30 degrees per second) and zoom (metres per second); hold Shift for 3x.", new AcceptableValueRange<float>(0.5f, 20f)));
            FreeCameraLookSpeed = c.Bind("Camera", "Camera Look Sensitivity", 0.2f, new ConfigDescription("How far the camera circles per pixel of mouse movement (right mouse drag), in degrees.", new AcceptableValueRange<float>(0.02f, 1f)));
            DebugLog = c.Bind("DebugLog", "Enable", false, "Writes detailed lines about everything the mod does to the BepInEx log (for bug reports). Leave off while playing normally.");

            // Must run after all Bind calls and before migration, so the migrated values are set
            // on corrected entries.
            ConfigTools.ApplyCommaFix(c, files);
            // settings that moved, kept with the effort already put into them
            ConfigMigration.Move(c, "General",  "Live Preview",            LivePreview);
            ConfigMigration.Move(c, "General",  "Default Colour Mode",     DefaultMode);
            ConfigMigration.Move(c, "General",  "Split Texture Into Parts",SplitParts);
            ConfigMigration.Move(c, "Camera",   "Free Camera",             FreeCameraEnabled);
            // Runs last, once migration has read the old orphaned lines it needs.
            ConfigTools.DropRemoved(c);

            // Turning the mod off closes an open window at once instead of waiting for the next
            // check.
            EnableAll.SettingChanged += delegate { ModLog.Info("Config: EnableAll = " + EnableAll.Value + (EnableAll.Value ? ", Chest Decor is on" : ", Chest Decor is inert (no hotkey, hint or window)")); if (!EnableAll.Value) ChestDecorUI.Close(); };
            // Page and camera switches close the window so it never shows a page that was just
            // turned off.
            ColoursEnable.SettingChanged += delegate { ModLog.Info("Config: [Colours] Enable = " + ColoursEnable.Value); ChestDecorUI.Close(); };
            AttachmentsEnable.SettingChanged += delegate { ModLog.Info("Config: [Attachments] Enable = " + AttachmentsEnable.Value); ChestDecorUI.Close(); };
            FreeCameraEnabled.SettingChanged += delegate { ModLog.Info("Config: [Camera] Enable = " + FreeCameraEnabled.Value); ChestDecorUI.Close(); };
            // catalog affecting settings: rebuild the attachable list and refresh the open window
            ShowTestItems.SettingChanged        += delegate { Plugin.OnCatalogSettingChanged("ShowTestItems"); };
            ExtraDecorPrefabs.SettingChanged    += delegate { Plugin.OnCatalogSettingChanged("Extra Decorative Prefabs"); };
            IncludeTreeSaplings.SettingChanged  += delegate { Plugin.OnCatalogSettingChanged("Include Tree Saplings"); };
            // The ignored-ingredients cache is cleared first, so the catalog rebuild uses the new
            // list.
            IgnoredIngredientsSetting.SettingChanged += delegate { IgnoredIngredients.Invalidate(); Plugin.OnCatalogSettingChanged("Ignored Ingredients"); };
            // These only change limits and costs shown in the window, so the catalog itself is not
            // rebuilt.
            MaxAttachments.SettingChanged       += delegate { ChestDecorUI.SettingsChanged("Max Attachments Per Chest"); };
            FreeAttachments.SettingChanged      += delegate { ChestDecorUI.SettingsChanged("Free Attachments"); };
            RequireKnown.SettingChanged         += delegate { ChestDecorUI.SettingsChanged("Require Known Recipe"); };
            AttachRowsPerPage.SettingChanged    += delegate { ChestDecorUI.SettingsChanged("AttachRowsPerPage"); };
            ModLog.Verbose("Config: bound (EnableAll " + EnableAll.Value + ", hotkey " + Hotkey.Value
                           + ", max attachments " + MaxAttachments.Value + ", colours " + ColoursEnable.Value
                           + ", attachments " + AttachmentsEnable.Value + ", camera " + FreeCameraEnabled.Value + ", debug log " + DebugLog.Value + ")");
            return EnableAll != null && Hotkey != null && FreeCameraLookSpeed != null && DebugLog != null;
        }
    }
}
