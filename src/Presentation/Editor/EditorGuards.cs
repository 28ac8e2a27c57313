/*
 * Holds the checks that keep the open editor window consistent with the chest and the lock.
 * CloseReason runs the close checks in order: window, chest and player present, then distance,
 * then the lock heartbeat. CanWriteToChest gates every write on holding the lock and closes the
 * window when it is lost. CanChangeAttachments adds a comparison against the chest's stored
 * attachments, reloading the window's copies when they changed elsewhere. All of them read and
 * write ChestDecorUI's shared state (Decor, SavedAtt, WorkAtt and the throttle times).
 */
using ChestDecor.Configuration;
using ChestDecor.Core;
using ChestDecor.Features.Attachments.Infrastructure;
using ChestDecor.Features.Camera.Infrastructure;
using ChestDecor.Features.Decoration.Infrastructure;
using KydlCore.Common;
using UnityEngine;

namespace ChestDecor.Presentation.Editor
{
    /// <summary>
    /// Safety checks of the editor window: the reasons it closes, and the check-and-reload that keeps
    /// a chest that changed behind the window from being overwritten.
    /// </summary>
    static class EditorGuards
    {
        /// <summary>Why the editor window has to close now - null while it may stay open.</summary>
        internal static string CloseReason()
        {
            string reason = null;
            // Checked first because WalkedAway and KeepLock dereference the player and the chest
            // without their own null checks.
            if (ChestDecorUI.WindowView == null || ChestDecorUI.Decor == null || Player.m_localPlayer == null)
            {
                reason = "chest or player gone (view=" + (ChestDecorUI.WindowView != null)
                         + ", chest=" + (ChestDecorUI.Decor != null)
                         + ", player=" + (Player.m_localPlayer != null) + ")";
            }
            else
            {
                string distance;
                // The distance check runs before the lock check, so a player who walked away is
                // closed for that reason without a heartbeat being sent.
                if (WalkedAway(out distance)) reason = "player walked away (" + distance + ")";
                else if (!KeepLock())         reason = "editor lock taken over by another player";
            }
            if (RuleLog.IsOn()) ModLog.Every("EditorGuards.CloseReason", RuleLog.StatusSeconds, "EditorGuards.CloseReason: returns " + (reason ?? "null (stays open)"));
            return reason;
        }

        static bool WalkedAway(out string distance)
        {
            var metres = Vector3.Distance(Player.m_localPlayer.transform.position,
                                          ChestDecorUI.Decor.transform.position);
            var limit = ModSettings.MaxWindowDistance.Value;
            // Once every five seconds - the polling beat is far faster and the line would drown the log
            if (Time.unscaledTime >= ChestDecorUI.NextDistanceLogAt)
            {
                // NextDistanceLogAt lives on ChestDecorUI, so the five-second throttle is shared
                // across calls and reset only there.
                ChestDecorUI.NextDistanceLogAt = Time.unscaledTime + ChestDecorUI.DistanceLogSeconds;
                var camera = FreeCamera.IsArmed ? "armed" : "off";
                ModLog.Verbose("ChestDecorUI: open, player " + metres.ToString("0.0")
                               + " m from the chest (closes beyond " + limit + " m), free camera "
                               + (ModSettings.CameraOn ? camera : "disabled in the config"));
            }
            // Strictly greater: a player exactly at the limit keeps the window. Example: 7.3 m
            // with a limit of 6 gives true and the text "7.3 m > 6 m".
            var result = metres > limit;
            distance = metres.ToString("0.0") + " m > " + limit + " m";
            if (RuleLog.IsOn()) ModLog.Every("EditorGuards.WalkedAway", RuleLog.StatusSeconds, "EditorGuards.WalkedAway: returns " + result + " - " + metres.ToString("0.0") + " m, max " + limit + " m");
            return result;
        }

        static bool KeepLock()
        {
            var keep = true;
            // A heartbeat is sent at most once per LockHeartbeatSeconds; between beats the lock is
            // assumed kept and this returns true.
            if (Time.unscaledTime >= ChestDecorUI.NextBeatAt)
            {
                ChestDecorUI.NextBeatAt = Time.unscaledTime + ChestDecorator.LockHeartbeatSeconds;
                keep = ChestDecorUI.Decor.Heartbeat();
                if (!keep)
                {
                    ChestDecorUI.Toast(ChestDecorUI.T("chestdecor_toast_taken_over"));
                    ModLog.Info("ChestDecorUI: editor lock taken over by another player - window closed, "
                                + "unsaved changes dropped (chest=" + ChestDecorUI.Decor.name + ")");
                }
            }
            if (RuleLog.IsOn()) ModLog.Every("EditorGuards.KeepLock", RuleLog.StatusSeconds, "EditorGuards.KeepLock: returns " + keep + " - next beat "
                             + $"in {(ChestDecorUI.NextBeatAt - Time.unscaledTime):0.0} s");
            return keep;
        }

