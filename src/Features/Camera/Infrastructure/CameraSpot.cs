/*
 * Tests a candidate camera position around the chest against the world. Set records the chest's
 * transform, its bounding box in the chest's local space and the player, and must come before
 * TryPlace. TryPlace turns yaw and pitch into a point a zoom-sized gap outside the box. It rejects
 * the point if it lies too close to the terrain, if a solid collider is on the line to the chest
 * centre in either direction, or if a collider lies within the clearance radius, and it returns a
 * readable reason. Colliders of the chest and the player never block.
 */
using ChestDecor.Core;
using KydlCore.Common;
using UnityEngine;

namespace ChestDecor.Features.Camera.Infrastructure
{
    /// <summary>Places the orbit camera around the chest and decides, for a placement, whether the camera
    /// has to stop because of the world.</summary>
    internal sealed class CameraSpot
    {
        /// <summary>
        /// These are shared fixed buffers for the non-allocating physics queries. Each query
        /// overwrites them, and only the first 16 results are seen.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[16];
        private static readonly Collider[] Overlaps = new Collider[16];

        private const float MinRayLength = 0.0001f;
        private static int _blockMask;

        internal Bounds Box { get; private set; }

        internal Vector3 Centre { get; private set; }

        internal Transform Player { get; private set; }

        internal Transform Root { get; private set; }

        internal void Set(Transform root, Bounds box, Transform player)
        {
            Root = root;
            Box = box;
            Player = player;
            // Box is in the root's local space, and Centre is the box centre in world space, used
            // as one end of the line-of-sight rays.
            Centre = root.TransformPoint(box.center);
            if (RuleLog.IsOn())
            {
                ModLog.Every("CameraSpot.Set", RuleLog.StatusSeconds, string.Format("CameraSpot.Set(root={0}, box={1}, player={2})", root, box, player));
            }
        }

        internal bool TryPlace(float yaw, float pitch, float zoom, out Vector3 pos, out string why)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("CameraSpot.TryPlace", RuleLog.StatusSeconds, string.Format("CameraSpot.TryPlace(yaw={0}, pitch={1}, zoom={2})", yaw, pitch, zoom));
            }

            // The world-space orbit direction is turned into the chest's local frame, so the gap
            // is measured against the box's own axes. The point is then carried back into world
            // space.
            Vector3 dir = Root.InverseTransformDirection(CameraOrbit.Offset(yaw, pitch)).normalized;
            pos = Root.TransformPoint(Box.center + dir * CameraOrbit.ReachFor(Box, dir, zoom));

            ZoneSystem zones = ZoneSystem.instance;
            // Checked only when a ZoneSystem exists and reports a ground height. The reason gives
            // the height above ground, which is negative when the point is underground.
            if (zones != null && zones.GetGroundHeight(pos, out float ground) && pos.y < ground + CameraOrbit.Clearance)
            {
                why = "the terrain (" + (pos.y - ground).ToString("0.00") + " m above it)";
                if (RuleLog.IsOn())
                {
                    ModLog.Every("CameraSpot.TryPlace:300", RuleLog.StatusSeconds, string.Format("CameraSpot.TryPlace: returns false - inputs (yaw={0}, pitch={1}, ", yaw, pitch) + string.Format("zoom={0})", zoom));
                }

                return false;
            }

            // Rays run in both directions because a raycast does not hit a collider it starts
            // inside. The first non-null reason wins, and null means the spot is free.
            why = Blocker(Centre, pos) ?? Blocker(pos, Centre) ?? Crowded(pos);
            bool r = why == null;
            if (RuleLog.IsOn())
            {
                ModLog.Every("CameraSpot.TryPlace:303", RuleLog.StatusSeconds, string.Format("CameraSpot.TryPlace: returns {0}", r));
            }

