/*
 * Holds the geometry of the orbit and keeps no state, so every method depends only on its
 * arguments. Offset turns yaw and pitch into a unit direction, and YawOf and PitchOf read the
 * angles back. The clamps hold pitch and distance within their limits. ReachFor uses BoxDistance
 * in a bisection along a direction to find the point that sits a given gap outside the chest's
 * bounding box.
 */
using ChestDecor.Core;
using KydlCore.Common;
using UnityEngine;

namespace ChestDecor.Features.Camera.Infrastructure
{
    /// <summary>The orbit camera's own maths, with the limits an orbiting camera needs: it must stop
    /// underground, must not rise over the chest, and must not zoom onto the chest.</summary>
    internal static class CameraOrbit
    {
        internal const float MinDistance = 1f;

        private const int Axes = 3;
        private const int BisectionSteps = 32;

        internal const float MinPitch = -60f;
        internal const float MaxPitch = 85f;

        /// <summary>How high above the terrain the camera must stay.</summary>
        internal const float Clearance = 0.3f;

        /// <summary>The offset from the orbit centre, on a ball around the centre: yaw turns it, pitch
        /// lifts it. Independent of the distance.</summary>
        internal static Vector3 Offset(float yaw, float pitch)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("CameraOrbit.Offset", RuleLog.StatusSeconds, string.Format("CameraOrbit.Offset(yaw={0}, pitch={1})", yaw, pitch));
            }

            float y = yaw * Mathf.Deg2Rad;
            float p = pitch * Mathf.Deg2Rad;
            float cos = Mathf.Cos(p);
            // Yaw 0 and pitch 0 give (0, 0, -1), behind the centre along -z; yaw 90 gives (-1, 0,
            // 0), and pitch 90 points straight up. The length is always 1, since
            // cos²·(sin²+cos²)+sin² = 1.
            Vector3 o = new Vector3(-Mathf.Sin(y) * cos, Mathf.Sin(p), -Mathf.Cos(y) * cos);
            if (RuleLog.IsOn())
            {
                ModLog.Every("CameraOrbit.Offset:29", RuleLog.StatusSeconds, string.Format("CameraOrbit.Offset: returns {0}", o));
            }

            return o;
        }

        /// <summary>The yaw read off an offset.</summary>
        internal static float YawOf(Vector3 offset)
        {
            // Inverts the horizontal part of Offset: (-1, 0, 0) gives atan2(1, 0) = 90 degrees.
            float yaw = Mathf.Atan2(-offset.x, -offset.z) * Mathf.Rad2Deg;
            if (RuleLog.IsOn())
            {
                ModLog.Every("CameraOrbit.YawOf:62", RuleLog.StatusSeconds, string.Format("CameraOrbit.YawOf: returns {0}", yaw));
            }

            return yaw;
        }

        /// <summary>The pitch read off an offset, held within the pitch limits.</summary>
        internal static float PitchOf(Vector3 offset)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("CameraOrbit.PitchOf", RuleLog.StatusSeconds, string.Format("CameraOrbit.PitchOf(offset={0})", offset));
            }

            float length = offset.magnitude;
            // Dividing by the length lets an offset of any length work. An offset shorter than
            // 0.00001 has no direction and gets pitch 0. The ratio is clamped so that rounding
            // just past ±1 cannot make Asin return NaN.
            float r = length < 0.00001f ? 0f : ClampPitch(Mathf.Asin(Mathf.Clamp(offset.y / length, -1f, 1f)) * Mathf.Rad2Deg);
            if (RuleLog.IsOn())
            {
                ModLog.Every("CameraOrbit.PitchOf:41", RuleLog.StatusSeconds, string.Format("CameraOrbit.PitchOf: returns {0}", r));
            }

            return r;
        }

        internal static float ClampPitch(float pitch)
        {
            float c = Mathf.Clamp(pitch, MinPitch, MaxPitch);
            if (RuleLog.IsOn())
            {
                ModLog.Every("CameraOrbit.ClampPitch:92", RuleLog.StatusSeconds, string.Format("CameraOrbit.ClampPitch: returns {0}", c));
            }

            return c;
        }

        internal static float ClampDistance(float distance, float max)
        {
            // A max below MinDistance is raised to it, so the result is never below 1. Distance 7
            // with max 5 gives 5; distance 0.2 with max 0.5 gives 1.
            float c = Mathf.Clamp(distance, MinDistance, Mathf.Max(MinDistance, max));
            if (RuleLog.IsOn())
            {
                ModLog.Every("CameraOrbit.ClampDistance:100", RuleLog.StatusSeconds, string.Format("CameraOrbit.ClampDistance: returns {0}", c));
            }

            return c;
        }

        internal static float BoxDistance(Bounds box, Vector3 p)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("CameraOrbit.BoxDistance", RuleLog.StatusSeconds, string.Format("CameraOrbit.BoxDistance(box={0}, p={1})", box, p));
            }

            float d2 = 0f;
            // On each axis the gap is how far p lies below the box minimum or above its maximum,
            // and 0 when it lies between them. The squared gaps add up to the Euclidean distance,
            // which is 0 inside the box. Box (0,0,0)-(1,1,1) with p = (2, 0.5, 3) gives gaps 1, 0,
            // 2 and a distance of √5 ≈ 2.24.
            for (int a = 0; a < Axes; ++a)
            {
                Vector3 bmin = box.min;
                float lo = Mathf.Max(bmin[a] - p[a], 0f);
                float hi = p[a];
                Vector3 bmax = box.max;
                float e = Mathf.Max(lo, hi - bmax[a]);
                d2 += e * e;
            }

            float r = Mathf.Sqrt(d2);
            if (RuleLog.IsOn())
            {
                ModLog.Every("CameraOrbit.BoxDistance:59", RuleLog.StatusSeconds, string.Format("CameraOrbit.BoxDistance: returns {0}", r));
            }

            return r;
        }

        /// <summary>How far along <paramref name="dir"/> (from the box centre) the camera can be before it
        /// comes within <paramref name="gap"/> of the box.</summary>
        internal static float ReachFor(Bounds box, Vector3 dir, float gap)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("CameraOrbit.ReachFor", RuleLog.StatusSeconds, string.Format("CameraOrbit.ReachFor(box={0}, dir={1}, gap={2})", box, dir, gap));
            }

            float inside = 0f;
            // Any point this far from the centre is at least gap + 0.01 from the box, so the
            // bisection starts with its inner end closer than gap and its outer end not.
            float outside = box.extents.magnitude + gap + 0.01f;
            for (int i = 0; i < BisectionSteps; ++i)
            {
                float mid = 0.5f * (inside + outside);
                if (BoxDistance(box, box.center + dir * mid) < gap)
                {
                    inside = mid;
                }
                else
                {
                    outside = mid;
                }
            }

            // After 32 halvings the bracket is far below a millimetre, and returning the outer end
            // puts the camera at or just beyond the gap. With gap 0 or less, no midpoint is ever
            // closer than gap, so the result shrinks towards 0.
            if (RuleLog.IsOn())
            {
                ModLog.Every("CameraOrbit.ReachFor:78", RuleLog.StatusSeconds, string.Format("CameraOrbit.ReachFor: returns {0}", outside));
            }

            return outside;
        }
    }
}
