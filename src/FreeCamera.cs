using KydlCore.Common;
using UnityEngine;

namespace ChestDecor
{
    /// <summary>
    /// The free camera: while the chest window is open the camera can orbit the open chest, with zoom
    /// that is checked against the terrain, the walls and other colliders, and never past
    /// FreeCameraMaxDistance.
    ///
    /// The game keeps the camera until the first look, key or wheel input; from then on this script
    /// places it every frame. F gives the camera back to the game until the next input. Errors switch
    /// the camera off for the window, and after several windows in a row for the session.
    /// </summary>
    internal static class FreeCamera
    {
        /// <summary>
        /// Shift multiplies key turning, key zoom and wheel zoom by this factor.
        /// </summary>
        private const float FastMultiplier = 3f;
        private const float ZoomStep = 0.4f;
        /// <summary>
        /// A speed setting of 1 turns the camera 30 degrees a second with a key held.
        /// </summary>
        private const float DegreesPerSpeed = 30f;

        // When the wanted spot is not free, steeper first and then closer, each tried in full before
        // giving up.
        private const float SearchPitchStep = 5f;
        /// <summary>
        /// Example: from zoom 3 the search tries 3, 2.5, 2, 1.5 and 1; from 2.7 it stops at 1.2, as
        /// the next step falls below 1.
        /// </summary>
        private const float SearchZoomStep = 0.5f;

        // Whether the current chest window gets a free camera at all.
        private static bool _armed;

        // True only while this script owns the camera, i.e. after the first move.
        private static bool _engaged;

        // True while a right-button drag that started outside the window is turning the camera.
        private static bool _looking;

        // Set for the rest of the session once the camera cannot or should not be used any more.
        private static bool _faulted;

        // Set when the current window ended in an error, so the streak below carries over.
        private static bool _windowFaulted;
        private static int _faultStreak;
        /// <summary>
        /// Faulty windows in a row before the camera is switched off for the session.
        /// </summary>
        private const int MaxFaultStreak = 3;

        // Latched once the controls hint has been shown, so it appears once per game run.
        private static bool _hintShown;

        // Where we believe the camera is. It is read from the game's transform only when we take over.
        private static Vector3 _lastMouse;
        private static float _yaw;
        private static float _pitch;
        private static float _zoom;

        // The obstruction that stopped us last, for the log. Null while the wanted spot is free.
        private static string _stoppedBy;
        /// <summary>
        /// 0 means not looked up yet; filled by Mask on first use.
        /// </summary>
        private static int _blockMask;

        // FreeCamera.Apply runs once a frame, so the buffers the collision test uses are allocated once
        // rather than per call.
        private static readonly RaycastHit[] Hits = new RaycastHit[16];
        private static readonly Collider[] Overlaps = new Collider[16];

        /// <summary>Whether the camera is armed for the current chest window.</summary>
        internal static bool IsArmed => _armed;

        /// <summary>The chest window has just opened: work out whether this one gets a free camera.</summary>
        internal static void Begin()
        {
            // Only an unbroken run of faulty windows counts towards switching the camera off.
            if (!_windowFaulted)
            {
                // The previous window ended without a fault, so the streak starts over.
                _faultStreak = 0;
            }

            _windowFaulted = false;

            _armed = !_faulted;
            _engaged = false;
            _looking = false;
            // Seeded here so the first frame's mouse delta does not include movement made before
            // the window opened.
            _lastMouse = Input.mousePosition;

            // Show the controls hint once per game run, and only when live camera control is actually on.
            if (IsArmed && ModSettings.CameraOn && !_hintShown)
            {
                _hintShown = true;
                ChestDecorUI.Toast(
                    "Camera: WASD / arrows or right mouse to circle the chest, wheel or E / Q to zoom, F to reset");
            }

            ModLog.Verbose(
                $"FreeCamera: armed {IsArmed} (orbit around the chest, 1 .. {ModSettings.FreeCameraMaxDistance.Value:0.#} m from it)");
        }

