using System;
using System.Reflection;
using KydlCore.Common;
using UnityEngine;

namespace WaterAndTarPools.Signs
{
    // The sign's placement rules for the hammer: a new sign needs a pool within 5 m,
    // and a pool that already has a sign is refused too. Tell shows the reason when
    // a refused sign is placed.
    internal static class PoolSignPlacement
    {
        /// <summary>
        /// These ints mirror the game's enum and are converted back with Enum.ToObject when
        /// written.
        /// </summary>
        private const int StatusValid = 0;    // Player.PlacementStatus.Valid
        private const int StatusInvalid = 1;  // Player.PlacementStatus.Invalid
        private const float SignReach = 5f;

        private static readonly FieldInfo FGhost = HarmonyLib.AccessTools.Field(typeof(Player), "m_placementGhost");
        private static readonly FieldInfo FStatus = HarmonyLib.AccessTools.Field(typeof(Player), "m_placementStatus");
        private static readonly MethodInfo MGhostValid = HarmonyLib.AccessTools.Method(typeof(Player), "SetPlacementGhostValid");

        /// <summary>
        /// Caches the last lookup, so the pool search only reruns when the ghost moves.
        /// </summary>
        private static Vector3 _lastAt = new Vector3(float.MaxValue, 0f, 0f);   // far away: the first call always looks
        private static float _lastDist = -1f;
        private static int _blocked;
        private static PoolSign _taken;   // the sign already on the pool under the ghost, if that is why we refused

        // 0 = ok, 1 = no pool within reach, 2 = the pool has a sign already
        internal static int Check(Player p)
        {
            // Other players, or missing reflection targets, never block placement.
            if (p == null || p != Player.m_localPlayer || FGhost == null || FStatus == null) return 0;
            var ghost = FGhost.GetValue(p) as GameObject;
            if (ghost == null || ghost.GetComponent<PoolSign>() == null)
            {
                _blocked = 0;
                return 0;
            }
            // Clearing _blocked here keeps Tell silent when the game refused the placement for its
            // own reason.
            if (Convert.ToInt32(FStatus.GetValue(p)) != StatusValid) { _blocked = 0; return 0; }    // the game refused it already
            var g = ghost.transform.position;
            // Searches again after a move of more than 0.1 m (squared 0.01), or while the pool near
            // it has no sign, so a sign placed meanwhile is seen at once.
            if ((g - _lastAt).sqrMagnitude > 0.01f || (_lastDist >= 0f && _taken == null))
            {
                _lastAt = g;
                var was = _lastDist;
                var taken = _taken;
                var v = PoolFinder.Find(g, SignReach, out _lastDist);
                _taken = v != null ? PoolSign.SignOn(v) : null;
                // Logs only when the outcome changes, not on every frame.
                if (was >= 0f != _lastDist >= 0f || taken != _taken) ModLog.Verbose("PoolSignPlacement: ghost at " + g.ToString("0.0") + (_lastDist < 0f ? " - no pool within " + SignReach + " m, refused" : " - pool " + (_lastDist <= 0f ? "under it" : _lastDist.ToString("0.0") + " m away") + (_taken != null ? ", it has a sign already ('" + _taken.SignName + "' at " + _taken.transform.position.ToString("0.0") + "), refused" : ", can be built")));
            }
            // A negative distance is read as no pool within reach.
            var res = _lastDist < 0f ? 1 : _taken != null ? 2 : 0;
            if (res == 0) { _blocked = 0; return 0; }
            // Marks the status invalid and tints the ghost to match.
            FStatus.SetValue(p, Enum.ToObject(FStatus.FieldType, StatusInvalid));
            if (MGhostValid != null) MGhostValid.Invoke(p, new object[] { false });
            _blocked = res;
            return res;
        }

        // On the Place click: tell the player why the sign was refused.
        internal static int Tell(Player p, Piece piece)
        {
            // Uses the result of the last Check, so it reports the refusal the player saw on the
            // ghost.
            if (_blocked == 0 || p == null || p != Player.m_localPlayer || piece == null || piece.GetComponent<PoolSign>() == null) return 0;
            p.Message(MessageHud.MessageType.TopLeft, _blocked == 2 ? Loc.T("wtp_sign_pool_taken") : Loc.T("wtp_sign_need_pool", SignReach.ToString("0")), 0, null);
            ModLog.Verbose("PoolSignPlacement: pool sign not placed at " + _lastAt.ToString("0.0") + (_blocked == 2 ? ", the pool has a sign already" : ", no pool within " + SignReach + " m"));
            return 1;
        }

        internal static void LogTargets()
        {
            ModLog.Verbose("PoolSignPlacement: m_placementGhost " + (FGhost != null ? "found" : "MISSING") + ", m_placementStatus " + (FStatus != null ? "found" : "MISSING") + ", SetPlacementGhostValid " + (MGhostValid != null ? "found" : "MISSING") + (FGhost == null || FStatus == null ? " - pool signs can be built anywhere" : ""));
        }
    }
}
