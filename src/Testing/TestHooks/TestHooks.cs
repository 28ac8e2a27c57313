/*
 * Maps string keys, through TestHook attributes, to small operations the test harness can call,
 * each returning one value it can check. Most take a chest GameObject, often the one
 * chestdecor.nearestChest returned, and resolve it to its ChestDecorator through Of. Colour hooks
 * go through Save and LoadSaved, and attachment hooks go through SaveAttachments and
 * LoadSavedAttachments; several hooks read back after writing. Failures are reported by throwing
 * InvalidOperationException with a short reason rather than by a return value. openEditor takes
 * the lock itself, and unlock releases it.
 */
namespace ChestDecor.Testing.TestHooks;

using System;
using System.Collections.Generic;
using System.Linq;
using ChestDecor.Bootstrap;
using ChestDecor.Features.Attachments.Infrastructure;
using ChestDecor.Features.Colours.Infrastructure;
using ChestDecor.Features.Decoration.Infrastructure;
using ChestDecor.Presentation.Editor;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using UnityEngine;

/// <summary>
/// Test-lab hook dispatch. Each key is one closed, checkable answer.
/// </summary>
internal static class TestHooks
{
    /// <summary>The decorator on a chest GameObject.</summary>
    private static ChestDecorator Of(GameObject chest)
    {
        // Unity's overloaded == also treats a destroyed object as null, so a chest destroyed since
        // it was looked up fails here too.
        if (chest == null)
        {
            throw new InvalidOperationException("no chest");
        }

        // GetComponentInChildren searches the object itself and then its children, so both the
        // chest root and the decorator's own GameObject resolve.
        var d = chest.GetComponentInChildren<ChestDecorator>();
        if (d == null)
        {
            throw new InvalidOperationException(chest.name + " has no ChestDecorator");
        }

        return d;
    }

    /// <summary>Move the player into the arena; the name of where they landed.</summary>
    [TestHook("chestdecor.arena")]
    private static string Arena()
    {
        return TestArena.MovePlayer();
    }

    /// <summary>Whether one feature is running: catalogue index or id.</summary>
    [TestHook("chestdecor.featureRunning")]
    private static bool FeatureRunning(string id)
    {
        // Returns false instead of throwing when there is no running installer.
        return ModInstaller.Current != null && ModInstaller.Current.Features.IsRunning(id);
    }

    /// <summary>
    /// The drain hook runs the in-game checks.
    /// </summary>
    [TestHook("chestdecor.selftest")]
    private static string SelfTest()
    {
        return TestLabSupport.RunInGameTests(typeof(InGameTests), true);
    }

    /// <summary>The nearest chest (max 30 m) as a GameObject.</summary>
    [TestHook("chestdecor.nearestChest")]
    private static GameObject NearestChest()
    {
        var player = Player.m_localPlayer;

        if (player == null)
        {
            throw new InvalidOperationException("no player");
        }

        ChestDecorator best = null;
        // Starting at 30 m admits only decorators strictly closer than that. With decorators at 12
        // m and 40 m, the 12 m one wins; one at exactly 30 m never does.
        var bestDist = 30f;

        // FindObjectsSortMode.None leaves the order unspecified, so between equal distances the
        // strict < keeps whichever came first.
        foreach (var decorator in UnityEngine.Object.FindObjectsByType<ChestDecorator>(FindObjectsSortMode.None))
        {
            var dist = Vector3.Distance(decorator.transform.position, player.transform.position);
            if (dist < bestDist)
            {
                bestDist = dist;
                best = decorator;
            }
        }

        if (best == null)
        {
            throw new InvalidOperationException("no chest within 30 m");
        }

        // Returns the decorator's own GameObject, which may be a child of the chest; Of finds the
        // decorator on it again.
        return best.gameObject;
    }

    /// <summary>How many recolourable parts the chest has.</summary>
    [TestHook("chestdecor.slotCount")]
    private static int SlotCount(GameObject chest)
    {
        return Of(chest).Slots.Count;
    }

    /// <summary>Whether the chest passes the decoration allow/deny rule.</summary>
    [TestHook("chestdecor.canBeDecorated")]
    private static bool CanBeDecorated(GameObject chest)
    {
        return Of(chest).CanBeDecorated;
    }