        /// <summary>The chest window has closed: the camera goes back to the game.</summary>
        internal static void End()
        {
            // Logged only when this script actually had the camera.
            if (_engaged)
            {
                ModLog.Verbose("FreeCamera: released to the game camera");
            }

            _armed = false;
            _engaged = false;
            _looking = false;
        }

        /// <summary>
        /// A fault that is about this install and not about the window it happened in, so trying again
        /// on the next window would fail the same way. Switches the camera off for the rest of the session.
        /// </summary>
        internal static void Unavailable()
        {
            _faulted = true;
            End();
        }

        internal static void Fault(System.Exception e)
        {
            End();
            _windowFaulted = true;
            // Fault calls End first, so the camera is back with the game before anything is
            // logged.
            _faultStreak++;
            if (_faultStreak >= MaxFaultStreak)
            {
                _faulted = true;
                KydlCore.Common.ModLog.Warn(string.Format(
                    "Free camera disabled for this session after errors in {0} windows in a row: {1}",
                    MaxFaultStreak, e));
            }
            else
            {
                KydlCore.Common.ModLog.Warn(string.Format(
                    "Free camera turned off for this window after an error (it is tried again next time): {0}",
                    e));
            }
        }

        /// <summary>Replaces the camera's transform after the game has moved it for this frame.</summary>
        internal static void Apply(Transform cam)
        {
            if (!IsArmed || cam == null)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            ChestDecorator decor = ChestDecorUI.Decor;
            if (player == null || decor == null)
            {
                // With no player or no decorated chest there is nothing to orbit; the window's
                // camera is dropped rather than held.
                End();
                return;
            }

            if (!ModSettings.CameraOn)
            {
                // Turning the camera setting off during a session returns the camera to the game.
                _engaged = false;
                _looking = false;
                return;
            }

            if (GameCamera.InFreeFly())
            {
                // Freecam takes the camera. Give it back rather than fighting it.
                _engaged = false;
                _looking = false;
                return;
            }

            // _lastMouse is updated every frame, even when idle, so a drag that starts later does
            // not jump by the distance moved meanwhile.
            Vector3 mouse = Input.mousePosition;
            Vector3 mouseDelta = mouse - _lastMouse;
            _lastMouse = mouse;

            bool overWindow = ChestDecorUI.PointerOverWindow();

            // A click outside the window takes keyboard focus away from its text fields.
            if (!overWindow &&
                (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1)))
            {
                ChestDecorUI.ReleaseTextFocus();
            }

            // While a text field has focus, movement keys and F go to the field, not the camera.
            bool typing = ChestDecorUI.IsTyping;

            // Looking only starts on a right press that lands outside the window, and lasts while the
            // button is held.
            if (!_looking && Input.GetMouseButtonDown(1) && !overWindow)
            {
                _looking = true;
            }

            if (_looking && !Input.GetMouseButton(1))
            {
                _looking = false;
            }

            if (!typing && Input.GetKeyDown(KeyCode.F))
            {
                // Back to the game camera until the next input.
                if (_engaged)
                {
                    ModLog.Verbose("FreeCamera: F - back to the game camera");
                }

                _engaged = false;
                // Returning before Engage means the next look, key or wheel input takes over again
                // from wherever the game put the camera.
                return;
            }

            Vector2 look = _looking
                ? new Vector2(mouseDelta.x, mouseDelta.y)
                : Vector2.zero;
            Vector3 keys = typing ? Vector3.zero : ReadKeys();

            // The wheel is left to the window while the pointer is over it.
            float scroll = overWindow ? 0f : Input.mouseScrollDelta.y;

            var spot = new Spot(decor.ModelRoot, decor.LocalBounds, player.transform);
            float max = ModSettings.FreeCameraMaxDistance.Value;

