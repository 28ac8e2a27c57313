// Stand-in for the Unity engine's physics queries and input. Raycasts and overlaps test the
// bounds of the colliders in the scene; input is what the host presses, holds or moves.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>The collider's box in local space of its transform.</summary>
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public Bounds bounds
        {
            get
            {
                var b = new Bounds(transform.TransformPoint(center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    var c = center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    b.Encapsulate(transform.TransformPoint(c));
                }
                return b;
            }
        }
    }
    public sealed class BoxCollider : Collider { }
    public sealed class MeshCollider : Collider { }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
        public Vector3 GetPoint(float d) => origin + direction * d;
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
        public Transform transform => collider?.transform;
    }

    public struct LayerMask
    {
        private static readonly List<string> Names = new List<string> { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        /// <summary>The layer's number; a name not seen before gets the next free one.</summary>
        public static int NameToLayer(string name)
        {
            int i = Names.IndexOf(name);
            // A name Unity does not know gives -1 there. This stub instead adds the name as a new
            // layer while there are fewer than 32 layers, so it returns -1 only once the list is
            // full.
            if (i < 0 && Names.Count < 32) { Names.Add(name); i = Names.Count - 1; }
            return i;
        }
        public static string LayerToName(int layer) => layer >= 0 && layer < Names.Count ? Names[layer] : "";
        public static int GetMask(params string[] names) => names.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | (1 << l));
    }

    public static class Physics
    {
        private static IEnumerable<Collider> Live(int mask, QueryTriggerInteraction q) =>
            Object.FindObjectsByType<Collider>(FindObjectsSortMode.None)
                .Where(c => c.enabled && (mask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        /// <summary>Slab test of the ray against a box; the entry distance, or null.</summary>
        internal static float? Hit(Bounds b, Vector3 origin, Vector3 dir, float max)
        {
            float tmin = 0, tmax = max;
            for (int a = 0; a < 3; a++)
            {
                if (Math.Abs(dir[a]) < 1e-8f) { if (origin[a] < b.min[a] || origin[a] > b.max[a]) return null; continue; }
                float t1 = (b.min[a] - origin[a]) / dir[a], t2 = (b.max[a] - origin[a]) / dir[a];
                tmin = Math.Max(tmin, Math.Min(t1, t2)); tmax = Math.Min(tmax, Math.Max(t1, t2));
                if (tmin > tmax) return null;
            }
            // When the origin is inside the box, this returns distance 0, so the ray hits that
            // collider. Unity raycasts do not detect a collider whose inside holds the ray's
            // origin.
            return tmin;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            // Only the first 64 colliders the ray meets, in scene order, are collected. A nearer
            // collider past that count is missed, while Unity finds the nearest hit among all
            // colliders.
            var hits = new RaycastHit[64];
            int n = RaycastNonAlloc(origin, direction, hits, maxDistance, layerMask, q);
            hit = hits.Take(n).OrderBy(h => h.distance).FirstOrDefault();
            return n > 0;
        }
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = -1) => Raycast(ray.origin, ray.direction, out hit, maxDistance, layerMask);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var dir = direction.normalized; int n = 0;
            foreach (var c in Live(layerMask, q))
            {
                if (n >= results.Length) break;
                var t = Hit(c.bounds, origin, dir, maxDistance);
                if (t.HasValue) results[n++] = new RaycastHit { collider = c, distance = t.Value, point = origin + dir * t.Value };
            }
            return n;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            foreach (var c in Live(layerMask, q))
            {
                if (n >= results.Length) break;
                var b = c.bounds;
                // The sphere is tested against each collider's world-aligned bounds, not its
                // shape, just as the raycast above is. Unity tests the actual collider shape.
                var closest = Vector3.Min(Vector3.Max(position, b.min), b.max);
                if ((closest - position).sqrMagnitude <= radius * radius) results[n++] = c;
            }
            return n;
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5, JoystickButton6, JoystickButton7
    }

    /// <summary>Input as the host gives it: keys and mouse buttons pressed for one frame or held, the mouse position and scroll.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>(), Down = new HashSet<KeyCode>(), Tapped = new HashSet<KeyCode>();
        private static readonly Dictionary<string, float> Axes = new Dictionary<string, float>();
        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }
        public static bool GetKey(KeyCode k) => Held.Contains(k);
        public static bool GetKeyDown(KeyCode k) => Down.Contains(k);
        /// <summary>
        /// This always returns false in this stub. Unity returns true in the frame a key is
        /// released.
        /// </summary>
        public static bool GetKeyUp(KeyCode k) => false;
        public static bool GetMouseButton(int b) => Held.Contains(KeyCode.Mouse0 + b);
        public static bool GetMouseButtonDown(int b) => Down.Contains(KeyCode.Mouse0 + b);
        /// <summary>
        /// An axis that was never set gives 0 here. Unity throws an ArgumentException for an axis
        /// not set up in its input settings.
        /// </summary>
        public static float GetAxis(string name) => Axes.TryGetValue(name, out var v) ? v : 0f;
        public static bool anyKeyDown => Down.Count > 0;

        /// <summary>Presses <paramref name="k"/> for the next frame only.</summary>
        public static void Tap(KeyCode k) { if (Held.Add(k)) Tapped.Add(k); Down.Add(k); }
        /// <summary>Holds or releases <paramref name="k"/> until changed again.</summary>
        public static void Hold(KeyCode k, bool held) { if (held) { if (Held.Add(k)) Down.Add(k); } else Held.Remove(k); Tapped.Remove(k); }
        public static void SetAxis(string name, float v) => Axes[name] = v;
        internal static void EndFrame() { Down.Clear(); Held.ExceptWith(Tapped); Tapped.Clear(); mouseScrollDelta = Vector2.zero; }
        internal static void Clear() { Held.Clear(); Down.Clear(); Tapped.Clear(); Axes.Clear(); mousePosition = Vector3.zero; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }
    public enum CursorLockMode { None, Locked, Confined }
}
