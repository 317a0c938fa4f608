/*
 * Check inspects the local player's placement ghost. When the ghost holds a PoolSign and the game
 * already rates it valid, Check searches for a pool within 5 m and overrides the verdict through
 * reflected Player members. The search result is cached in _lastAt, _lastDist and _taken and
 * redone when the ghost moves or while the pool near it has no sign. _blocked carries the refusal
 * kind from Check to Tell, so Tell speaks only after a Check that refused.
 */
using System;
using System.Reflection;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;
using WaterAndTarPools.Core;

namespace WaterAndTarPools.Signs
{
	/// <summary>
	/// Keeps DTP_PoolSign from being built away from a pool.
	///
	/// When the local player's placement ghost is a pool sign and the game
	/// considers it valid, the ghost is refused - its status set to Invalid and
	/// the ghost marked invalid, which turns it red - when there is no pool
	/// within 5 m, or when the pool found already has a named sign. The
	/// placement ghost, its status and SetPlacementGhostValid are private
	/// members of Player, reached with reflection. _blocked records what the
	/// current refusal is about, so Tell's message matches it.
	/// </summary>
	internal static class PoolSignPlacement
	{
		/// <summary>
		/// Player's placement status enum values as ints; only these two are used, compared through
		/// Convert.ToInt32.
		/// </summary>
		private const int StatusValid = 0;
		private const int StatusInvalid = 1;

		private static readonly FieldInfo FGhost =
			AccessTools.Field(typeof(Player), "m_placementGhost");
		private static readonly FieldInfo FStatus =
			AccessTools.Field(typeof(Player), "m_placementStatus");
		private static readonly MethodInfo MGhostValid =
			AccessTools.Method(typeof(Player), "SetPlacementGhostValid");

		/// <summary>What the current refusal is about: 0 none, 1 no pool, 2 a taken pool.</summary>
		private static int _blocked;
		/// <summary>The ghost spot measured last; the pool search runs again when the ghost has moved, or while the pool near it has no sign.</summary>
		private static Vector3 _lastAt = new Vector3(float.MaxValue, 0, 0);
		/// <summary>
		/// Distance from the last search, -1 before any. Afterwards a negative value means no pool
		/// within 5 m, and 0 or less with a pool means the ghost is over it.
		/// </summary>
		private static float _lastDist = -1f;
		/// <summary>The named sign of the pool found near the ghost; null at a pool without one or with no pool near.</summary>
		private static PoolSign _taken;