    /// <summary>Paint every recolourable part one colour; returns the part count.</summary>
    [TestHook("chestdecor.paint")]
    private static int Paint(GameObject chest, string hex, string mode = "Full")
    {
        var d = Of(chest);
        // Any leading # is stripped and one is added back, so "ff8800" and "#ff8800" parse alike.
        if (!ColorUtility.TryParseHtmlString("#" + hex.TrimStart('#'), out var color))
        {
            throw new InvalidOperationException("bad colour " + hex);
        }

        var overrides = new Dictionary<string, PartColor>();

        foreach (var slot in d.Slots)
        { overrides[slot.Key] = new PartColor(color, mode == "Tint" ? ColorMode.Tint : ColorMode.Full); }

        if (!d.Save(overrides))
        {
            throw new InvalidOperationException("Save returned false");
        }

        // This is the number of distinct slot keys, since a repeated key overwrites its entry.
        return overrides.Count;
    }

    /// <summary>The chest's part names — diagnostics for the harness's Paint error.</summary>
    [TestHook("chestdecor.partNames")]
    private static string PartNames(GameObject chest)
    {
        var names = string.Join(", ", Of(chest).Slots.Select(sl => sl.DisplayName));

        ModLog.Verbose("TestHooks.PartNames: returns " + names);
        return names;
    }

    /// <summary>Tint one part (by its display name) one colour; returns the part's key.</summary>
    [TestHook("chestdecor.paintPart")]
    private static string PaintPart(GameObject chest, string part, string hex)
    {
        var d = Of(chest);
        if (!ColorUtility.TryParseHtmlString("#" + hex.TrimStart('#'), out var color))
        {
            throw new InvalidOperationException("bad colour " + hex);
        }

        // Exact, case-sensitive match on the display name; with duplicate names the first part
        // wins.
        var slot = d.Slots.FirstOrDefault(sl => sl.DisplayName == part);

        if (slot == null)
        {
            // The message lists the chest's part names, so the harness can show what would have
            // matched.
            throw new InvalidOperationException("no part '" + part + "' - parts: " + PartNames(chest));
        }

        // Saves a set holding only this one part, always in Tint mode.
        if (!d.Save(new Dictionary<string, PartColor>
            {
                [slot.Key] = new PartColor(color, ColorMode.Tint)
            }))
        {
            throw new InvalidOperationException("Save returned false");
        }

        ModLog.Verbose("TestHooks.PaintPart: " + part + " (" + slot.Key + ") painted " + hex);
        return slot.Key;
    }

    /// <summary>
    /// The split decor renderer's colours, so the harness can confirm the per-
    /// renderer tint applied — the saved data alone does not prove it.
    /// </summary>
    [TestHook("chestdecor.decorTint")]
    private static string DecorTint(GameObject chest)
    {
        if (chest == null)
        {
            throw new InvalidOperationException("no chest");
        }

        var r = chest.GetComponentsInChildren<Renderer>(true);

        foreach (var renderer in r)
        {
            var mats = renderer.sharedMaterials;
            // A split renderer is one with exactly two shared materials, where the second's name
            // contains " decor" and the first is present. The first such renderer is reported.
            // sharedMaterials is read, so no material copies are made.
            if (mats.Length == 2 && mats[1] != null && mats[1].name.Contains(" decor") && mats[0] != null)
            {
                // ToHtmlStringRGB gives six hex digits with no # and no alpha, as in "decor FF8800
                // body FFFFFF".
                var detail = "decor " + ColorUtility.ToHtmlStringRGB(mats[1].color) + " body " + ColorUtility.ToHtmlStringRGB(mats[0].color);

                ModLog.Verbose("TestHooks.DecorTint: returns " + detail + " - renderer '" + renderer.name + "'");
                return detail;
            }
        }

        ModLog.Verbose("TestHooks.DecorTint: returns no split renderer");
        return "no split renderer";
    }

    /// <summary>How many colours are saved on the chest.</summary>
    [TestHook("chestdecor.savedCount")]
    private static int SavedCount(GameObject chest)
    {
        return Of(chest).LoadSaved().Count;
    }

