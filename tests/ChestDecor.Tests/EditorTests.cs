using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using ChestDecor.Example;
using KydlCore.Features.Hub.Contracts;
using UnityEngine;
using Xunit;

namespace ChestDecor.Tests
{
    public class EditorTests
    {
        static World Start(List<string> lines)
        {
            ManualLogSource.LineWritten += lines.Add;
            var world = new World(Path.Combine(Path.GetTempPath(), "chestdecor-editor-" + System.Guid.NewGuid()));
            EngineLoop.Frame();
            world.Player.m_hovering = world.Chest;
            return world;
        }

        static void Press(KeyCode key) { Input.Tap(key); EngineLoop.Frame(); EngineLoop.Frame(); }

        [Fact]
        public void HotkeyOpensTheWindowAndEscapeClosesItWithoutThePauseMenu()
        {
            var lines = new List<string>();
            try
            {
                Start(lines);
                Press(KeyCode.K);
                Assert.True(KyUi.IsOpen("com.velvemex.chestdecor", "editor"));
                Press(KeyCode.Escape);
                Assert.False(KyUi.AnyOpen);
                Assert.False(Menu.IsVisible());
            }
            finally { ManualLogSource.LineWritten -= lines.Add; EngineLoop.Reset(); }
        }

        [Fact]
        public void ChestNotBuiltByAPlayerIsRefused()
        {
            var lines = new List<string>();
            var output = new StringWriter();
            var console = System.Console.Out;
            System.Console.SetOut(output);
            try
            {
                var world = Start(lines);
                world.Chest.GetComponent<ZNetView>().GetZDO().Set("creator", 0L);
                Press(KeyCode.K);
                Assert.False(KyUi.AnyOpen);
                Assert.Contains("Message (Center)", output.ToString());
            }
            finally { System.Console.SetOut(console); ManualLogSource.LineWritten -= lines.Add; EngineLoop.Reset(); }
        }
    }
}
