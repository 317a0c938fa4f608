// Stand-in for Valheim's ZNet (the network session) with World, ZNetPeer, ZRpc, ISocket and
// SyncedList. This machine is the server and the only player; the local player is the host and
// so an admin. Stand-in only: StandInAddPeer adds a remote peer (a uid, a host name behind its
// socket and a reference position) so requests can arrive "from" someone else, admin or not.
using System.Collections.Generic;
using UnityEngine;

public class World
{
    public string m_name = "";
    public long m_uid;

    public override string ToString() { return m_name + " (" + m_uid + ")"; }
}

public interface ISocket
{
    string GetHostName();
}

// The socket of a stand-in peer: only its host name (the platform id the admin list holds).
public class StandInSocket : ISocket
{
    private readonly string m_host;
    public StandInSocket(string host) { m_host = host ?? ""; }
    public string GetHostName() { return m_host; }
}

public class ZRpc
{
    private readonly ISocket m_socket;
    public ZRpc(ISocket socket) { m_socket = socket; }
    public ISocket GetSocket() { return m_socket; }
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public Vector3 m_refPos;
    public ZRpc m_rpc;

    public override string ToString() { return "peer " + m_uid + " '" + m_playerName + "'"; }
}

// A list of ids that the server shares (the admin, ban and permitted lists).
public class SyncedList
{
    private readonly List<string> m_list = new List<string>();

    public bool Contains(string id) { return m_list.Contains(id); }
    public void Add(string id) { if (!string.IsNullOrEmpty(id) && !m_list.Contains(id)) m_list.Add(id); }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static World World;

    // The host name the local player's platform reports; it is on the admin list.
    public const string LocalHostName = "standin-host";

    private bool m_isServer = true;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private SyncedList m_adminList = new SyncedList();

    private void Awake()
    {
        instance = this;
        m_adminList.Add(LocalHostName);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool IsServer() { return m_isServer; }

    public static long GetUID()
    {
        return ZDOMan.GetSessionID();
    }

    public ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer p in m_peers)
            if (p.m_uid == uid) return p;
        return null;
    }

    // On the server there is no server peer.
    public ZNetPeer GetServerPeer()
    {
        return m_isServer ? null : (m_peers.Count > 0 ? m_peers[0] : null);
    }

    public List<ZNetPeer> GetPeers()
    {
        return new List<ZNetPeer>(m_peers);
    }

    private bool ListContainsId(SyncedList list, string id)
    {
        return list != null && id != null && list.Contains(id);
    }

    public bool LocalPlayerIsAdminOrHost()
    {
        return m_isServer || ListContainsId(m_adminList, LocalHostName);
    }

    // --- stand-in only ---

    public SyncedList StandInAdminList { get { return m_adminList; } }

    // A remote peer (another player's machine) with its socket's host name and reference position.
    public ZNetPeer StandInAddPeer(string hostName, Vector3 refPos, string playerName = "")
    {
        long uid;
        do { uid = 1000000L + (long)(new System.Random().NextDouble() * 1e12); } while (GetPeer(uid) != null || uid == GetUID());
        var socket = new StandInSocket(hostName);
        var peer = new ZNetPeer
        {
            m_uid = uid,
            m_playerName = string.IsNullOrEmpty(playerName) ? hostName : playerName,
            m_refPos = refPos,
            m_rpc = new ZRpc(socket),
        };
        m_peers.Add(peer);
        return peer;
    }
}
