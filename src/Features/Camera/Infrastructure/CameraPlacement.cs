/*
 * Decides where the orbit camera goes for a requested yaw, pitch and zoom, falling back step by
 * step when the world blocks the way. Place tries the whole move first. PlacePart then tries only
 * the zoom change or only the turn. Stay then keeps the current view, searches for a nearby free
 * spot, or disengages the camera. Every accepted result is written back to FreeCamera's ViewYaw,
 * ViewPitch and ViewZoom, which the next call compares against, and StoppedBy holds the last
 * blocking reason so each change of state is logged once.
 */
using ChestDecor.Core;
using KydlCore.Common;
using UnityEngine;

namespace ChestDecor.Features.Camera.Infrastructure
{
    internal static class CameraPlacement
    {
        internal static Vector3? Place(float yaw, float pitch, float zoom, float max)
        {
            bool free = FreeCamera.Current.TryPlace(yaw, pitch, zoom, out Vector3 pos, out string why);
            if (free)
            {
                // Moved must be checked before Accept overwrites the stored view. Only an actual
                // change clears the stopped reason, so standing still after a block does not log
                // "moving freely".
                if (Moved(yaw, pitch, zoom))
                {
                    Free();
                }

                Accept(yaw, pitch, zoom);
            }

            // Returns null only when Stay gives up, and Stay has then also disengaged the camera.
            Vector3? r = free ? pos : (PlacePart(yaw, pitch, zoom, why) ?? Stay(max, why));
            if (RuleLog.IsOn())
            {
                string shown = r.HasValue ? r.Value.ToString() : "null";
                ModLog.Every("CameraPlacement.Place", RuleLog.StatusSeconds, string.Format("CameraPlacement.Place: returns {0} (whole move free {1}, why: {2})", shown, free, why));
            }

            return r;
        }

        private static Vector3? PlacePart(float yaw, float pitch, float zoom, string why)
        {
            bool turned = !Mathf.Approximately(yaw, FreeCamera.ViewYaw) || !Mathf.Approximately(pitch, FreeCamera.ViewPitch);
            Vector3? r = null;

            // The zoom is tried first with the old angles, then the turn with the old zoom.
            // Scrolling in while turning into a wall keeps the zoom change and drops the turn.
            // When the zoom is unchanged, the first branch is skipped.
            if (!Mathf.Approximately(zoom, FreeCamera.ViewZoom)
                && FreeCamera.Current.TryPlace(FreeCamera.ViewYaw, FreeCamera.ViewPitch, zoom, out Vector3 whole, out string _))
            {
                Stopped(why);
                Accept(FreeCamera.ViewYaw, FreeCamera.ViewPitch, zoom);
                r = whole;
            }
            else if (turned && FreeCamera.Current.TryPlace(yaw, pitch, FreeCamera.ViewZoom, out Vector3 turn, out string _))
            {
                Stopped(why);
                Accept(yaw, pitch, FreeCamera.ViewZoom);
                r = turn;
            }

            if (RuleLog.IsOn())
            {
                string shown = r.HasValue ? r.Value.ToString() : "null";
                ModLog.Every("CameraPlacement.PlacePart", RuleLog.StatusSeconds, string.Format("CameraPlacement.PlacePart: returns {0} (turned {1})", shown, turned));
            }

            return r;
        }

        private static Vector3? Stay(float max, string why)
        {
            // The current zoom is clamped again against max, so a smaller limit pulls the camera
            // in even when nothing moved.
            float zoom = CameraOrbit.ClampDistance(FreeCamera.ViewZoom, max);
            Vector3? r;
            if (FreeCamera.Current.TryPlace(FreeCamera.ViewYaw, FreeCamera.ViewPitch, zoom, out Vector3 pos, out string reason))
            {
                Stopped(why);
                FreeCamera.ViewZoom = zoom;
                r = pos;
            }
            else if (FindFreeSpot(FreeCamera.Current, FreeCamera.ViewYaw, FreeCamera.ViewPitch, zoom, out Vector3 spot))
            {
                r = spot;
            }
            else
            {
                ModLog.Info("FreeCamera: no free spot around the chest any more (" + reason + "), back to the game camera");
                // Clearing IsEngaged and returning null hands control back to the game camera.
                FreeCamera.IsEngaged = false;
                r = null;
            }

            if (RuleLog.IsOn())
            {
                string shown = r.HasValue ? r.Value.ToString() : "null";
                ModLog.Every("CameraPlacement.Stay", RuleLog.StatusSeconds, string.Format("CameraPlacement.Stay: returns {0} (zoom {1:0.0})", shown, zoom));
            }

            return r;
        }

        private static bool Moved(float yaw, float pitch, float zoom)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("CameraPlacement.Moved", RuleLog.StatusSeconds, string.Format("CameraPlacement.Moved(yaw={0}, pitch={1}, zoom={2})", yaw, pitch, zoom));
            }

