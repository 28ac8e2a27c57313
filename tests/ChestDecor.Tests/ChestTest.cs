using System.IO;
using ChestDecor.Example;
using UnityEngine;

namespace ChestDecor.Tests
{
    /// <summary>A started example world with the player looking at the chest.</summary>
    public abstract class ChestTest : System.IDisposable
    {
        internal readonly World _world = new World(Path.Combine(Path.GetTempPath(), "chestdecor-" + System.Guid.NewGuid()));

        protected ChestTest() { EngineLoop.Frame(); _world.Player.m_hovering = _world.Chest; }
        public virtual void Dispose() => EngineLoop.Reset();

        /// <summary>The same chest as another client's game shows it: a second object on the chest's ZDO.</summary>
        protected GameObject OtherClientsChest()
        {
            var copy = Object.Instantiate(_world.Chest);
            copy.name = "chest_copy";
            copy.GetComponent<ZNetView>().m_zdo = _world.Chest.GetComponent<ZNetView>().GetZDO();
            EngineLoop.Frame();
            return copy;
        }

        protected static void Press(KeyCode key) { Input.Tap(key); EngineLoop.Frame(); EngineLoop.Frame(); }
    }
}
