/*
 * Decides each frame whether the free camera or the game camera places the view while the chest
 * editor is open. Begin arms it when a window opens and End disarms it. Apply is the per-frame
 * entry: StandDown gives a reason to stay idle, or else ReadInput fills the shared Frame and Drive
 * engages on the first input (Engage checks for a free spot) and gets a position through Move and
 * CameraPlacement, after which Apply aims the camera at Current.Centre. Fault and Unavailable
 * share the fault fields with Begin, so an error turns the camera off for one window, or for the
 * session after a streak.
 */
using System;
using ChestDecor.Configuration;
using ChestDecor.Core;
using ChestDecor.Features.Decoration.Infrastructure;
using ChestDecor.Presentation.Editor;
using KydlCore.Common;
using UnityEngine;

namespace ChestDecor.Features.Camera.Infrastructure
{
    /// <summary>
    /// Free camera that orbits the chest while the editor is open. Hold the right mouse button
    /// and drag to look around, use the movement keys to orbit and zoom, the mouse wheel to zoom
    /// (not while the pointer is over the editor window), and press F to hand the view back to
    /// the game camera. Shift makes every move faster.
    ///
    /// After MaxFaultStreak windows in a row that faulted, the camera stays off for the rest
    /// of the session.
    /// </summary>
    internal static class FreeCamera
    {
        // Multiplier applied while shift is held.
        const float FastMultiplier = 3f;
        // Distance change per mouse wheel notch.
        const float ZoomStep = 0.4f;
        // Degrees per second for each unit of the configured camera speed.
        const float DegreesPerSpeed = 30f;
        internal const float SearchPitchStep = 5f;
        internal const float SearchZoomStep = 0.5f;
        // Windows in a row that faulted before the camera is disabled for the session.
        const int MaxFaultStreak = 3;
        internal const float Tolerance = 0.001f;
        internal const float ZoomLogSteps = 2f;
        /// <summary>
        /// True while a right-drag that began outside the editor window is still held;
        /// UpdateLooking reads its previous value, so a drag keeps going even once the pointer
        /// moves over the window.
        /// </summary>
        static bool _looking;
        /// <summary>
        /// _faulted lasts the session and is never cleared in this class; _windowFaulted marks the
        /// current window so the next Begin can tell whether the streak goes on.
        /// </summary>
        static bool _faulted, _windowFaulted;
        /// <summary>
        /// Example: faults in windows one and two bring this to 2; a clean window three means the
        /// fourth Begin sees _windowFaulted false and resets it to 0, so a later fault only reaches
        /// 1.
        /// </summary>
        static int _faultStreak;
        /// <summary>
        /// The hint toast appears once per session, at the first Begin that arms with the camera
        /// setting on.
        /// </summary>
        static bool _hintShown;

        /// <summary>
        /// Mouse position from the previous ReadInput; Begin reseeds it so the first look delta of
        /// a window does not span the travel since the last window.
        /// </summary>
        static Vector3 _lastMouse;
        /// <summary>
        /// Set only by a successful Engage; until then Drive waits for input before trying to take
        /// over.
        /// </summary>
        internal static bool IsEngaged { get; set; }

        internal static float ViewYaw { get; set; }
        internal static float ViewPitch { get; set; }
        internal static float ViewZoom { get; set; }
        internal static string StoppedBy { get; set; }

        internal static bool IsArmed { get; private set; }

        internal static void Begin()
        {
            // A window that closed without faulting ends the streak.
            if (!_windowFaulted) _faultStreak = 0;
            // Cleared only after the streak check above has read the previous window's flag, so
            // that a fault in this new window is counted against it.
            _windowFaulted = false;
            IsArmed = !_faulted;
            IsEngaged = false;
            _looking = false;
            _lastMouse = Input.mousePosition;
            if (IsArmed && ModSettings.CameraOn && !_hintShown)
            {
                _hintShown = true;
                ChestDecorUI.Toast(ChestDecorUI.T("chestdecor_toast_camera_hint"));
            }
            ModLog.Verbose($"FreeCamera: armed {IsArmed} (orbit around the chest, 1 .. {ModSettings.FreeCameraMaxDistance.Value:0.#} m from it)");
        }

        /// <summary>Hands the view back to the game camera and disarms the free camera.</summary>
        internal static void End()
        {
            if (IsEngaged)
                ModLog.Verbose($"FreeCamera: released to the game camera (armed={IsArmed}, looking={_looking})");
            IsArmed = false;
            IsEngaged = false;
            _looking = false;
        }

