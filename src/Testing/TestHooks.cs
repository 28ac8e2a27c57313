/*
 * Exposes chest-decoration operations as named test hooks that a test runner calls by key. Most
 * hooks take a chest object, resolve its ChestDecorator through Of, and return a count, string or
 * boolean the runner can check. Colour and attachment hooks write through Save or SaveAttachments
 * and then read back through LoadSaved or LoadSavedAttachments, so each check covers the stored
 * data and not just the change in memory. The editor hooks lock the chest before opening the
 * sheet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ChestDecor.Bootstrap;
using KydlCore.Common;
using UnityEngine;

namespace ChestDecor.Testing
{
    // Test-lab hooks. Keys are `chestdecor.*`.
    internal static class TestHooks
    {
        /// <summary>
        /// Searches the chest and its children, and throws instead of returning null so every hook
        /// fails with a message naming the chest.
        /// </summary>
        private static ChestDecorator Of(GameObject chest)
        {
            if (chest == null) throw new Exception("no chest");
            var d = chest.GetComponentInChildren<ChestDecorator>();
            if (d == null) throw new Exception(chest.name + " has no ChestDecorator");
            return d;
        }

        [TestHook("chestdecor.arena")]
        private static string Arena() => TestArena.MovePlayer();

        [TestHook("chestdecor.featureRunning")]
        private static bool FeatureRunning(string id) =>
            ModInstaller.Current != null && ModInstaller.Current.Features.IsRunning(id);

        [TestHook("chestdecor.selftest")]
        private static string SelfTest() => TestLabSupport.RunInGameTests(typeof(InGameTests), true);

        /// <summary>Nearest chest decorator within 30 m.</summary>
        [TestHook("chestdecor.nearestChest")]
        private static GameObject NearestChest()
        {
            var p = Player.m_localPlayer;
            if (p == null) throw new Exception("no player");
            ChestDecorator best = null;
            // Starting at 30 means only decorators strictly closer than 30 m can be chosen; on a
            // tie the one found first is kept.
            float bestDist = 30f;
            foreach (var d in UnityEngine.Object.FindObjectsByType<ChestDecorator>(FindObjectsSortMode.None))
            {
                float dist = Vector3.Distance(d.transform.position, p.transform.position);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = d;
                }
            }
            if (best == null) throw new Exception("no chest within 30 m");
            return best.gameObject;
        }

        [TestHook("chestdecor.slotCount")]
        private static int SlotCount(GameObject chest) => Of(chest).Slots.Count;

        [TestHook("chestdecor.canBeDecorated")]
        private static bool CanBeDecorated(GameObject chest) => Of(chest).CanBeDecorated;

        [TestHook("chestdecor.paint")]
        private static int Paint(GameObject chest, string hex, string mode = "Full")
        {
            var d = Of(chest);
            // Strips any leading '#' and adds exactly one, so both "ff0000" and "#ff0000" parse.
            if (!ColorUtility.TryParseHtmlString("#" + hex.TrimStart('#'), out Color c)) throw new Exception("bad colour " + hex);
            var set = new Dictionary<string, PartColor>();
            // Every slot gets the same colour under its slot key; any mode other than exactly
            // "Tint", including "tint", gives Full.
            foreach (var slot in d.Slots) set[slot.Key] = new PartColor(c, mode == "Tint" ? ColorMode.Tint : ColorMode.Full);
            if (!d.Save(set)) throw new Exception("Save returned false");
            // Returns the number of entries written, which is the number of distinct slot keys
            // because a repeated key overwrites its entry.
            return set.Count;
        }

        [TestHook("chestdecor.savedCount")]
        private static int SavedCount(GameObject chest) => Of(chest).LoadSaved().Count;

        [TestHook("chestdecor.savedHex")]
        private static string SavedHex(GameObject chest)
        {
            var set = Of(chest).LoadSaved();
            // Gives an empty string when nothing is saved; otherwise gives the RGB hex, without
            // alpha or '#', of the first entry in dictionary order.
            return set.Count == 0 ? "" : ColorUtility.ToHtmlStringRGB(set.Values.First().Rgb);
        }

        [TestHook("chestdecor.resetColours")]
        private static int ResetColours(GameObject chest)
        {
            var d = Of(chest);
            // Saving an empty set clears the colours; the result of Save is ignored, and the
            // read-back count, expected to be 0, is returned instead.
            d.Save(new Dictionary<string, PartColor>());
            return d.LoadSaved().Count;
        }

        [TestHook("chestdecor.attach")]
        private static int Attach(GameObject chest, string prefab)
        {
            var d = Of(chest);
            var set = d.LoadSavedAttachments();
            // The new attachment's index is the current count, so with two saved it is
            // CreateDefault(prefab, 2); the whole list is then saved.
            set.Add(d.CreateDefault(prefab, set.Count));
            if (!d.SaveAttachments(set)) throw new Exception("SaveAttachments returned false");
            return d.LoadSavedAttachments().Count;
        }

        [TestHook("chestdecor.attachCount")]
        private static int AttachCount(GameObject chest) => Of(chest).LoadSavedAttachments().Count;

        [TestHook("chestdecor.attachPrefab")]
        private static string AttachPrefab(GameObject chest, int index)
        {
            var list = Of(chest).LoadSavedAttachments();
            // An out-of-range index returns an empty string instead of throwing.
            return index >= 0 && index < list.Count ? list[index].Prefab : "";
        }

        [TestHook("chestdecor.attachRoundTrip")]
        private static bool AttachRoundTrip(GameObject chest)
        {
            var list = Of(chest).LoadSavedAttachments();
            // Serializes the saved list, parses it back and compares the two with Same.
            var back = ChestAttachment.Parse(ChestAttachment.Serialize(list), 16);
            return ChestAttachment.Same(list, back);
        }

        [TestHook("chestdecor.lock")]
        private static string Lock(GameObject chest)
        {
            var d = Of(chest);
            string who;
            // Joins TryLock's result as text with " (held)" when HoldsLock reports true; the out
            // value is discarded.
            return d.TryLock(Player.m_localPlayer, out who) + (d.HoldsLock() ? " (held)" : "");
        }

        /// <summary>True when the editor sheet is open.</summary>
        [TestHook("chestdecor.editorOpen")]
        private static bool EditorOpen() => KydlCore.Features.Hub.Contracts.KyUi.IsOpen("com.velvemex.chestdecor", "editor");

        /// <summary>Open the editor on a chest (lock + sheet).</summary>
        [TestHook("chestdecor.openEditor")]
        private static bool OpenEditor(GameObject chest)
        {
            var d = Of(chest);
            string who;
            // The TryLock result is ignored, so the sheet opens whether or not the lock was won.
            d.TryLock(Player.m_localPlayer, out who);
            ChestDecorUI.Open(d);
            return EditorOpen();
        }

        /// <summary>Close the editor sheet if any.</summary>
        [TestHook("chestdecor.closeEditor")]
        private static bool CloseEditor()
        {
            ChestDecorUI.Close();
            // Returns AnyOpen, so true means some sheet is still open after the close.
            return KydlCore.Features.Hub.Contracts.KyUi.AnyOpen;
        }

        /// <summary>Free the lock on a chest.</summary>
        [TestHook("chestdecor.unlock")]
        private static bool Unlock(GameObject chest)
        {
            Of(chest).Unlock();
            // True when the lock is no longer held after Unlock.
            return !Of(chest).HoldsLock();
        }
    }
}
