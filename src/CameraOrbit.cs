using UnityEngine;

namespace ChestDecor
{
    /// <summary>
    /// The geometry behind the free camera, kept free of Unity scene state.
    /// Work is in degrees at the edges and radians inside; Up is +Y, yaw 0 looks along -Z.
    /// </summary>
    internal static class CameraOrbit
    {
        /// <summary>
        /// The floor for every zoom, also used as the floor of the max passed to ClampDistance, so
        /// a max under 1 still yields exactly 1.
        /// </summary>
        public const float MinDistance = 1.0f;

        // The band pitch is allowed to sit in.
        public const float MinPitch = -60f;
        public const float MaxPitch = 85f;

        // The camera has to end up this much further from every collider than its zoom asks for, so
        // the near clip plane cannot dig into a wall the collision test did not quite reach.
        public const float Clearance = 0.3f;

        /// <summary>
        /// Unit vector from the centre towards the camera. Example: yaw 0, pitch 0 gives (0, 0,
        /// -1); yaw 90 gives (-1, 0, 0); pitch 90 gives (0, 1, 0).
        /// </summary>
        public static Vector3 Offset(float yaw, float pitch)
        {
            float yawRad = yaw * Mathf.Deg2Rad;
            float pitchRad = pitch * Mathf.Deg2Rad;
            float cosPitch = Mathf.Cos(pitchRad);
            return new Vector3(-Mathf.Sin(yawRad) * cosPitch, Mathf.Sin(pitchRad), -Mathf.Cos(yawRad) * cosPitch);
        }

        public static float YawOf(Vector3 offset)
        {
            // Inverse of Offset for yaw: both components are negated to match its signs, so
            // YawOf(Offset(y, p)) returns y for y in -180..180 while cos(pitch) is positive.
            return Mathf.Atan2(-offset.x, -offset.z) * Mathf.Rad2Deg;
        }

        // The pitch of an offset, clamped into the band.
        public static float PitchOf(Vector3 offset)
        {
            float length = offset.magnitude;
            // A zero offset has no direction; pitch 0 is returned instead of dividing by zero.
            if (length < 0.00001f)
            {
                return 0f;
            }

            // The ratio is clamped because rounding can push it just past 1, where Asin returns
            // NaN.
            return ClampPitch(Mathf.Asin(Mathf.Clamp(offset.y / length, -1f, 1f)) * Mathf.Rad2Deg);
        }

        public static float ClampPitch(float pitch)
        {
            return Mathf.Clamp(pitch, MinPitch, MaxPitch);
        }

        public static float ClampDistance(float distance, float max)
        {
            // Example: distance 12 with max 8 gives 8; distance 0.2 gives 1.
            return Mathf.Clamp(distance, MinDistance, Mathf.Max(MinDistance, max));
        }

        /// <summary>
        /// Distance from p to the nearest point of the box, 0 when p is inside. Example: box from 0
        /// to 1 on every axis and p (2, 0.5, 3) gives sqrt(1 + 0 + 4) = 2.24.
        /// </summary>
        public static float BoxDistance(Bounds box, Vector3 p)
        {
            float sq = 0f;
            for (int a = 0; a < 3; a++)
            {
                float comp = Mathf.Max(Mathf.Max(box.min[a] - p[a], 0f), p[a] - box.max[a]);
                sq += comp * comp;
            }

            return Mathf.Sqrt(sq);
        }

        // How far along dir the camera has to be for its mount point to sit gap metres off the box.
        // Bisected on BoxDistance rather than solved in closed form.
        public static float ReachFor(Bounds box, Vector3 dir, float gap)
        {
            float lo = 0f;
            // From the centre, half the diagonal reaches every corner, so this upper bound already
            // lies at least gap off the box.
            float hi = box.extents.magnitude + gap + 0.01f;
            // Each step halves the interval; 32 steps shrink it far below float precision.
            for (int i = 0; i < 32; i++)
            {
                float mid = (lo + hi) * 0.5f;
                if (BoxDistance(box, box.center + dir * mid) < gap)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid;
                }
            }

            // hi is always a point found at least gap off the box, so the camera never lands short
            // of it.
            return hi;
        }
    }
}
