/*
 * Keeps a per-chest edit lock in the chest's networked ZDO so that only one player edits its
 * decorations at a time. The lock is three values: the holder's player ID, their display name and
 * a heartbeat timestamp in milliseconds. TryLock looks for a fresh foreign lock, then takes
 * network ownership and writes its own. Heartbeat renews the timestamp and detects a takeover, and
 * Unlock clears the values only while they still name this instance's ID. A lock whose timestamp
 * is more than LockTimeoutSeconds old, or that far ahead of the clock, counts as free, so a holder
 * that disappears without unlocking blocks others for at most that long.
 */
using ChestDecor.Core;
using KydlCore.Common;
using System;
using UnityEngine;

namespace ChestDecor.Features.Decoration.Infrastructure
{
    internal sealed class ChestEditLock
    {
        internal const string LockIdKey = "ChestDecor_EditorId";
        internal const string LockNameKey = "ChestDecor_EditorName";
        /// <summary>
        /// Holds a NowMs value; HeldByOther compares it with the current time to judge whether the
        /// lock has gone stale.
        /// </summary>
        internal const string LockBeatKey = "ChestDecor_EditorBeat";
        /// <summary>
        /// Set against the 10 s timeout, a renewal every 2 s keeps a live holder's timestamp at
        /// most a fifth of the timeout old.
        /// </summary>
        internal const float LockHeartbeatSeconds = 2f;
        internal const double LockTimeoutSeconds = 10.0;

        private readonly ChestDecorator _owner;
        /// <summary>
        /// Player ID written by this instance's last successful claim, or 0 when it holds nothing;
        /// HoldsLock, LockHolderName, Heartbeat and Unlock all key off it.
        /// </summary>
        private long _lockId;

        internal ChestEditLock(ChestDecorator owner)
        {
            if (RuleLog.IsOn())
                ModLog.Every(nameof(ChestEditLock) + "." + nameof(ChestEditLock), RuleLog.StatusSeconds,
                    nameof(ChestEditLock) + "." + nameof(ChestEditLock) + "(owner={0})", new object[] { owner });
            _owner = owner;
        }

        private static long NowMs()
        {
            if (RuleLog.IsOn())
                ModLog.Every(nameof(ChestEditLock) + "." + nameof(NowMs), RuleLog.StatusSeconds,
                    nameof(ChestEditLock) + "." + nameof(NowMs) + ": znet={0}", new object[] { ZNet.instance != null });
            // Uses the network clock when a ZNet exists, so peers compare heartbeats on one time
            // base, and local realtime otherwise; for example 12.345 s becomes 12345 ms.
            long ret = (long)((ZNet.instance != null
                ? ZNet.instance.GetTimeSeconds()
                : Time.realtimeSinceStartup) * 1000.0);
            if (RuleLog.IsOn())
                ModLog.Every(nameof(ChestEditLock) + "." + nameof(NowMs) + ":43", RuleLog.StatusSeconds,
                    nameof(ChestEditLock) + "." + nameof(NowMs) + ": returns {0}", new object[] { ret });
            return ret;
        }

        private static bool HeldByOther(ZDO zdo, long me, out string holder)
        {
            if (RuleLog.IsOn())
                ModLog.Every(nameof(ChestEditLock) + "." + nameof(HeldByOther), RuleLog.StatusSeconds,
                    nameof(ChestEditLock) + "." + nameof(HeldByOther) + "(zdo={0}, me={1})", new object[] { zdo, me });
            holder = null;
            long who = zdo.GetLong(LockIdKey, 0L);
            // No stored ID, or an ID equal to the caller's, means nothing blocks the caller.
            if (who == 0L || who == me)
            {
                if (RuleLog.IsOn())
                    ModLog.Every(nameof(ChestEditLock) + "." + nameof(HeldByOther) + ":52", RuleLog.StatusSeconds,
                        nameof(ChestEditLock) + "." + nameof(HeldByOther) + ": returns false - inputs (zdo={0}, me={1})", new object[] { zdo, me });
                return false;
            }
            // Age in seconds of the stored heartbeat, with a missing beat read as 0. Example: now
            // 25000 ms and beat 12000 ms give 13 s, which is past the 10 s timeout, so the lock
            // counts as free.
            double age = (NowMs() - zdo.GetLong(LockBeatKey, 0L)) / 1000.0;
            // A beat more than the timeout in the future is ignored too, so a timestamp from a
            // skewed or reset clock cannot hold the chest indefinitely.
            if (age > LockTimeoutSeconds || age < -LockTimeoutSeconds)
            {
                if (RuleLog.IsOn())
                    ModLog.Every(nameof(ChestEditLock) + "." + nameof(HeldByOther) + ":56", RuleLog.StatusSeconds,
                        nameof(ChestEditLock) + "." + nameof(HeldByOther) + ": returns false - inputs (zdo={0}, me={1})", new object[] { zdo, me });
                return false;
            }

            // Only a fresh foreign lock reaches this point; an empty stored name falls back to a
            // generic label, so a true result always comes with a non-empty holder.
            holder = zdo.GetString(LockNameKey, "");
            if (string.IsNullOrEmpty(holder))
                holder = "another player";
            if (RuleLog.IsOn())
                ModLog.Every(nameof(ChestEditLock) + "." + nameof(HeldByOther) + ":60", RuleLog.StatusSeconds,
                    nameof(ChestEditLock) + "." + nameof(HeldByOther) + ": returns true - inputs (zdo={0}, me={1})", new object[] { zdo, me });
            return true;
        }