    /// <summary>The hex of the first saved colour (any part).</summary>
    [TestHook("chestdecor.savedHex")]
    private static string SavedHex(GameObject chest)
    {
        var overrides = Of(chest).LoadSaved();
        // Dictionary order is not defined, so "first" can be any saved part; an empty set gives an
        // empty string.
        return overrides.Count > 0
            ? ColorUtility.ToHtmlStringRGB(overrides.Values.First().Rgb)
            : "";
    }

    /// <summary>Reset: save an empty colour set so the pieces show their natural colour again.</summary>
    [TestHook("chestdecor.resetColours")]
    private static int ResetColours(GameObject chest)
    {
        var d = Of(chest);
        // Save's result is ignored; the reloaded count, 0 on success, is the check.
        d.Save(new Dictionary<string, PartColor>());
        return d.LoadSaved().Count;
    }

    /// <summary>Add one attachment of this prefab; returns how many are now attached.</summary>
    [TestHook("chestdecor.attach")]
    private static int Attach(GameObject chest, string prefab)
    {
        var d = Of(chest);
        var attachments = d.LoadSavedAttachments();
        // The new attachment's index is the current count, so on a chest holding two it is created
        // with index 2 and appended last.
        attachments.Add(d.CreateDefault(prefab, attachments.Count));

        if (!d.SaveAttachments(attachments))
        {
            throw new InvalidOperationException("SaveAttachments returned false");
        }

        // Counts a fresh load rather than the local list, so the result reflects what was stored.
        return d.LoadSavedAttachments().Count;
    }

    /// <summary>How many attachments are saved on the chest.</summary>
    [TestHook("chestdecor.attachCount")]
    private static int AttachCount(GameObject chest)
    {
        return Of(chest).LoadSavedAttachments().Count;
    }

    /// <summary>The prefab of the attachment at this index, or "".</summary>
    [TestHook("chestdecor.attachPrefab")]
    private static string AttachPrefab(GameObject chest, int index)
    {
        var attachments = Of(chest).LoadSavedAttachments();
        // An index outside 0 to count-1 gives an empty string instead of throwing.
        return index >= 0 && index < attachments.Count ? attachments[index].Prefab : "";
    }

    /// <summary>
    /// Serialize the saved attachments and parse them again; true when the
    /// round trip left them the same.
    /// </summary>
    [TestHook("chestdecor.attachRoundTrip")]
    private static bool AttachRoundTrip(GameObject chest)
    {
        var before = Of(chest).LoadSavedAttachments();
        // Serialize then Parse; Same decides equality, so the result is only as strict as that
        // comparison.
        var after = ChestAttachment.Parse(ChestAttachment.Serialize(before));

        return ChestAttachment.Same(before, after);
    }

    /// <summary>Lock the chest for the local player; returns the result, plus " (held)" when held.</summary>
    [TestHook("chestdecor.lock")]
    private static string Lock(GameObject chest)
    {
        var d = Of(chest);
        // The lock result is written out as text, followed by " (held)" when this client holds the
        // lock afterwards.
        return d.TryLock(Player.m_localPlayer).Result + (d.HoldsLock() ? " (held)" : "");
    }

    /// <summary>Whether the decoration window is open.</summary>
    [TestHook("chestdecor.editorOpen")]
    private static bool EditorOpen()
    {
        return KyUi.IsOpen("com.velvemex.chestdecor", "editor");
    }

    /// <summary>Open the decoration window for the chest; true when it is open afterwards.</summary>
    [TestHook("chestdecor.openEditor")]
    private static bool OpenEditor(GameObject chest)
    {
        var d = Of(chest);
        // The lock result is not checked; the window is opened either way, and the return value
        // says whether it is open.
        d.TryLock(Player.m_localPlayer);
        ChestDecorUI.Open(d);
        return EditorOpen();
    }

    /// <summary>Close the decoration window; returns whether any window is still open.</summary>
    [TestHook("chestdecor.closeEditor")]
    private static bool CloseEditor()
    {
        ChestDecorUI.Close();

        // True means some window is still open, so a clean close returns false.
        return KyUi.AnyOpen;
    }

    /// <summary>Release the lock; true when it is no longer held.</summary>
    [TestHook("chestdecor.unlock")]
    private static bool Unlock(GameObject chest)
    {
        Of(chest).Unlock();
        // Looks the decorator up again and reports success as the lock no longer being held.
        return !Of(chest).HoldsLock();
    }
}
