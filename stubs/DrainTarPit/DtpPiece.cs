// Replacement for DrainTarPit's building pieces (DtpPiece, DtpKind): the component on every pump,
// hose, strainer and nozzle. Pieces are joined port to port ("intake"/"outlet" on a pump, "a"/"b"
// on a hose, "hose" on a strainer or nozzle); HoseNetwork walks those joins.
using System.Collections.Generic;
using UnityEngine;

namespace DrainTarPit.Building
{
    public enum DtpKind
    {
        Pump,
        Hose,
        Strainer,
        Nozzle
    }

    public class DtpPiece : MonoBehaviour
    {
        public DtpKind Kind;
        // Where a strainer draws from (or a nozzle pours), relative to the piece.
        public Vector3 TipOffset = new Vector3(0f, -0.5f, 0f);

        // Every live piece, for the trackers.
        internal static readonly HashSet<DtpPiece> Live = new HashSet<DtpPiece>();

        private readonly Dictionary<string, Link> _links = new Dictionary<string, Link>();

        internal struct Link
        {
            public DtpPiece Piece;
            public string Port;
        }

        public Vector3 TipPosition
        {
            get { return transform.TransformPoint(TipOffset); }
        }

        // Joins this piece's port to another piece's port (both ways); a port holds one join.
        public void Connect(string port, DtpPiece other, string otherPort)
        {
            Disconnect(port);
            if (other == null) return;
            other.Disconnect(otherPort);
            _links[port] = new Link { Piece = other, Port = otherPort };
            other._links[otherPort] = new Link { Piece = this, Port = port };
        }

        public void Disconnect(string port)
        {
            Link l;
            if (!_links.TryGetValue(port, out l)) return;
            _links.Remove(port);
            if (l.Piece != null) l.Piece._links.Remove(l.Port);
        }

        internal bool TryGetLink(string port, out Link link)
        {
            return _links.TryGetValue(port, out link);
        }

        internal IEnumerable<KeyValuePair<string, Link>> Links
        {
            get { return _links; }
        }

        private void Awake()
        {
            Live.Add(this);
        }

        private void OnDestroy()
        {
            Live.Remove(this);
            foreach (string port in new List<string>(_links.Keys)) Disconnect(port);
        }
    }
}
