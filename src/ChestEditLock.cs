using KydlCore.Common;
using UnityEngine;

namespace ChestDecor
{
	/// <summary>
	/// Editor-lock bookkeeping on the chest ZDO, used by <see cref="ChestDecorator"/>.
	/// The lock holds the editor's player id, name and a heartbeat time; a lock whose
	/// heartbeat is older than the timeout may be taken over.
	/// </summary>
	internal sealed class ChestEditLock
	{
		public const string LockIdKey = "ChestDecor_EditorId";
		public const string LockNameKey = "ChestDecor_EditorName";
		public const string LockBeatKey = "ChestDecor_EditorBeat";
		public const float LockHeartbeatSeconds = 2f;
		/// <summary>
		/// Heartbeats come every 2 s, so a session ends only after about five missed beats.
		/// </summary>
		public const double LockTimeoutSeconds = 10; // >2x that, so one slow heartbeat does not end a session

		/// <summary>
		/// This instance's copy; the ZDO holds the shared truth and HoldsLock compares the two.
		/// </summary>
		private long _lockId; // player id of the editor; 0 while this instance holds no lock
		private readonly ChestDecorator _owner;

		internal ChestEditLock(ChestDecorator owner) { _owner = owner; }

		private static long NowMs()
		{
			return (long)((ZNet.instance != null
				? ZNet.instance.GetTimeSeconds() : Time.realtimeSinceStartup) * 1000.0);
		}

		private static bool HeldByOther(ZDO zdo, long me, out string holder)
		{
			holder = null;
			var lockId = zdo.GetLong(LockIdKey, 0L);
			if (lockId == 0 || lockId == me)
				return false;
			// A missing beat reads as 0, which makes the age huge, so such a lock counts as free.
			var age = (NowMs() - zdo.GetLong(LockBeatKey, 0L)) / 1000.0;
			if (age > LockTimeoutSeconds || age < -LockTimeoutSeconds) // negative = clock jump
				return false;
			holder = zdo.GetString(LockNameKey, "");
			if (string.IsNullOrEmpty(holder))
				holder = "another player";
			return true;
		}

		/// Writes the lock id, the heartbeat time and, when given, the holder's name.
		private void WriteLock(ZDO zdo, long id, string name)
		{
			zdo.Set(LockIdKey, id);
			zdo.Set(LockBeatKey, NowMs());
			if (!string.IsNullOrEmpty(name)) // a heartbeat keeps the stored name
				zdo.Set(LockNameKey, name);
		}

		public ChestDecorator.LockResult TryLock(Player player, out string holder)
		{
			holder = null;
			if (player == null || !_owner.ValidZdo)
				return ChestDecorator.LockResult.Unavailable;
			var id = player.GetPlayerID();
			if (id == 0)
				return ChestDecorator.LockResult.Unavailable;
			if (HeldByOther(_owner.NView.GetZDO(), id, out holder))
				return ChestDecorator.LockResult.Busy;
			// Checked a second time after claiming, because the ZDO may have changed when
			// ownership moved.
			_owner.NView.ClaimOwnership(); // so the write lands on our ZDO
			var zdo = _owner.NView.GetZDO();
			if (HeldByOther(zdo, id, out holder))
				return ChestDecorator.LockResult.Busy;
			WriteLock(zdo, id, player.GetPlayerName());
			_lockId = id;
			return ChestDecorator.LockResult.Acquired;
		}

		public bool HoldsLock()
		{
			return _lockId != 0 && _owner.ValidZdo
				&& _owner.NView.GetZDO().GetLong(LockIdKey, 0L) == _lockId;
		}

		public string LockHolderName()
		{
			if (!_owner.ValidZdo)
				return null;
			string holder;
			// With _lockId 0 any valid holder counts as another, so a non-editor sees whoever is
			// editing.
			return HeldByOther(_owner.NView.GetZDO(), _lockId, out holder) ? holder : null;
		}

		/// Refreshes the lock beat. False means another editor took it over; the caller
		/// closes, the stale session must not write the shared keys again.
		public bool Heartbeat()
		{
			if (_lockId == 0 || !_owner.ValidZdo)
				return false;
			string holder;
			if (HeldByOther(_owner.NView.GetZDO(), _lockId, out holder))
			{
				_lockId = 0;
				return false;
			}
			_owner.NView.ClaimOwnership();
			WriteLock(_owner.NView.GetZDO(), _lockId, null);
			return true;
		}

		public void Unlock()
		{
			var id = _lockId;
			// Cleared first so a second call, or a failure below, never repeats the release.
			_lockId = 0; // also when called more than once
			if (id == 0)
				return;
			try
			{
				if (!_owner.ValidZdo)
					return;
				var zdo = _owner.NView.GetZDO();
				// Leaves alone a lock that another player took over after ours expired.
				if (zdo.GetLong(LockIdKey, 0L) != id)
					return;
				_owner.NView.ClaimOwnership();
				zdo.Set(LockIdKey, 0L);
				zdo.Set(LockBeatKey, 0L);
				zdo.Set(LockNameKey, "");
			}
			catch (System.Exception ex) // ZDO access on teardown; the lock then expires by timeout
			{
				ModLog.Verbose("Releasing the chest editor lock failed: " + ex.Message);
			}
		}
	}
}
