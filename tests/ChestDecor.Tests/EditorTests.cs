/*
 * Checks when the editor window opens. K opens it, and Escape closes it without showing the pause
 * menu. Each refusal prints its own centre message and opens nothing, and a switched-off feature
 * loses its tabs.
 */
using System.Linq;
using ChestDecor.Configuration;
using ChestDecor.Features.Decoration.Infrastructure;
using KydlCore.Features.Hub.Contracts;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace ChestDecor.Tests
{
    public class EditorTests : ChestTest
    {
        [Fact]
        public void HotkeyOpensTheWindowAndEscapeClosesItWithoutThePauseMenu()
        {
            Press(KeyCode.K);
            Assert.True(KyUi.IsOpen("com.velvemex.chestdecor", "editor"));
            Press(KeyCode.Escape);
            Assert.False(KyUi.AnyOpen);
            // The first Escape only closes the editor, so it takes a second Escape to show the
            // pause menu.
            Assert.False(Menu.IsVisible());
            Press(KeyCode.Escape);
            Assert.True(Menu.IsVisible());
        }

        [Theory]
        [InlineData("not built", "Only chests built by players can be customized.")]
        [InlineData("private chest", "You don't have access to this chest.")]
        [InlineData("ward", "You don't have access to this chest.")]
        [InlineData("nothing looked at", "Look at a chest to customize it.")]
        [InlineData("pages off", "Chest Decor: colours and attachments are both switched off in the settings.")]
        public void RefusedOpenTellsWhyAndOpensNothing(string refusal, string message)
        {
            // Each case breaks one condition. Creator 0 means the chest was not built by a player.
            // Creator 7 with Private privacy, or a ward owned by 7, denies access. Nothing hovered
            // leaves no chest, and both features off leave nothing to show.
            var zdo = _world.Chest.GetComponent<ZNetView>().GetZDO();
            switch (refusal)
            {
                case "not built": zdo.Set("creator", 0L); break;
                case "private chest": zdo.Set("creator", 7L); _world.Chest.GetComponent<Container>().m_privacy = Container.PrivacySetting.Private; break;
                case "ward": new GameObject("guard_stone").AddComponent<PrivateArea>().m_owner = 7L; break;
                case "nothing looked at": _world.Player.m_hovering = null; break;
                case "pages off": ModSettings.ColoursEnable.Value = false; ModSettings.AttachmentsEnable.Value = false; break;
            }
            Press(KeyCode.K);
            Assert.False(KyUi.AnyOpen);
            Assert.Contains("Message (Center): " + message, Output.ToString());
            // The lock still reads 0, so a refused open writes none.
            Assert.Equal(0L, zdo.GetLong(ChestEditLock.LockIdKey));
        }

        [Theory]
        [InlineData(false, true, "Attach items,Position items")]
        [InlineData(true, false, "Colours")]
        public void ASwitchedOffFeatureHasNoTab(bool colours, bool attachments, string tabs)
        {
            ModSettings.ColoursEnable.Value = colours;
            ModSettings.AttachmentsEnable.Value = attachments;
            Press(KeyCode.K);
            // Tab buttons are picked out as Colours or texts ending in ' items', in the order they
            // appear.
            var names = KyUi.Root.Descendants().OfType<Button>().Select(b => b.text).Where(t => t == "Colours" || t.EndsWith(" items"));
            Assert.Equal(tabs, string.Join(",", names));
        }
    }
}
