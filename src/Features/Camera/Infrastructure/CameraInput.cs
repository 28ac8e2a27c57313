/*
 * Turns the keyboard into a per-frame input record for the orbit camera. ReadKeys builds one
 * vector with an axis for each pair of opposing keys. Any tells whether the record holds any look,
 * key or scroll input worth acting on.
 */
using ChestDecor.Core;
using KydlCore.Common;
using UnityEngine;

namespace ChestDecor.Features.Camera.Infrastructure
{
    /// <summary>One frame of input for the orbit camera. Reading the Input class lives in one place so the
    /// camera only ever sees plain values.</summary>
    internal sealed class CameraInput
    {
        internal const float Tolerance = 0.001f;

        internal bool Fast;
        internal Vector3 Keys;   // right / up / out, each -1..1
        internal Vector2 Look;
        internal bool Reset;
        internal float Scroll;

        internal bool Any
        {
            // Scroll counts only beyond Tolerance, so tiny wheel noise is ignored, while any
            // non-zero look or key value counts.
            get { return Look.sqrMagnitude > 0f || Keys.sqrMagnitude > 0f || Mathf.Abs(Scroll) > Tolerance; }
        }

        internal static Vector3 ReadKeys()
        {
            Vector3 r = new Vector3(
                Axis(KeyCode.D, KeyCode.RightArrow, KeyCode.A, KeyCode.LeftArrow),
                Axis(KeyCode.W, KeyCode.UpArrow, KeyCode.S, KeyCode.DownArrow),
                Axis(KeyCode.E, KeyCode.None, KeyCode.Q, KeyCode.None));
            if (RuleLog.IsOn())
            {
                ModLog.Every("CameraInput.ReadKeys:359", RuleLog.StatusSeconds, string.Format("CameraInput.ReadKeys: returns {0}", r));
            }

            return r;
        }

        private static float Axis(KeyCode plus, KeyCode plusAlt, KeyCode minus, KeyCode minusAlt)
        {
            float p = (Input.GetKey(plus) || Input.GetKey(plusAlt)) ? 1f : 0f;
            float m = (Input.GetKey(minus) || Input.GetKey(minusAlt)) ? 1f : 0f;
            // Opposing keys cancel: holding D and A together gives 1 - 1 = 0, and D alone gives 1.
            float axis = p - m;
            if (RuleLog.IsOn())
            {
                ModLog.Every("CameraInput.Axis", RuleLog.StatusSeconds, string.Format("CameraInput.Axis: returns {0} ({1} / {2})", axis, plus, minus));
            }

            return axis;
        }
    }
}
