/*
 * Calls the plugin's test hooks by name through TestLabSupport.Call and checks what they return.
 * The checks cover the self-test report, painting a colour and reading it back, the catalog dump
 * file, and the error for a missing chest.
 */
using System;
using System.IO;
using ChestDecor.Example;
using KydlCore.Common;
using UnityEngine;
using Xunit;

namespace ChestDecor.Tests
{
    public class HookTests : ChestTest
    {
        [Fact]
        public void SelfTestPassesOnTheStartedPlugin()
        {
            var report = (string)TestLabSupport.Call("chestdecor.selftest");
            Assert.DoesNotContain("FAIL", report);
            Assert.Contains("4 passed, 0 failed", report);
        }

        [Fact]
        public void PaintedColourIsSavedAndShownByAFreshChestObject()
        {
            // Paint returns 3, matching the three listed parts, and a fresh copy of the chest
            // finds the same 3 saved.
            Assert.Equal("Body mat (base), Body mat (trim), Lid mat", TestLabSupport.Call("chestdecor.partNames", "piece_chest_wood"));
            Assert.Equal(3, TestLabSupport.Call("chestdecor.paint", "piece_chest_wood", "FF0000"));
            Assert.Equal("FF0000", TestLabSupport.Call("chestdecor.savedHex", "piece_chest_wood"));

            OtherClientsChest();
            Assert.Equal(3, TestLabSupport.Call("chestdecor.savedCount", "chest_copy"));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CatalogDumpIsWrittenOnlyWhileItsSettingIsOn(bool on)
        {
            ChestDecor.Configuration.ModSettings.DumpCatalog.Value = on;
            // The catalog is invalidated first, and after the self-test the dump file is looked
            // for under BepInEx's cache path.
            ChestDecor.Features.Attachments.Infrastructure.AttachCatalog.Invalidate();
            TestLabSupport.Call("chestdecor.selftest");
            var dump = Path.Combine(BepInEx.Paths.CachePath, "ChestDecorDump", "AttachCatalog.txt");
            Assert.Equal(on, File.Exists(dump));
            if (on) Assert.Contains("SwordBronze", File.ReadAllText(dump));
        }

        [Fact]
        public void PaintWithoutAChestReportsTheReason()
        {
            // A name that matches no chest makes the call throw InvalidOperationException with 'no
            // chest' in its message.
            var e = Assert.Throws<InvalidOperationException>(() => TestLabSupport.Call("chestdecor.paint", "nothing", "FF0000"));
            Assert.Contains("no chest", e.Message);
        }
    }
}