            return r;
        }

        private string Blocker(Vector3 from, Vector3 to)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("CameraSpot.Blocker", RuleLog.StatusSeconds, string.Format("CameraSpot.Blocker(from={0}, to={1})", from, to));
            }

            Vector3 ray = to - from;
            float length = ray.magnitude;
            // A ray of near-zero length has no direction to normalise, so it counts as unblocked.
            if (length < MinRayLength)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("CameraSpot.Blocker:312", RuleLog.StatusSeconds, string.Format("CameraSpot.Blocker: returns null - inputs (from={0}, to={1})", from, to));
                }

                return null;
            }

            // The ray reaches Clearance past its end point, so a wall just behind the camera or
            // just beyond the chest centre also blocks. Hit order is not defined, so the collider
            // named is any collider that counts, not necessarily the nearest.
            int count = Physics.RaycastNonAlloc(from, ray / length, Hits, length + CameraOrbit.Clearance, Mask(), QueryTriggerInteraction.Ignore);
            for (int a = 0; a < count; ++a)
            {
                if (Counts(Hits[a].collider))
                {
                    string s = Describe(Hits[a].collider) + " between the camera and the chest";
                    if (RuleLog.IsOn())
                    {
                        ModLog.Every("CameraSpot.Blocker:315", RuleLog.StatusSeconds, "CameraSpot.Blocker: returns " + s);
                    }

                    return s;
                }
            }

            if (RuleLog.IsOn())
            {
                ModLog.Every("CameraSpot.Blocker:316", RuleLog.StatusSeconds, string.Format("CameraSpot.Blocker: returns null - inputs (from={0}, to={1})", from, to));
            }

            return null;
        }

        private string Crowded(Vector3 pos)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("CameraSpot.Crowded", RuleLog.StatusSeconds, string.Format("CameraSpot.Crowded(pos={0})", pos));
            }

            int found = Physics.OverlapSphereNonAlloc(pos, CameraOrbit.Clearance, Overlaps, Mask(), QueryTriggerInteraction.Ignore);
            for (int a = 0; a < found; ++a)
            {
                if (Counts(Overlaps[a]))
                {
                    string s = Describe(Overlaps[a]) + " closer than " + (CameraOrbit.Clearance * 100f).ToString("0") + " cm to the camera";
                    if (RuleLog.IsOn())
                    {
                        ModLog.Every("CameraSpot.Crowded:325", RuleLog.StatusSeconds, "CameraSpot.Crowded: returns " + s);
                    }

                    return s;
                }
            }

            if (RuleLog.IsOn())
            {
                ModLog.Every("CameraSpot.Crowded:326", RuleLog.StatusSeconds, string.Format("CameraSpot.Crowded: returns null - inputs (pos={0})", pos));
            }

            return null;
        }

        private bool Counts(Collider c)
        {
            // Null colliders and anything under the chest's or the player's hierarchy are ignored,
            // so the chest cannot block its own view.
            bool r = c != null && !c.transform.IsChildOf(Root) && !c.transform.IsChildOf(Player);
            if (RuleLog.IsOn())
            {
                ModLog.Every("CameraSpot.Counts:710", RuleLog.StatusSeconds, string.Format("CameraSpot.Counts: returns {0}", r));
            }

            return r;
        }

        private static int Mask()
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("CameraSpot.Mask", RuleLog.StatusSeconds, string.Format("CameraSpot.Mask: cached mask={0}", _blockMask));
            }

            // Zero marks the mask as not yet built; it is computed from the named layers and then
            // reused.
            if (_blockMask == 0)
            {
                _blockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            }

            if (RuleLog.IsOn())
            {
                ModLog.Every("CameraSpot.Mask:336", RuleLog.StatusSeconds, string.Format("CameraSpot.Mask: returns {0}", _blockMask));
            }

            return _blockMask;
        }

        private static string Describe(Collider c)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("CameraSpot.Describe", RuleLog.StatusSeconds, string.Format("CameraSpot.Describe(c={0})", c));
            }

            Piece piece = c.GetComponentInParent<Piece>();
            // Uses the name of a Piece found on the collider or a parent, and otherwise the name
            // of the top-level object. The "(Clone)" suffix that Unity adds to spawned objects is
            // removed, so "Wall(Clone)" reads as 'Wall' (layer piece).
            string name = piece != null ? piece.name : c.transform.root.name;
            string s = "'" + name.Replace("(Clone)", "") + "' (layer " + LayerMask.LayerToName(c.gameObject.layer) + ")";
            if (RuleLog.IsOn())
            {
                ModLog.Every("CameraSpot.Describe:345", RuleLog.StatusSeconds, "CameraSpot.Describe: returns " + s);
            }

            return s;
        }
    }
}