        private void WriteLock(ZDO zdo, long id, string name)
        {
            if (RuleLog.IsOn())
                ModLog.Every(nameof(ChestEditLock) + "." + nameof(WriteLock), RuleLog.StatusSeconds,
                    nameof(ChestEditLock) + "." + nameof(WriteLock) + "(zdo={0}, id={1}, name={2})", new object[] { zdo, id, name });
            zdo.Set(LockIdKey, id);
            zdo.Set(LockBeatKey, NowMs());
            // Heartbeat passes null, so renewals keep the name written when the lock was claimed.
            if (!string.IsNullOrEmpty(name))
                zdo.Set(LockNameKey, name);
        }

        internal ChestDecorator.LockResult TryLock(Player player, out string holder)
        {
            if (RuleLog.IsOn())
                ModLog.Every(nameof(ChestEditLock) + "." + nameof(TryLock), RuleLog.StatusSeconds,
                    nameof(ChestEditLock) + "." + nameof(TryLock) + "(player={0})", new object[] { player });
            holder = null;
            // A zero ID stands for no player or no valid chest data, and yields Unavailable
            // without touching the ZDO.
            long me = player != null && _owner.ValidZdo ? player.GetPlayerID() : 0L;
            // Checking first avoids taking network ownership when a fresh foreign lock is already
            // visible.
            ChestDecorator.LockResult ret = me == 0L
                ? ChestDecorator.LockResult.Unavailable
                : (HeldByOther(_owner.NView.GetZDO(), me, out holder)
                    ? ChestDecorator.LockResult.Busy
                    : Claim(player, me, out holder));
            if (RuleLog.IsOn())
                ModLog.Every(nameof(ChestEditLock) + "." + nameof(TryLock) + ":" + ret, RuleLog.StatusSeconds,
                    nameof(ChestEditLock) + "." + nameof(TryLock) + ": returns {0} - player id {1}, holder {2}", new object[] { ret, me, holder ?? "<none>" });
            return ret;
        }

        private ChestDecorator.LockResult Claim(Player player, long me, out string holder)
        {
            // Ownership is taken before the lock values are written, and the lock is checked again
            // on the ZDO as it stands after the claim.
            _owner.NView.ClaimOwnership();
            ZDO zdo = _owner.NView.GetZDO();
            bool busy = HeldByOther(zdo, me, out holder);
            if (!busy)
            {
                WriteLock(zdo, me, player.GetPlayerName());
                // Recorded only on success; a Busy result leaves any earlier _lockId unchanged.
                _lockId = me;
            }
            ChestDecorator.LockResult ret = busy
                ? ChestDecorator.LockResult.Busy
                : ChestDecorator.LockResult.Acquired;
            ModLog.Verbose(nameof(ChestEditLock) + "." + nameof(Claim) + ": returns {0} - holder {1}",
                ret, holder ?? "<none>");
            return ret;
        }

        internal bool HoldsLock()
        {
            if (RuleLog.IsOn())
                ModLog.Every(nameof(ChestEditLock) + "." + nameof(HoldsLock), RuleLog.StatusSeconds,
                    nameof(ChestEditLock) + "." + nameof(HoldsLock) + ": lockId={0}, zdo valid={1}",
                    new object[] { _lockId, _owner.ValidZdo });
            // Checks only that the stored ID still matches ours, not the heartbeat age, so an
            // expired but untouched lock still counts as held.
            bool ret =
                _lockId != 0L && _owner.ValidZdo && _owner.NView.GetZDO().GetLong(LockIdKey, 0L) == _lockId;
            if (RuleLog.IsOn())
                ModLog.Every(nameof(ChestEditLock) + "." + nameof(HoldsLock) + ":100", RuleLog.StatusSeconds,
                    nameof(ChestEditLock) + "." + nameof(HoldsLock) + ": returns {0}", new object[] { ret });
            return ret;
        }

        internal string LockHolderName()
        {
            if (RuleLog.IsOn())
                ModLog.Every(nameof(ChestEditLock) + "." + nameof(LockHolderName), RuleLog.StatusSeconds,
                    nameof(ChestEditLock) + "." + nameof(LockHolderName) + ": lockId={0}, zdo valid={1}",
                    new object[] { _lockId, _owner.ValidZdo });
            if (!_owner.ValidZdo)
            {
                if (RuleLog.IsOn())
                    ModLog.Every(nameof(ChestEditLock) + "." + nameof(LockHolderName) + ":107", RuleLog.StatusSeconds,
                        nameof(ChestEditLock) + "." + nameof(LockHolderName) + ": returns null - when !_owner.ValidZdo: _owner.ValidZdo={0}", new object[] { _owner.ValidZdo });
                return null;
            }
            // Passing _lockId as the caller hides our own lock. With _lockId 0, any fresh lock is
            // reported; a fresh lock under our own ID returns null.
            string ret = HeldByOther(_owner.NView.GetZDO(), _lockId, out string holder)
                ? holder : null;
            if (RuleLog.IsOn())
                ModLog.Every(nameof(ChestEditLock) + "." + nameof(LockHolderName) + ":108", RuleLog.StatusSeconds,
                    nameof(ChestEditLock) + "." + nameof(LockHolderName) + ": returns {0}", new object[] { ret });
            return ret;
        }