            if (!_engaged)
            {
                // Until the first real input the game keeps placing the camera.
                if (look.sqrMagnitude <= 0f && keys.sqrMagnitude <= 0f && Mathf.Abs(scroll) <= 0.001f)
                {
                    return;
                }

                // Engage reads the game's position into _yaw, _pitch and _zoom; the rest of this
                // frame works from those.
                if (!Engage(cam, spot, max))
                {
                    return;
                }
            }

            bool fast = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            // Unscaled so key turning and zooming keep their speed while game time is slowed or
            // paused.
            float seconds = Time.unscaledDeltaTime;
            float fastFactor = fast ? FastMultiplier : 1f;

            float yaw = _yaw;
            float pitch = _pitch;
            if (look.sqrMagnitude > 0f)
            {
                float s = ModSettings.FreeCameraLookSpeed.Value;
                yaw += look.x * s;
                // Mouse up is positive y, so subtracting it makes an upward drag lower the pitch.
                pitch -= look.y * s;
            }

            float keySpeed = ModSettings.FreeCameraSpeed.Value * DegreesPerSpeed * fastFactor * seconds;
            yaw -= keys.x * keySpeed;
            pitch += keys.y * keySpeed;
            pitch = CameraOrbit.ClampPitch(pitch);
            // Wheel zoom steps a fixed 0.4 m per notch, key zoom runs per second; both shrink the
            // distance when positive. Example: one notch in at zoom 3 gives 2.6, or 1.8 with
            // Shift.
            float zoom = CameraOrbit.ClampDistance(
                _zoom - (scroll * ZoomStep * fastFactor + keys.z * ModSettings.FreeCameraSpeed.Value * fastFactor * seconds),
                max);

            // Tried in order: the full move, zoom only, turn only, then holding still. Each
            // fallback only runs when it differs from the current reading.
            if (spot.TryPlace(yaw, pitch, zoom, out Vector3 pos, out string blocked))
            {
                if (Moved(yaw, pitch, zoom))
                {
                    Free();
                }

                Accept(yaw, pitch, zoom);
            }
            else if (!Mathf.Approximately(zoom, _zoom) &&
                     spot.TryPlace(_yaw, _pitch, zoom, out pos, out _))
            {
                // The turn is blocked, but the zoom alone still works.
                Stopped(blocked);
                Accept(_yaw, _pitch, zoom);
            }
            else if ((!Mathf.Approximately(yaw, _yaw) || !Mathf.Approximately(pitch, _pitch)) &&
                     spot.TryPlace(yaw, pitch, _zoom, out pos, out _))
            {
                // The zoom is blocked, but the turn alone still works.
                Stopped(blocked);
                Accept(yaw, pitch, _zoom);
            }
            else
            {
                // Hold the last orbit reading if it is still free.
                if (spot.TryPlace(_yaw, _pitch, CameraOrbit.ClampDistance(_zoom, max), out pos, out string held))
                {
                    Stopped(blocked);
                    _zoom = CameraOrbit.ClampDistance(_zoom, max);
                }
                // Something came in on our own orbit: find a free spot close to the last one rather than
                // standing in it.
                else if (!FindFreeSpot(spot, _yaw, _pitch, CameraOrbit.ClampDistance(_zoom, max), out pos))
                {
                    ModLog.Info($"FreeCamera: no free spot around the chest any more ({held}), back to the game camera");
                    _engaged = false;
                    return;
                }
            }

            // The camera always looks at the chest centre, whatever step placed it.
            cam.SetPositionAndRotation(pos, Quaternion.LookRotation(spot.Centre - pos, Vector3.up));
        }

        private static bool Moved(float yaw, float pitch, float zoom)
        {
            return !Mathf.Approximately(yaw, _yaw) || !Mathf.Approximately(pitch, _pitch) ||
                   !Mathf.Approximately(zoom, _zoom);
        }

