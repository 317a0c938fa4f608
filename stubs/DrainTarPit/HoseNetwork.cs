// Replacement for DrainTarPit's HoseNetwork, HoseWalk and HoseEnd: follows a chain of hoses from a
// piece's port to its far end (a strainer, a nozzle or a piece of the kind asked for) and says
// where that end is, or why the chain cannot be followed.
using System.Collections.Generic;
using DrainTarPit.Building;
using UnityEngine;

namespace DrainTarPit.Drain
{
    public class HoseEnd
    {
        // Where the far end draws (a strainer's tip; another piece's position).
        public Vector3 StrainerTip;
    }

    public class HoseWalk
    {
        public bool Ok;
        public string Reason = "";
        public HoseEnd Terminal;
        // The pieces passed, in order, the far end included.
        public List<DtpPiece> Pieces = new List<DtpPiece>();
    }

    public static class HoseNetwork
    {
        public static HoseWalk Walk(DtpPiece start, string port, DtpKind until)
        {
            var walk = new HoseWalk();
            if (start == null) { walk.Reason = "no start piece"; return walk; }
            DtpPiece.Link link;
            if (!start.TryGetLink(port, out link) || link.Piece == null)
            {
                walk.Reason = "nothing joined to the " + start.Kind + "'s '" + port + "' port";
                return walk;
            }
            int max = ModSettings.MaxChainPieces != null ? ModSettings.MaxChainPieces.Value : 10;
            var seen = new HashSet<DtpPiece> { start };
            DtpPiece at = link.Piece;
            string cameIn = link.Port;
            while (true)
            {
                if (at == null) { walk.Reason = "a piece of the chain was removed"; return walk; }
                if (!seen.Add(at)) { walk.Reason = "the chain loops back at '" + at.name + "'"; return walk; }
                walk.Pieces.Add(at);
                if (walk.Pieces.Count > max) { walk.Reason = "longer than " + max + " pieces (MaxChainPieces)"; return walk; }
                if (at.Kind == until || at.Kind == DtpKind.Strainer || at.Kind == DtpKind.Nozzle)
                {
                    walk.Ok = true;
                    walk.Terminal = new HoseEnd
                    {
                        StrainerTip = at.Kind == DtpKind.Strainer ? at.TipPosition : at.transform.position
                    };
                    return walk;
                }
                if (at.Kind != DtpKind.Hose) { walk.Reason = "reached a " + at.Kind + " '" + at.name + "' before a " + until; return walk; }
                // A hose goes on through its other port.
                DtpPiece next = null;
                string nextIn = null;
                foreach (var kv in at.Links)
                {
                    if (kv.Key == cameIn) continue;
                    next = kv.Value.Piece;
                    nextIn = kv.Value.Port;
                    break;
                }
                if (next == null && nextIn == null) { walk.Reason = "open hose end at '" + at.name + "'"; return walk; }
                at = next;
                cameIn = nextIn;
            }
        }
    }
}
