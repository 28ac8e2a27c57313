/*
 * Covers chest-side behaviour of the decorator: the hover hint, the edit lock kept on the chest's
 * ZDO, and colours saved by another client reaching this one. Look turns a chest's materials into
 * one comparable string, and ColoursTests uses it too.
 */
using System.IO;
using System.Linq;
using ChestDecor.Configuration;
using ChestDecor.Example;
using ChestDecor.Features.Decoration.Infrastructure;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using UnityEngine;
using Xunit;

namespace ChestDecor.Tests
{
    public class DecorationTests : ChestTest
    {
        /// <summary>
        /// Each material gives its colour hex, followed by its main texture's last pixel when that
        /// texture is a Texture2D, joined by commas in renderer order.
        /// </summary>
        internal static string Look(GameObject chest) => string.Join(",", chest.GetComponentsInChildren<Renderer>().SelectMany(r => r.sharedMaterials)
            .Select(m => ColorUtility.ToHtmlStringRGB(m.color) + (m.mainTexture is Texture2D t ? ColorUtility.ToHtmlStringRGB(t.GetPixels().Last()) : "")));

        long LockId() => _world.Chest.GetComponent<ZNetView>().GetZDO().GetLong(ChestEditLock.LockIdKey);

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void HoverTextHasTheHotkeyHintOnlyWhileItsSettingIsOn(bool on)
        {
            ModSettings.ShowHoverHint.Value = on;
            var text = _world.Chest.GetComponent<Container>().GetHoverText();
            Assert.StartsWith("$piece_chestwood", text);
            Assert.Equal(on, text.Contains("[<color=yellow><b>K</b></color>] Decorate chest"));
        }

        [Fact]
        public void OnlyOnePlayerAtATimeEditsAChestUntilTheLockIsReleasedOrStale()
        {
            Press(KeyCode.K);
            // Opening takes the lock with id 42, the world player's, so another player with id 43
            // on the copy is told Busy.
            Assert.Equal(42L, LockId());
            OtherClientsChest();
            var other = new GameObject("Other").AddComponent<Player>();
            other.m_playerID = 43L;
            other.m_playerName = "Other";
            Player.m_localPlayer = other;
            Assert.Equal("Busy", TestLabSupport.Call("chestdecor.lock", "chest_copy"));

            Player.m_localPlayer = _world.Player;
            Press(KeyCode.Escape);
            // Escape releases the lock, which then reads 0.
            Assert.Equal(0L, LockId());

            Player.m_localPlayer = other;
            Assert.Equal("Acquired (held)", TestLabSupport.Call("chestdecor.lock", "chest_copy"));
            Player.m_localPlayer = _world.Player;
            Press(KeyCode.K);
            Assert.False(KyUi.AnyOpen);
            // While the other player holds the lock, K opens nothing and prints who is editing.
            Assert.Contains("Other is already editing this chest.", Output.ToString());

            // An 11-second frame makes that lock stale, so the next K opens the editor and retakes
            // the lock with 42.
            EngineLoop.Frame(11f);
            Press(KeyCode.K);
            Assert.True(KyUi.AnyOpen);
            Assert.Equal(42L, LockId());
        }

        [Fact]
        public void ColoursSavedByAnotherClientAreShownAfterThePoll()
        {
            var before = Look(_world.Chest);
            var copy = OtherClientsChest();
            Assert.Equal(3, TestLabSupport.Call("chestdecor.paint", "chest_copy", "00FF00"));

            // Three one-second frames let this chest pick up the colours the copy wrote to the
            // shared ZDO.
            for (int i = 0; i < 3; i++) EngineLoop.Frame(1f);
            Assert.NotEqual(before, Look(_world.Chest));
            Assert.Equal(Look(copy), Look(_world.Chest));
        }
    }
}