        internal bool Heartbeat()
        {
            if (RuleLog.IsOn())
                ModLog.Every(nameof(ChestEditLock) + "." + nameof(Heartbeat), RuleLog.StatusSeconds,
                    nameof(ChestEditLock) + "." + nameof(Heartbeat) + ": lockId={0}, zdo valid={1}",
                    new object[] { _lockId, _owner.ValidZdo });
            // There is nothing to renew if no lock was claimed or the chest data is gone.
            if (_lockId == 0L || !_owner.ValidZdo)
            {
                if (RuleLog.IsOn())
                    ModLog.Every(nameof(ChestEditLock) + "." + nameof(Heartbeat) + ":115", RuleLog.StatusSeconds,
                        nameof(ChestEditLock) + "." + nameof(Heartbeat) + ": returns false - when _lockId == 0L || !_owner.ValidZdo: _lockId={0}, _owner.ValidZdo={1}", new object[] { _lockId, _owner.ValidZdo });
                return false;
            }
            // A fresh lock under another ID means our lock lapsed and was taken over; clearing
            // _lockId makes HoldsLock false and stops further renewals.
            if (HeldByOther(_owner.NView.GetZDO(), _lockId, out string holder))
            {
                _lockId = 0L;
                if (RuleLog.IsOn())
                    ModLog.Every(nameof(ChestEditLock) + "." + nameof(Heartbeat) + ":120", RuleLog.StatusSeconds,
                        nameof(ChestEditLock) + "." + nameof(Heartbeat) + ": returns false - another player took the chest over, lockId reset to {0}", new object[] { _lockId });
                return false;
            }
            // Otherwise the slot is ours or free, which includes a foreign lock that has gone
            // stale, so the ID and timestamp are rewritten after taking ownership.
            _owner.NView.ClaimOwnership();
            WriteLock(_owner.NView.GetZDO(), _lockId, null);
            if (RuleLog.IsOn())
                ModLog.Every(nameof(ChestEditLock) + "." + nameof(Heartbeat) + ":125", RuleLog.StatusSeconds,
                    nameof(ChestEditLock) + "." + nameof(Heartbeat) + ": returns true - lock {0} renewed", new object[] { _lockId });
            return true;
        }

        internal void Unlock()
        {
            // _lockId is cleared before any ZDO access, so the local lock is dropped even if the
            // chest data is gone or the write throws.
            long me = _lockId;
            _lockId = 0L;
            if (me == 0L)
            {
                if (RuleLog.IsOn())
                    ModLog.Every(nameof(ChestEditLock) + "." + nameof(Unlock) + ":133", RuleLog.StatusSeconds,
                        nameof(ChestEditLock) + "." + nameof(Unlock) + ": returns - when me == 0L: me={0}", new object[] { me });
                return;
            }
            try
            {
                if (!_owner.ValidZdo)
                {
                    if (RuleLog.IsOn())
                        ModLog.Every(nameof(ChestEditLock) + "." + nameof(Unlock) + ":137", RuleLog.StatusSeconds,
                            nameof(ChestEditLock) + "." + nameof(Unlock) + ": returns - when !_owner.ValidZdo: _owner.ValidZdo={0}", new object[] { _owner.ValidZdo });
                    return;
                }
                ZDO zdo = _owner.NView.GetZDO();
                // The values are left alone when they now name someone else, so a late release
                // never erases another player's lock.
                if (zdo.GetLong(LockIdKey, 0L) != me)
                {
                    if (RuleLog.IsOn())
                        ModLog.Every(nameof(ChestEditLock) + "." + nameof(Unlock) + ":139", RuleLog.StatusSeconds,
                            nameof(ChestEditLock) + "." + nameof(Unlock) + ": returns - when zdo.GetLong(LockIdKey, 0L) != me: LockIdKey={0}, me={1}", new object[] { LockIdKey, me });
                    return;
                }
                // All three values go back to their empty defaults, which HeldByOther reads as
                // unlocked.
                _owner.NView.ClaimOwnership();
                zdo.Set(LockIdKey, 0L);
                zdo.Set(LockBeatKey, 0L);
                zdo.Set(LockNameKey, "");
            }
            catch (Exception e)
            {
                // The failure is logged and swallowed; the local state was already cleared above.
                ModLog.Verbose("Releasing the chest editor lock failed: " + e.Message);
            }
        }
    }
}
