using System.IO;
using ChestDecor.Example;
using UnityEngine;

namespace ChestDecor.Tests
{
    /// <summary>A started example world with the player looking at the chest.</summary>
    public abstract class ChestTest : System.IDisposable
    {
        internal readonly World _world = new World(Path.Combine(Path.GetTempPath(), "chestdecor-" + System.Guid.NewGuid()));

        /// <summary>What the game printed (its messages), captured for the test.</summary>
        protected readonly StringWriter Output = new StringWriter();
        readonly TextWriter _console = System.Console.Out;

        protected ChestTest() { System.Console.SetOut(Output); EngineLoop.Frame(); _world.Player.m_hovering = _world.Chest; }
        public void Dispose() { System.Console.SetOut(_console); EngineLoop.Reset(); }

        /// <summary>The same chest as another client's game shows it: a second object on the chest's ZDO.</summary>
        protected GameObject OtherClientsChest()
        {
            var copy = Object.Instantiate(_world.Chest);
            copy.name = "chest_copy";
            copy.GetComponent<ZNetView>().m_zdo = _world.Chest.GetComponent<ZNetView>().GetZDO();
            EngineLoop.Frame();
            return copy;
        }

        internal static void Press(KeyCode key) { Input.Tap(key); EngineLoop.Frame(); EngineLoop.Frame(); }
    }
}
