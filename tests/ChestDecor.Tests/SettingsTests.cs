/*
 * Checks the settings file without the chest fixture. Each test builds a World on its own
 * temporary root holding BepInEx/config, and Dispose resets the engine loop. The tests cover
 * moving old keys into new sections, reloading an edited file, server-held values on a client, and
 * a list setting that rebuilds the open list.
 */
using System.IO;
using System.Linq;
using ChestDecor.Configuration;
using ChestDecor.Example;
using KydlCore.Features.Hub.Contracts;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace ChestDecor.Tests
{
    public class SettingsTests : System.IDisposable
    {
        readonly string _root = Path.Combine(Path.GetTempPath(), "chestdecor-settings-" + System.Guid.NewGuid());
        string Cfg => Path.Combine(_root, "BepInEx", "config", "com.kydldev.chestdecor.cfg");

        public void Dispose() => EngineLoop.Reset();

        [Fact]
        public void OldKeysCarryOverUnlessTheNewKeyWasChanged()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Cfg));
            // Live Preview exists only under [General], so its value carries over. Default Colour
            // Mode is Full in the new Colours section, and that wins over the old Tint.
            File.WriteAllText(Cfg, "[General]\nLive Preview = true\nDefault Colour Mode = Tint\n\n[Colours]\nDefault Colour Mode = Full\n");
            new World(_root);
            Assert.True(ModSettings.LivePreview.Value);
            Assert.Equal(ColorMode.Full, ModSettings.DefaultMode.Value);
            var text = File.ReadAllText(Cfg);
            // Carriage returns are stripped so the check holds with either line ending.
            Assert.DoesNotContain("[General]\n\nLive Preview", text.Replace("\r", ""));
            Assert.Contains("Live Preview = true", text);
        }

        [Fact]
        public void EditingTheFileWhileRunningReloadsIt()
        {
            var world = new World(_root);
            EngineLoop.Frame();
            File.WriteAllText(Cfg, File.ReadAllText(Cfg).Replace("Enable Mod = true", "Enable Mod = false"));
            // The write time is set 5 seconds ahead so it differs from the time of the file
            // already loaded.
            File.SetLastWriteTimeUtc(Cfg, System.DateTime.UtcNow.AddSeconds(5));
            EngineLoop.Frame();
            Assert.False(ModSettings.On);
            world.Player.m_hovering = world.Chest;
            ChestTest.Press(KeyCode.K);
            Assert.False(KyUi.AnyOpen);
            // With the mod off the editor does not open, yet its settings tab stays registered.
            Assert.True(KyHub.HasTab("com.velvemex.chestdecor", "settings"));
        }

        [Fact]
        public void OnAClientTheServerDecidesSharedSettingsButNotTheHotkey()
        {
            new World(_root);
            ZNet.instance.m_isServer = false;
            ModSettings.MaxAttachments.Value = 8;
            ModSettings.Hotkey.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.J);
            // On a client, the 8 written locally reads back as 5, while the hotkey keeps the local
            // J.
            Assert.Equal(5, ModSettings.MaxAttachments.Value);
            Assert.Equal(KeyCode.J, ModSettings.Hotkey.Value.MainKey);
        }

        [Fact]
        public void AListSettingChangedWhileTheWindowIsOpenRebuildsTheList()
        {
            var world = new World(_root);
            EngineLoop.Frame();
            world.Player.m_hovering = world.Chest;
            ChestTest.Press(KeyCode.K);
            KyUi.Root.Descendants().OfType<Button>().First(b => b.text == "Attach items").Click();
            Assert.Contains("$item_sword_bronze", AttachTests.Listed());
            // Ignoring Wood removes the sword, which costs wood, from the open list after one
            // frame; the setting is then put back to its default.
            ModSettings.IgnoredIngredientsSetting.Value = "Wood";
            EngineLoop.Frame();
            Assert.DoesNotContain("$item_sword_bronze", AttachTests.Listed());
            ModSettings.IgnoredIngredientsSetting.Value = (string)ModSettings.IgnoredIngredientsSetting.DefaultValue;
        }
    }
}