        /// <summary>Turns the free camera off for the rest of the session.</summary>
        internal static void Unavailable()
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"FreeCamera.Unavailable: faulted={_faulted}, engaged={IsEngaged}");
            // The session flag is set before End, so every later Begin leaves IsArmed false.
            _faulted = true;
            End();
        }

        /// <summary>
        /// Turns the camera off for this window after an error; after MaxFaultStreak faulted
        /// windows in a row it stays off for the rest of the session.
        /// </summary>
        internal static void Fault(Exception e)
        {
            // Disarming at once makes StandDown report "not armed" for the rest of this window.
            End();
            _windowFaulted = true;
            _faultStreak++;
            // With MaxFaultStreak at 3, the third faulted window in a row sets the session flag;
            // the first two only turn the camera off until the next Begin.
            if (_faultStreak >= MaxFaultStreak)
            {
                _faulted = true;
                ModLog.Warn($"Free camera disabled for this session after errors in {MaxFaultStreak} windows in a row: {e}");
            }
            else ModLog.Warn($"Free camera turned off for this window after an error (it is tried again next time): {e}");
        }

        /// <summary>Places the camera for this frame, or leaves it to the game.</summary>
        internal static void Apply(Transform cam)
        {
            var player = Player.m_localPlayer;
            var decor = ChestDecorUI.Decor;
            string idle = StandDown(cam, player, decor);
            if (idle == null) ReadInput(Frame);
            // F drops the engagement and skips Drive this frame, so the game camera's pose stays;
            // the next input engages again from that pose through Engage.
            if (idle == null && Frame.Reset)
            {
                if (IsEngaged)
                    ModLog.Verbose($"FreeCamera: F - back to the game camera (yaw {ViewYaw:0}, zoom {ViewZoom:0.0})");
                IsEngaged = false;
                idle = "F pressed";
            }
            Vector3? position = null;
            if (idle == null)
            {
                // Current is refreshed on every driving frame before Drive, because Engage, Move's
                // placement and the LookRotation below all read its box and centre.
                Current.Set(decor.ModelRoot, decor.LocalBounds, player.transform);
                position = Drive(cam, Frame, ModSettings.FreeCameraMaxDistance.Value);
            }
            // A null position (not engaged, no input to engage, or no placement found) leaves the
            // transform as the game set it.
            if (position.HasValue)
                cam.SetPositionAndRotation(position.Value, Quaternion.LookRotation(Current.Centre - position.Value, Vector3.up));
            if (RuleLog.IsOn())
                ModLog.Every("FreeCamera.Apply", RuleLog.StatusSeconds, "FreeCamera.Apply: camera " + (position.HasValue ? "placed at " + position.Value : "left to the game")
                                                   + $" (idle: {idle ?? "no"}, engaged {IsEngaged})");
        }

        /// <summary>The reason the free camera does not drive this frame, or null when it does.</summary>
        static string StandDown(Transform cam, Player player, ChestDecorator decor)
        {
            string reason = null;
            // The order matters: an unarmed camera returns without touching state; a missing
            // player or chest disarms for the rest of the window; the setting off or the game's
            // free fly only drops the engagement and drag, leaving it armed so it can engage again
            // later.
            if (!IsArmed || cam == null)
                reason = "not armed";
            else if (player == null || decor == null)
            {
                End();
                reason = "no player or chest";
            }
            else if (!ModSettings.CameraOn || GameCamera.InFreeFly())
            {
                IsEngaged = false;
                _looking = false;
                reason = "camera off or free fly";
            }
            if (RuleLog.IsOn()) ModLog.Every("FreeCamera.StandDown", RuleLog.StatusSeconds, $"FreeCamera.StandDown: returns {reason ?? "<drive>"} (cam={cam})");
            return reason;
        }

        static void ReadInput(CameraInput input)
        {
            var mouse = Input.mousePosition;
            // The delta is taken on every read frame, even when not looking, so a drag that starts
            // later measures from the previous frame.
            var delta = mouse - _lastMouse;
            _lastMouse = mouse;
            bool overWindow = EditorPointer.PointerOverWindow();
            ReleaseFocusOnClick(overWindow);
            bool typing = ChestDecorUI.IsTyping;
            _looking = UpdateLooking(overWindow);
            // While a text field has focus, F and the movement keys are ignored so typing neither
            // moves nor resets the camera; shift and the mouse still count.
            input.Reset = !typing && Input.GetKeyDown(KeyCode.F);
            input.Look = _looking ? new Vector2(delta.x, delta.y) : Vector2.zero;
            input.Keys = typing ? Vector3.zero : CameraInput.ReadKeys();
            // Over the editor window the wheel scrolls its lists instead of zooming.
            input.Scroll = overWindow ? 0f : Input.mouseScrollDelta.y;
            input.Fast = ShiftHeld();
            if (RuleLog.IsOn())
                ModLog.Every("FreeCamera.ReadInput", RuleLog.StatusSeconds, $"FreeCamera.ReadInput: look {input.Look}, keys {input.Keys}, scroll {input.Scroll}, "
                                                          + $"reset {input.Reset} (typing {typing}, over the window {overWindow})");
        }

        /// <summary>A click outside the editor window takes the focus away from its text fields.</summary>
        static void ReleaseFocusOnClick(bool overWindow)
        {
            // Either button counts; a click over the window keeps the focus so its fields stay
            // usable.
            bool clicked = Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1);
            bool release = !overWindow && clicked;
            if (release) EditorPointer.ReleaseTextFocus();
            ModLog.Verbose($"FreeCamera.ReleaseFocusOnClick: released {release} (clicked {clicked}, over {overWindow})");
        }

        /// <summary>Looking starts with a right click outside the window and lasts while the button is held.</summary>
        static bool UpdateLooking(bool overWindow)
        {
            bool started = Input.GetMouseButtonDown(1) && !overWindow;
            // Example: a right press outside the window sets started; on later frames the result
            // stays true while the button is held because _looking is true, even over the window,
            // and turns false on release.
            bool looking = Input.GetMouseButton(1) && (_looking || started);
            ModLog.Verbose($"FreeCamera.UpdateLooking: returns {looking} (started {started}, over {overWindow})");
            return looking;
        }

        static bool ShiftHeld()
        {
            bool held = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            ModLog.Verbose($"FreeCamera.ShiftHeld: returns {held}");
            return held;
        }

        static Vector3? Drive(Transform cam, CameraInput input, float max)
        {
            // When already engaged, Engage is not called; otherwise it is tried only on a frame
            // with some input, so the game camera keeps control until the player acts.
            bool engaged = IsEngaged || input.Any && Engage(cam, Current, max);
            Vector3? position = engaged ? Move(input, max) : null;
            if (RuleLog.IsOn())
                ModLog.Every("FreeCamera.Drive", RuleLog.StatusSeconds, $"FreeCamera.Drive: returns {(position.HasValue ? position.Value.ToString() : "null")} (engaged {engaged}, input {input.Any})");
            return position;
        }

        static Vector3? Move(CameraInput input, float max)
        {
            float fast = input.Fast ? FastMultiplier : 1f;
            // Unscaled time keeps the orbit speed the same whatever the game's time scale.
            float dt = Time.unscaledDeltaTime;
            float lookSpeed = ModSettings.FreeCameraLookSpeed.Value;
            float speed = ModSettings.FreeCameraSpeed.Value;
            // Degrees this frame, e.g. speed 2 with shift at 0.02 s per frame gives 2 × 30 × 3 ×
            // 0.02 = 3.6.
            float turn = speed * DegreesPerSpeed * fast * dt;
            float yaw = ViewYaw + input.Look.x * lookSpeed - input.Keys.x * turn;
            float pitch = CameraOrbit.ClampPitch(ViewPitch - input.Look.y * lookSpeed + input.Keys.y * turn);
            // One wheel notch forward with shift shortens the distance by 0.4 × 3 = 1.2, while the
            // zoom keys change it by speed × fast per second; ClampDistance then bounds the result
            // against max.
            float zoom = CameraOrbit.ClampDistance(ViewZoom - (input.Scroll * ZoomStep * fast + input.Keys.z * speed * fast * dt), max);
            Vector3? position = CameraPlacement.Place(yaw, pitch, zoom, max);
            if (RuleLog.IsOn())
                ModLog.Every("FreeCamera.Move", RuleLog.StatusSeconds, $"FreeCamera.Move: returns {(position.HasValue ? position.Value.ToString() : "null")} for yaw {yaw:0}, pitch {pitch:0}, "
                                                     + $"zoom {zoom:0.0}");
            return position;
        }

        /// <summary>Takes over from the game camera at its current pose, if there is a free spot for it.</summary>
        static bool Engage(Transform cam, CameraSpot spot, float max)
        {
            // The starting pose comes from the game camera: yaw and pitch from its offset to the
            // centre, and distance measured to the chest's box in the root's local space.
            Vector3 offset = cam.position - spot.Centre;
            float yaw = CameraOrbit.YawOf(offset);
            float pitch = CameraOrbit.PitchOf(offset);
            float zoom = CameraOrbit.ClampDistance(CameraOrbit.BoxDistance(spot.Box, spot.Root.InverseTransformPoint(cam.position)), max);
            StoppedBy = null;
            // Without a free spot the game camera keeps control; since Drive calls this on every
            // input frame while not engaged, the search and its toast repeat on each later input.
            if (!CameraPlacement.FindFreeSpot(spot, yaw, pitch, zoom, out _))
            {
                ModLog.Info("FreeCamera: no free spot 1 m or more from the chest (walls / ceiling / floor too close) - the game "
                            + $"camera stays (zoom={zoom}, yaw={yaw}, pitch={pitch})");
                ChestDecorUI.Toast(ChestDecorUI.T("chestdecor_toast_no_camera_room"));
                IsEngaged = false;
                if (RuleLog.IsOn()) ModLog.Every("FreeCamera.Engage:245", RuleLog.StatusSeconds, $"FreeCamera.Engage: returns false - inputs (cam={cam}, spot={spot}, max={max})");
                return false;
            }
            IsEngaged = true;
            ModLog.Verbose($"FreeCamera: took over (yaw {ViewYaw:0}, pitch {ViewPitch:0}, {ViewZoom:0.0} m from the chest)");
            return true;
        }

        /// <summary>
        /// One spot instance is reused across frames and handed to CameraPlacement.
        /// </summary>
        internal static readonly CameraSpot Current = new CameraSpot();
        /// <summary>
        /// Reused input record; ReadInput rewrites Reset, Look, Keys, Scroll and Fast on each run,
        /// and Apply reads it only on frames where that run happened.
        /// </summary>
        static readonly CameraInput Frame = new CameraInput();
    }
}