            bool r = !Mathf.Approximately(yaw, FreeCamera.ViewYaw) || !Mathf.Approximately(pitch, FreeCamera.ViewPitch) || !Mathf.Approximately(zoom, FreeCamera.ViewZoom);
            if (RuleLog.IsOn())
            {
                ModLog.Every("CameraPlacement.Moved:207", RuleLog.StatusSeconds, string.Format("CameraPlacement.Moved: returns {0}", r));
            }

            return r;
        }

        private static void Accept(float yaw, float pitch, float zoom)
        {
            // Logs only when the zoom crosses a half-metre step. Doubled and floored, 2.4 and 2.6
            // give 4 and 5, so moving between them logs, while going from 2.1 to 2.4 stays silent.
            // This check must run before the stored zoom is replaced.
            if (!Mathf.Approximately(Mathf.Floor(zoom * FreeCamera.ZoomLogSteps), Mathf.Floor(FreeCamera.ViewZoom * FreeCamera.ZoomLogSteps)))
            {
                ModLog.Verbose("FreeCamera: zoom " + zoom.ToString("0.0") + " m from the chest");
            }

            FreeCamera.ViewYaw = yaw;
            FreeCamera.ViewPitch = pitch;
            FreeCamera.ViewZoom = zoom;
        }

        private static void Free()
        {
            // Only the change from stopped to free is logged.
            if (FreeCamera.StoppedBy == null)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("CameraPlacement.Free:219", RuleLog.StatusSeconds, "CameraPlacement.Free: returns - when StoppedBy == null: StoppedBy=" + FreeCamera.StoppedBy);
                }

                return;
            }

            FreeCamera.StoppedBy = null;
            ModLog.Verbose("FreeCamera: moving freely again (engaged=" + FreeCamera.IsEngaged + ")");
        }

        private static void Stopped(string why)
        {
            // A reason equal to the last one is not logged again, so a camera held against one
            // wall logs once.
            if (why == FreeCamera.StoppedBy)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("CameraPlacement.Stopped:227", RuleLog.StatusSeconds, "CameraPlacement.Stopped: returns - inputs (why=" + why + ")");
                }

                return;
            }

            FreeCamera.StoppedBy = why;
            ModLog.Verbose("FreeCamera: stopped - " + why);
        }

        /// <summary>Searches from the given zoom inward, and at each distance from the given pitch upward,
        /// for a spot the camera may take; the first one found becomes the view.</summary>
        internal static bool FindFreeSpot(CameraSpot spot, float yaw, float pitch, float zoom, out Vector3 pos)
        {
            // Walks inward by 0.5 m down to MinDistance and, at each distance, upward by 5 degrees
            // up to MaxPitch, taking the first spot TryPlace accepts. Pitch 70 tries 70, 75, 80
            // and 85 before stepping in. From zoom 10 and pitch -60 the worst case is 19 distances
            // times 30 pitches, 570 placements, each with raycasts. A zoom below about 1 m tries
            // nothing and returns false.
            for (float dist = zoom; dist >= CameraOrbit.MinDistance - FreeCamera.Tolerance; dist -= FreeCamera.SearchZoomStep)
            {
                for (float tilt = pitch; tilt <= CameraOrbit.MaxPitch + FreeCamera.Tolerance; tilt += FreeCamera.SearchPitchStep)
                {
                    float p = Mathf.Min(tilt, CameraOrbit.MaxPitch);
                    if (spot.TryPlace(yaw, p, dist, out pos, out string _))
                    {
                        if (!Mathf.Approximately(p, pitch) || !Mathf.Approximately(dist, zoom))
                        {
                            ModLog.Verbose("FreeCamera: moved to a free spot (pitch " + p.ToString("0") + ", " + dist.ToString("0.0") + " m)");
                        }

                        // Yaw is kept as given; the pitch and distance that were found replace the
                        // stored view.
                        FreeCamera.ViewYaw = yaw;
                        FreeCamera.ViewPitch = p;
                        FreeCamera.ViewZoom = dist;
                        if (RuleLog.IsOn())
                        {
                            ModLog.Every("CameraPlacement.FindFreeSpot:265", RuleLog.StatusSeconds, string.Format("CameraPlacement.FindFreeSpot: returns true - inputs (spot={0}, ", spot) + string.Format("yaw={0}, ", yaw) + string.Format("pitch={0}, zoom={1})", pitch, zoom));
                        }

                        return true;
                    }
                }
            }

            pos = Vector3.zero;
            if (RuleLog.IsOn())
            {
                ModLog.Every("CameraPlacement.FindFreeSpot:268", RuleLog.StatusSeconds, string.Format("CameraPlacement.FindFreeSpot: returns false - inputs (spot={0}, yaw={1}, ", spot, yaw) + string.Format("pitch={0}, zoom={1})", pitch, zoom));
            }

            return false;
        }
    }
}
