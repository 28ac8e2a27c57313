/*
 * Holds the built-in English text for the keys the decoration window and its toasts look up: one
 * static dictionary plus a lookup that never misses. Values containing {0} and {1} are format
 * templates, such as "Attached to this chest: {0} / {1}" for a count over a limit. The dictionary
 * is built by a collection initializer, which calls Add for each pair. A repeated key would
 * therefore throw when the class is first touched, and every later use of the class would fail
 * with a TypeInitializationException.
 */
using System.Collections.Generic;

namespace ChestDecor.Ui;

/// <summary>
/// The window's built-in English texts.
/// </summary>
internal static class UiText
{
    /// <summary>
    /// The English strings, keyed by text key.
    /// </summary>
    internal static readonly Dictionary<string, string> En = new()
    {
        { "chestdecor_title", "Chest Decor" },
        { "chestdecor_footer", "Esc closes  ·  right mouse + WASD: free camera  ·  F: normal camera" },
        { "chestdecor_footer_nocam", "Esc closes" },
        { "chestdecor_tab_colors", "Colours" },
        { "chestdecor_tab_attach", "Attach items" },
        { "chestdecor_tab_position", "Position items" },
        { "chestdecor_parts", "Parts" },
        { "chestdecor_no_parts", "This chest has no colourable parts. You can still attach items to it." },
        { "chestdecor_reset", "Reset" },
        { "chestdecor_colour", "Colour" },
        { "chestdecor_mode", "Colour mode" },
        { "chestdecor_mode_tint", "Tint" },
        { "chestdecor_mode_full", "Full colour" },
        { "chestdecor_mode_all", "Apply mode to all parts" },
        { "chestdecor_preview", "Preview" },
        { "chestdecor_save", "Save" },
        { "chestdecor_revert", "Revert" },
        { "chestdecor_unsaved", "Unsaved changes" },
        { "chestdecor_saved", "All changes saved" },
        { "chestdecor_note_tint", "Tint: multiplies the chest's texture, so dark chests stay dark." },
        { "chestdecor_note_full", "Full colour: repaints the texture but keeps its grain and shading." },
        { "chestdecor_filter_all", "All" },
        { "chestdecor_filter_trophy", "Trophies" },
        { "chestdecor_filter_trader", "Trader" },
        { "chestdecor_filter_produce", "Produce" },
        { "chestdecor_filter_drop", "Drops" },
        { "chestdecor_filter_food", "Food" },
        { "chestdecor_filter_ammo", "Ammo" },
        { "chestdecor_filter_weapon", "Weapons" },
        { "chestdecor_filter_armor", "Armor" },
        { "chestdecor_filter_decor", "Decor" },
        { "chestdecor_filter_kyitems", "KY-Items" },
        { "chestdecor_search", "Search" },
        { "chestdecor_no_items", "No items" },
        { "chestdecor_page", "{0} / {1}" },
        { "chestdecor_page_prev", "<" },
        { "chestdecor_page_next", ">" },
        { "chestdecor_attach", "Attach" },
        { "chestdecor_cost_free", "Free" },
        { "chestdecor_attached_count", "Attached to this chest: {0} / {1}" },
        { "chestdecor_full", "This chest is full ({0} / {1}). Remove one in the Position tab." },
        { "chestdecor_note_attach1", "Attaching pays the cost and saves immediately. Move items in the Position tab." },
        { "chestdecor_note_attach2", "Costs use your inventory and, with crafting-from-storage mods, nearby chests." },
        { "chestdecor_note_attach3", "Listed: things you can craft or build, plus the items in the filters above." },
        { "chestdecor_toast_no_camera_room", "No room for the camera around this chest." },
        { "chestdecor_toast_camera_hint", "Camera: WASD / arrows or right mouse to circle the chest, wheel or E / Q to zoom, F to reset" },
        { "chestdecor_toast_remove_failed", "Could not remove the attachment." },
        { "chestdecor_toast_removed_no_refund", "Removed {0}. Its cost was not recorded and the item no longer exists, so nothing could be returned." },
        { "chestdecor_toast_removed", "Removed {0}" },
        { "chestdecor_toast_refund_kept", "Could not return all materials for {0}. It stays on the chest; remove it again to retry." },
        { "chestdecor_toast_refund_incomplete", "Could not return all materials for {0}." },
        { "chestdecor_toast_chest_full", "This chest can't hold more attachments." },
        { "chestdecor_toast_pay_failed", "Could not pay for {0}." },
        { "chestdecor_toast_attach_failed", "Could not attach to the chest." },
        { "chestdecor_toast_attached", "Attached {0}" },
        { "chestdecor_toast_ui_not_ready", "Chest Decor: UI is not available yet." },
        { "chestdecor_toast_all_off", "Chest Decor: colours and attachments are both switched off in the settings." },
        { "chestdecor_toast_open_failed", "Chest Decor: the window could not be opened." },
        { "chestdecor_toast_taken_over", "Another player has taken over this chest. Unsaved changes were dropped." },
        { "chestdecor_toast_changed_elsewhere", "The chest was changed by someone else. The list was reloaded; nothing was done." },
        { "chestdecor_toast_colours_saved", "Chest colours saved" },
        { "chestdecor_toast_colours_failed", "Could not save the chest colours." },
        { "chestdecor_toast_positions_saved", "Positions saved" },
        { "chestdecor_toast_positions_failed", "Could not save the positions." },
        { "chestdecor_attached_items", "Attached items" },
        { "chestdecor_nothing_attached", "Nothing attached yet. Use the \"Attach items\" tab." },
        { "chestdecor_remove", "Remove" },
        { "chestdecor_axis_x", "Left / right (m)" },
        { "chestdecor_axis_y", "Up / down (m)" },
        { "chestdecor_axis_z", "Front / back (m)" },
        { "chestdecor_axis_tilt", "Tilt (°)" },
        { "chestdecor_axis_turn", "Turn (°)" },
        { "chestdecor_axis_roll", "Roll (°)" },
        { "chestdecor_axis_size", "Size (x)" },
        { "chestdecor_reset_item", "Reset item" },
        { "chestdecor_note_dots", "Click a dot under a slider to jump there: there is a dot every 12.5% of the slider, on every slider." },
        { "chestdecor_note_pos1", "Changes show on the chest right away. Save keeps them; closing the window drops unsaved moves." },
        { "chestdecor_note_pos2", "Remove takes the item off the chest (and drops the materials it cost at your feet)." },
    };

    /// <summary>The built-in English lookup: an unknown key comes back as itself.</summary>
    internal static string English(string key)
    {
        // An unknown key comes back unchanged, so a missing entry such as chestdecor_unknown shows
        // its raw key on screen instead of throwing. Keys match exactly because the dictionary
        // uses the default case-sensitive comparer. A null key makes TryGetValue throw
        // ArgumentNullException.
        return En.TryGetValue(key, out var text) ? text : key;
    }
}