		/// <summary>
		/// Marks the local player's pool-sign ghost invalid when no pool is
		/// within 5 m of it, or when the pool already has a sign. Returns 0 when
		/// nothing was refused, 1 for no pool, 2 for a taken pool.
		/// </summary>
		internal static int Check(Player p)
		{
			// This early return leaves _blocked untouched; if either reflected field is missing,
			// no ghost is ever refused.
			if (p == null || p != Player.m_localPlayer || FGhost == null || FStatus == null) { if (RuleLog.IsOn()) ModLog.Verbose($"PoolSignPlacement.Check: returns 0 (line 35) - inputs (p={p})"); return 0; }

			var ghost = FGhost.GetValue(p) as GameObject;
			if (ghost == null || ghost.GetComponent<PoolSign>() == null) { _blocked = 0; if (RuleLog.IsOn()) ModLog.Verbose($"PoolSignPlacement.Check: returns 0 (line 37) - inputs (p={p})"); return 0; }

			int status = Convert.ToInt32(FStatus.GetValue(p));
			// Refusals made by the game itself are left alone and clear _blocked, so Tell never
			// gives a pool reason for them.
			if (status != StatusValid) { _blocked = 0; if (RuleLog.IsOn()) ModLog.Verbose($"PoolSignPlacement.Check: returns 0 (line 38) - inputs (p={p})"); return 0; }  // some other reason

			// The pool search runs again when the ghost has moved, or when the pool near it had no
			// sign, since one may have been placed since.
			var at = ghost.transform.position;
			// A squared distance of 0.01 means a move of more than 0.1 m. _lastAt starts at
			// float.MaxValue, so the first call always searches.
			if ((at - _lastAt).sqrMagnitude > 0.01f || (_lastDist >= 0f && _taken == null))
			{
				_lastAt = at;
				float prevDist = _lastDist;
				var prevTaken = _taken;
				var pool = PoolFinder.Find(at, PoolFinder.Reach, out _lastDist);
				_taken = pool != null ? PoolSign.SignOn(pool) : null;
				// Logs only when a pool appears or disappears or the sign on it changes, not on
				// every move.
				if ((prevDist >= 0) != (_lastDist >= 0) || prevTaken != _taken)
					ModLog.Verbose("PoolSignPlacement: ghost at " + at.ToString("0.0") + (_lastDist >= 0
						? " - pool " + (_lastDist <= 0 ? "under it" : _lastDist.ToString("0.0") + " m away") + (_taken != null
							? ", it has a sign already ('" + _taken.SignName + "' at " + _taken.transform.position.ToString("0.0") + "), refused"
							: ", can be built")
						: " - no pool within " + PoolFinder.Reach.ToString() + " m, refused"));
			}

			// 1: no pool near, 2: the pool has a named sign already, 0: buildable.
			int verdict = _lastDist < 0 ? StatusInvalid : (_taken != null ? 2 : StatusValid);
			// verdict reuses StatusInvalid (1) as the no-pool code. Example: _lastDist −1 gives
			// 1; a pool 2.3 m away with a named sign gives 2; a pool without one gives 0.
			if (verdict == StatusValid) { _blocked = 0; if (RuleLog.IsOn()) ModLog.Verbose($"PoolSignPlacement.Check: returns 0 (line 52) - inputs (p={p})"); return 0; }

			// The field holds an enum, so the int is converted to that enum type before it is
			// stored.
			FStatus.SetValue(p, Enum.ToObject(FStatus.FieldType, StatusInvalid));
			// Turns the ghost red.
			if (MGhostValid != null) MGhostValid.Invoke(p, new object[] { false });
			// Remembered for Tell, which runs separately and must know which message fits.
			_blocked = verdict;
			int _r = verdict; if (RuleLog.IsOn()) ModLog.Verbose($"PoolSignPlacement.Check: returns {_r} (line 56)"); return _r;
		}

		/// <summary>
		/// Tells the local player why a pool sign was not placed, when the last
		/// check refused it. Returns 1 when a message was shown, else 0.
		/// </summary>
		internal static int Tell(Player p, Piece piece)
		{
			// Only a pool-sign piece after a refusing Check gets a message; everything else
			// returns 0.
			if (_blocked == 0 || p == null || p != Player.m_localPlayer || piece == null || piece.GetComponent<PoolSign>() == null)
			{
				if (RuleLog.IsOn()) ModLog.Verbose($"PoolSignPlacement.Tell: returns 0 (line 63) - inputs (p={p}, piece={piece})");
				return 0;
			}

			p.Message(MessageHud.MessageType.TopLeft, _blocked == 2 ? Loc.T("wtp_sign_pool_taken") : Loc.T("wtp_sign_need_pool", PoolFinder.Reach.ToString("0")));
			ModLog.Verbose("PoolSignPlacement: pool sign not placed at " + _lastAt.ToString("0.0") + (_blocked == 2 ? ", the pool has a sign already" : ", no pool within " + PoolFinder.Reach.ToString() + " m"));
			return 1;
		}

		/// <summary>Logs which of the private Player members were found.</summary>
		internal static void LogTargets()
		{
			ModLog.Verbose("PoolSignPlacement: m_placementGhost " + (FGhost != null ? "found" : "MISSING")
				+ ", m_placementStatus " + (FStatus != null ? "found" : "MISSING")
				+ ", SetPlacementGhostValid " + (MGhostValid != null ? "found" : "MISSING")
				+ (FGhost == null || FStatus == null ? " - pool signs can be built anywhere" : ""));
		}
	}
}