        private static void Accept(float yaw, float pitch, float zoom)
        {
            // Once per half metre, so a held key does not write an entry every frame.
            if (!Mathf.Approximately(Mathf.Floor(zoom * 2f), Mathf.Floor(_zoom * 2f)))
            {
                ModLog.Verbose($"FreeCamera: zoom {zoom:0.0} m from the chest");
            }

            _yaw = yaw;
            _pitch = pitch;
            _zoom = zoom;
        }

        private static void Free()
        {
            if (_stoppedBy == null)
            {
                return;
            }

            _stoppedBy = null;
            ModLog.Verbose("FreeCamera: moving freely again");
        }

        private static void Stopped(string why)
        {
            // Repeats of the same obstruction are logged once.
            if (why == _stoppedBy)
            {
                return;
            }

            _stoppedBy = why;
            ModLog.Verbose($"FreeCamera: stopped - {why}");
        }

        // ---------- taking over ----------

        // Where the game last had the camera, taken in once. Apply sets the transform itself the frame
        // this returns.
        private static bool Engage(Transform cam, Spot spot, float max)
        {
            // Yaw and pitch come from the direction to the centre, but zoom is the distance from
            // the box surface, measured in the chest's local space, matching how TryPlace uses
            // zoom.
            Vector3 offset = cam.position - spot.Centre;
            float yaw = CameraOrbit.YawOf(offset);
            float pitch = CameraOrbit.PitchOf(offset);
            float zoom = CameraOrbit.ClampDistance(
                CameraOrbit.BoxDistance(spot.Box, spot.Root.InverseTransformPoint(cam.position)), max);

            _stoppedBy = null;
            if (!FindFreeSpot(spot, yaw, pitch, zoom, out Vector3 pos))
            {
                ModLog.Info("FreeCamera: no free spot 1 m or more from the chest (walls / ceiling / floor too close) - the game camera stays");
                ChestDecorUI.Toast("No room for the camera around this chest.");
                _engaged = false;
                return false;
            }

            _engaged = true;
            // _yaw, _pitch and _zoom were written by FindFreeSpot, so this logs the spot actually
            // taken.
            ModLog.Verbose($"FreeCamera: took over (yaw {_yaw:0}, pitch {_pitch:0}, {_zoom:0.0} m from the chest)");
            return true;
        }

        // Holds the given reading when it is free. Otherwise, at each zoom from the given one back
        // towards 1 m, the pitch is raised step by step up to its limit.
        private static bool FindFreeSpot(Spot spot, float yaw, float pitch, float zoom, out Vector3 pos)
        {
            // Zoom outer, pitch inner: every pitch at a distance is tried before coming closer.
            // Yaw is never changed.
            for (float z = zoom; z >= CameraOrbit.MinDistance - 0.001f; z -= SearchZoomStep)
            {
                for (float q = pitch; q <= CameraOrbit.MaxPitch + 0.001f; q += SearchPitchStep)
                {
                    // The tolerance on the loop can let q pass MaxPitch slightly; it is pinned
                    // back to the limit.
                    float p = Mathf.Min(q, CameraOrbit.MaxPitch);
                    if (spot.TryPlace(yaw, p, z, out pos, out _))
                    {
                        if (!Mathf.Approximately(p, pitch) || !Mathf.Approximately(z, zoom))
                        {
                            ModLog.Verbose($"FreeCamera: moved to a free spot (pitch {p:0}, {z:0.0} m)");
                        }

                        // The stored reading is written only on success; on failure it keeps its
                        // old values.
                        _yaw = yaw;
                        _pitch = p;
                        _zoom = z;
                        return true;
                    }
                }
            }

            pos = Vector3.zero;
            return false;
        }

        // ---------- the question of whether a position works ----------

        private static int Mask()
        {
            if (_blockMask == 0)
            {
                // Terrain, building pieces and other solid colliders. The chest and the player are
                // excluded by hierarchy in Spot.Counts, not by layer.
                _blockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            }

            return _blockMask;
        }

