/*
 * Checks the editor's free camera. Holding movement keys for many frames moves it around the
 * chest, and its distance stays within the configured maximum plus one unit. Closing the editor
 * puts it back exactly, and turning the setting off leaves the game camera alone.
 */
using System.IO;
using ChestDecor.Configuration;
using ChestDecor.Example;
using UnityEngine;
using Xunit;

namespace ChestDecor.Tests
{
    public class CameraTests : ChestTest
    {
        static void Hold(KeyCode key, int frames) { Input.Hold(key, true); for (int i = 0; i < frames; i++) EngineLoop.Frame(); Input.Hold(key, false); }

        [Fact]
        public void CameraOrbitsTheChestWithinTheMaxDistanceAndGoesBackOnClose()
        {
            var cam = GameCamera.instance.transform;
            var gameSpot = cam.position;
            Press(KeyCode.K);
            Hold(KeyCode.D, 30);
            Assert.NotEqual(gameSpot, cam.position);
            Hold(KeyCode.E, 300);
            Hold(KeyCode.Q, 300);
            Assert.True(Vector3.Distance(cam.position, _world.Chest.transform.position) <= ModSettings.FreeCameraMaxDistance.Value + 1f);

            // Two frames run after Escape before the camera is compared with its game position.
            Input.Tap(KeyCode.Escape); EngineLoop.Frame(); EngineLoop.Frame();
            Assert.Equal(gameSpot, cam.position);
        }

        [Fact]
        public void CameraStaysWithTheGameWhenTurnedOff()
        {
            ModSettings.FreeCameraEnabled.Value = false;
            var gameSpot = GameCamera.instance.transform.position;
            Press(KeyCode.K);
            Hold(KeyCode.D, 30);
            Assert.Equal(gameSpot, GameCamera.instance.transform.position);
        }
    }
}