        /// <summary>
        /// The last chance a changed-elsewhere or taken-over chest is refused at: keep - or take again -
        /// the editor lock for the moment of writing. Closes the window (unsaved edits dropped) when
        /// another player holds the lock. Every write goes through here - one that's missed would let
        /// two players overwrite each other.
        /// </summary>
        internal static bool CanWriteToChest()
        {
            // HoldsLock is checked first; only when it fails is a Heartbeat tried to take the lock
            // again, and it must be followed by a held lock.
            if (ChestDecorUI.Decor != null
                && (ChestDecorUI.Decor.HoldsLock()
                    || (ChestDecorUI.Decor.Heartbeat() && ChestDecorUI.Decor.HoldsLock())))
            {
                var holds = ChestDecorUI.Decor.HoldsLock();
                if (RuleLog.IsOn()) ModLog.Verbose("EditorGuards.CanWriteToChest: returns " + holds);
                return holds;
            }
            var holder = ChestDecorUI.Decor != null ? ChestDecorUI.Decor.LockHolderName() : null;
            // On refusal the window is closed here, so callers just abandon their write; the
            // returned value is whatever IsOpen reports after Close.
            ChestDecorUI.Toast(holder != null ? holder + " has taken over this chest."
                                              : "You are no longer editing this chest.");
            ModLog.Info("ChestDecorUI: write refused - lock held by " + (holder ?? "nobody"));
            ChestDecorUI.Close();
            var result = ChestDecorUI.IsOpen;
            if (RuleLog.IsOn()) ModLog.Verbose("EditorGuards.CanWriteToChest: returns " + result);
            return result;
        }

        /// <summary>
        /// A changed-elsewhere chest is reloaded and the action cancelled; an unchanged one doesn't
        /// touch the live objects.
        /// </summary>
        static bool AttachmentsUnchanged()
        {
            var onChest = ChestDecorUI.Decor.LoadSavedAttachments();
            // SavedAtt goes through the same Serialize and Parse with the HardMaxAttachments cap,
            // so it is compared in the same form as what is loaded from the chest.
            var saved = ChestAttachment.Parse(
                ChestAttachment.Serialize(ChestDecorUI.SavedAtt),
                ChestDecorator.HardMaxAttachments);
            var same = ChestAttachment.Same(onChest, saved);
            if (same)
            {
                if (RuleLog.IsOn()) ModLog.Verbose("EditorGuards.AttachmentsUnchanged: returns " + same);
                return same;
            }
            ModLog.Warn("ChestDecorUI: attachments on the chest changed behind the window ("
                        + saved.Count + " -> " + onChest.Count + ") - reloaded, action cancelled");
            // The chest's copy becomes the new baseline and WorkAtt a separate clone, so edits to
            // the working list don't change the baseline.
            ChestDecorUI.SavedAtt = onChest;
            ChestDecorUI.WorkAtt = ChestAttachment.CloneList(onChest);
            ChestDecorUI.Decor.ShowAttachments(ChestDecorUI.WorkAtt);
            AttachPage.RefreshRows();
            PositionPage.Refresh();
            ChestDecorUI.Toast(ChestDecorUI.T("chestdecor_toast_changed_elsewhere"));
            if (RuleLog.IsOn()) ModLog.Verbose("EditorGuards.AttachmentsUnchanged: returns " + same);
            return same;
        }

        /// <summary>The guards that stand in front of every attachment edit.</summary>
        internal static bool CanChangeAttachments()
        {
            // The && stops after a refused write, so no reload runs on a window that was just
            // closed.
            var result = CanWriteToChest() && AttachmentsUnchanged();
            if (RuleLog.IsOn()) ModLog.Every("EditorGuards.CanChangeAttachments:559", RuleLog.StatusSeconds, "EditorGuards.CanChangeAttachments: returns " + result);
            return result;
        }

        internal static string ChestName()
        {
            if (RuleLog.IsOn()) ModLog.Every("EditorGuards.ChestName", RuleLog.StatusSeconds, "EditorGuards.ChestName: chest=" + (ChestDecorUI.Decor != null));
            var raw = ChestDecorUI.Decor != null && ChestDecorUI.Decor.Container != null
                ? ChestDecorUI.Decor.Container.m_name
                : "";
            // An empty name, a missing decorator or a missing container all give the fixed label
            // "Chest".
            if (string.IsNullOrEmpty(raw))
            {
                if (RuleLog.IsOn()) ModLog.Every("EditorGuards.ChestName:261", RuleLog.StatusSeconds, "EditorGuards.ChestName: returns \"Chest\" - no container name "
                                 + $"(decor={ChestDecorUI.Decor != null})");
                return "Chest";
            }
            // When the game has no Localization instance yet, the raw name is shown as it is.
            var name = Localization.instance != null ? Localization.instance.Localize(raw) : raw;
            if (RuleLog.IsOn()) ModLog.Every("EditorGuards.ChestName:262", RuleLog.StatusSeconds, "EditorGuards.ChestName: returns " + name);
            return name;
        }
    }
}