        private static string Describe(Collider c)
        {
            Piece piece = c.GetComponentInParent<Piece>();
            // Building pieces are named by their Piece; anything else by its root object.
            string name = piece != null ? piece.name : c.transform.root.name;
            return $"'{name.Replace("(Clone)", "")}' (layer {LayerMask.LayerToName(c.gameObject.layer)})";
        }

        /// <summary>
        /// What the movement keys ask for this frame, in orbit terms: x turns, y tilts, z zooms.
        /// </summary>
        private static Vector3 ReadKeys()
        {
            Vector3 keys = Vector3.zero;
            if (Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow))
            {
                keys.y += 1f;
            }

            if (Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow))
            {
                keys.y -= 1f;
            }

            if (Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow))
            {
                keys.x += 1f;
            }

            if (Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow))
            {
                keys.x -= 1f;
            }

            if (Input.GetKey(KeyCode.E))
            {
                keys.z += 1f;
            }

            if (Input.GetKey(KeyCode.Q))
            {
                keys.z -= 1f;
            }

            return keys;
        }

        private readonly struct Spot
        {
            public readonly Transform Root;
            public readonly Bounds Box;
            public readonly Transform Player;
            public readonly Vector3 Centre;

            public Spot(Transform root, Bounds box, Transform player)
            {
                Root = root;
                Box = box;
                Player = player;
                Centre = root.TransformPoint(box.center);
            }

            public bool TryPlace(float yaw, float pitch, float zoom, out Vector3 pos, out string why)
            {
                // The world direction is taken into the chest's local space, where Box lives, so a
                // rotated or scaled chest still gets the right reach.
                Vector3 dir = Root.InverseTransformDirection(CameraOrbit.Offset(yaw, pitch)).normalized;
                // zoom is the wanted gap between the mount point and the box, not the distance
                // from its centre.
                pos = Root.TransformPoint(Box.center + dir * CameraOrbit.ReachFor(Box, dir, zoom));

                // The camera must stay at least Clearance above the ground height at its spot.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out float ground) &&
                    pos.y < ground + CameraOrbit.Clearance)
                {
                    why = $"the terrain ({pos.y - ground:0.00} m above it)";
                    return false;
                }

                // Rays are cast both ways since a ray starting inside a collider misses that
                // collider's faces; the first non-null reason wins.
                why = Blocker(Centre, pos) ?? Blocker(pos, Centre) ?? Crowded(pos);
                return why == null;
            }

            private string Blocker(Vector3 from, Vector3 to)
            {
                Vector3 delta = to - from;
                float length = delta.magnitude;
                // Camera and centre in the same place leave no direction to cast along.
                if (length < 0.0001f)
                {
                    return null;
                }

                // Reaching Clearance further than the zoom asks for keeps the near clip plane off
                // whatever is hit; the chest's own children and the player are not blockers.
                int hits = Physics.RaycastNonAlloc(from, delta / length, Hits, length + CameraOrbit.Clearance,
                    Mask(), QueryTriggerInteraction.Ignore);
                for (int i = 0; i < hits; i++)
                {
                    // Non-alloc results are not sorted by distance, so all hits are checked; more
                    // than 16 are dropped.
                    if (Counts(Hits[i].collider))
                    {
                        return $"{Describe(Hits[i].collider)} between the camera and the chest";
                    }
                }

                return null;
            }

            private string Crowded(Vector3 pos)
            {
                int count = Physics.OverlapSphereNonAlloc(pos, CameraOrbit.Clearance, Overlaps, Mask(),
                    QueryTriggerInteraction.Ignore);
                for (int i = 0; i < count; i++)
                {
                    if (Counts(Overlaps[i]))
                    {
                        return $"{Describe(Overlaps[i])} closer than {CameraOrbit.Clearance * 100:0} cm to the camera";
                    }
                }

                return null;
            }

            private bool Counts(Collider c)
            {
                // A null slot counts as no blocker.
                return c != null && !c.transform.IsChildOf(Root) && !c.transform.IsChildOf(Player);
            }
        }
    }
}
