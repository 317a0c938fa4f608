using System;
using System.Collections.Generic;
using System.Reflection;
using DrainTarPit;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace WaterAndTarPools.Signs;

/// <summary>Lists every named drain pool on the server: its spot, the nearest portal and how it
/// is shown, so the pool menu can list them for everyone.</summary>
internal static class PoolRegistry
{
    internal const string RpcListReq = "DTP_PoolListReq";
    internal const string RpcList = "DTP_PoolList";
    internal const string RpcSetWorldStyle = "DTP_SetWorldStyle";
    /// <summary>Global key the world style travels on; the game syncs it to every client.</summary>
    internal const string WorldKey = "dtp_waterstyle";

    /// <summary>Seconds a built list is kept before one more request rebuilds it.</summary>
    private const float CacheSeconds = 5f;

    /// <summary>One named pool as the client gets it.</summary>
    internal sealed class Entry
    {
        public string Id = "";
        public string Name = "";
        public string Style = "";
        public Vector3 Pos;
        public string Portal = "";
        /// <summary>How far the pool stands from the portal, in metres. Negative when the world
        /// has no portal at all, so the menu can say "none" instead of "far away".</summary>
        public float PortalDistance = -1f;
        /// <summary>The liquid the pool holds, so the menu can leave tar pools without a style
        /// choice.</summary>
        public string Liquid = "";
    }

    private static readonly List<Entry> Cache = new();
    private static float _cacheAt = -100f;

    /// <summary>The last list the server sent this client.</summary>
    internal static readonly List<Entry> Received = new();
    /// <summary>Changes each time a new list arrives, so the menu can redraw once.</summary>
    internal static int Version;
    /// <summary>When the last request left, for "loading" and for not asking on every draw.</summary>
    internal static float RequestedAt = -100f;

    /// <summary>Checks whether a peer is in the admin list of the world. The game keeps that
    /// method private, so it is reflected once; when it is missing the peer counts as not
    /// admin.</summary>
    private static readonly MethodInfo MListContains = AccessTools.Method(typeof(ZNet), "ListContainsId");
    /// <summary>
    /// The field is reflected once but read on every check, so edits to the admin list apply at
    /// once.
    /// </summary>
    private static readonly FieldInfo FAdminList = AccessTools.Field(typeof(ZNet), "m_adminList");

    private static ZRoutedRpc _registeredOn;
    private static List<string> _portalPrefabs;

    /// <summary>Registers the RPCs once for each session, on whichever side this is.</summary>
    internal static void Tick()
    {
        var rpc = ZRoutedRpc.instance;
        // Each new session brings a new ZRoutedRpc instance, so registering again only happens
        // when that instance changes.
        if (rpc == null || rpc == _registeredOn) return;
        _registeredOn = rpc;
        rpc.Register<ZPackage>(RpcListReq, OnListRequest);
        rpc.Register<ZPackage>(RpcList, OnList);
        rpc.Register<string>(RpcSetWorldStyle, OnSetWorldStyle);
        // New session: forget the cached list and the portal prefabs.
        _portalPrefabs = null;
        Cache.Clear();
        _cacheAt = -100f;
        ModLog.Verbose("PoolRegistry: RPCs registered for this session (" + ((ZNet.instance != null && ZNet.instance.IsServer()) ? "server" : "client") + ")");
    }

    /// <summary>Asks the server for the list. Returns 0 when the RPCs are not up.</summary>
    internal static int Request()
    {
        // Until Tick has registered on the current instance, no request leaves and RequestedAt
        // stays unchanged.
        if (ZRoutedRpc.instance == null || _registeredOn != ZRoutedRpc.instance) return 0;
        // This is set before sending, so the menu's waiting window starts with the request.
        RequestedAt = Time.unscaledTime;
        ZRoutedRpc.instance.InvokeRoutedRPC(ServerId(), RpcListReq, new ZPackage());
        ModLog.Verbose("PoolRegistry: pool list requested from the server");
        return 1;
    }

    /// <summary>Asks the server to remember the one water style for the whole world. The server
    /// checks the sender is an admin and keeps it as a global key, which every client follows.
    /// An empty value gives the choice back. Returns 0 when the RPCs are not up.</summary>
    internal static int SetWorldStyle(string style)
    {
        if (ZRoutedRpc.instance == null || _registeredOn != ZRoutedRpc.instance) return 0;
        ZRoutedRpc.instance.InvokeRoutedRPC(ServerId(), RpcSetWorldStyle, style ?? "");
        ModLog.Verbose("PoolRegistry: world water style " + style + " sent to the server");
        return 1;
    }

    /// <summary>The peer that owns the world: this client's own uid on the server or when no
    /// session is up, otherwise the server peer's uid.</summary>
    private static long ServerId()
    {
        // On the server, or with no session, the RPC goes to this process's own uid.
        if (ZNet.instance == null || ZNet.instance.IsServer()) return ZNet.GetUID();
        var peer = ZNet.instance.GetServerPeer();
        return peer != null ? peer.m_uid : ZNet.GetUID();
    }

    /// <summary>A list from the server, which replaces what was shown.</summary>
    private static void OnList(long sender, ZPackage pkg)
    {
        // The read order must match the write order in OnListRequest field for field, or every
        // later field is misread.
        Received.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            Received.Add(new Entry
            {
                Id = pkg.ReadString(), Name = pkg.ReadString(), Style = pkg.ReadString(),
                Pos = pkg.ReadVector3(), Portal = pkg.ReadString(), PortalDistance = pkg.ReadSingle(),
                Liquid = pkg.ReadString()
            });
        }
        // This bumps even for an empty list, so the menu leaves its loading state after any reply.
        Version++;
        ModLog.Verbose("PoolRegistry: " + count + " named pool(s) received from the server");
    }

    /// <summary>Server side: sends the cached list, rebuilding it when it is stale. Any client
    /// may ask; the list holds nothing a player could not see in the world.</summary>
    private static void OnListRequest(long sender, ZPackage req)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        // The starting _cacheAt of -100 forces a build on the first request. After that, requests
        // within 5 seconds reuse the list, so one built at t=20 is resent unchanged until t=25.
        if (Time.unscaledTime - _cacheAt > CacheSeconds) Build();
        var pkg = new ZPackage();
        pkg.Write(Cache.Count);
        foreach (var e in Cache)
        {
            pkg.Write(e.Id);
            pkg.Write(e.Name);
            pkg.Write(e.Style);
            pkg.Write(e.Pos);
            pkg.Write(e.Portal);
            pkg.Write(e.PortalDistance);
            pkg.Write(e.Liquid);
        }
        // The reply goes only to the peer that asked.
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcList, pkg);
        ModLog.Verbose("PoolRegistry: sent " + Cache.Count + " named pool(s) to peer " + sender);
    }

    /// <summary>Rebuilds the cached list from the world: one entry per named pool, with its
    /// nearest portal. Portals are few, so measuring every pool against them is cheap.</summary>
    private static void Build()
    {
        Cache.Clear();
        // The timestamp is taken before the walk, so the 5-second window counts from the start of
        // the build.
        _cacheAt = Time.unscaledTime;
        var signs = All("DTP_PoolSign");
        var portals = new List<ZDO>();
        foreach (string p in PortalPrefabs()) portals.AddRange(All(p));

        foreach (var z in signs)
        {
            string name = z.GetString("DTP_signName", "");
            if (string.IsNullOrEmpty(name)) continue; // unnamed pools are not listed
            var e = new Entry
            {
                Id = PoolSign.KeyOf(z), Name = name, Style = z.GetString("DTP_signStyle", ""),
                Pos = z.GetPosition(), Liquid = z.GetString("DTP_signLiquid", "")
            };
            // Best stays at float.MaxValue when there are no portals, which becomes -1 below.
            float best = float.MaxValue;
            foreach (var portal in portals)
            {
                float d = Vector3.Distance(e.Pos, portal.GetPosition());
                // A strict less-than keeps the first portal found when two are equally close.
                if (d < best) { best = d; e.Portal = portal.GetString(ZDOVars.s_tag, ""); }
            }
            e.PortalDistance = best < float.MaxValue ? best : -1f;
            Cache.Add(e);
        }
        // Names are sorted ignoring case, so the menu order does not depend on sector order.
        Cache.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        ModLog.Verbose("PoolRegistry: " + signs.Count + " pool sign(s), " + Cache.Count + " named, " + portals.Count + " portal(s) in the world (" + string.Join(", ", PortalPrefabs()) + ")");
    }

    /// <summary>Every instance of a prefab in the world, by walking the sector iterator to its
    /// end.</summary>
    private static List<ZDO> All(string prefab)
    {
        var list = new List<ZDO>();
        if (ZDOMan.instance == null) return list;
        int sector = 0, guard = 0;
        // The iterator appends to the list and returns true when done. The guard caps the walk at
        // 100001 passes, leaving whatever was gathered by then.
        for (; guard <= 100000; guard++)
            if (ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, list, ref sector)) break;
        return list;
    }

    /// <summary>Every loaded prefab that is a world portal. Discovered from the game rather than
    /// listed, because mods add their own portal prefabs.</summary>
    private static List<string> PortalPrefabs()
    {
        // Found once per session, and Tick resets it when a new session starts.
        if (_portalPrefabs != null) return _portalPrefabs;
        _portalPrefabs = new List<string>();
        if (ZNetScene.instance != null)
            foreach (var go in ZNetScene.instance.m_prefabs)
                if (go != null && go.GetComponent<TeleportWorld>() != null) _portalPrefabs.Add(go.name);
        return _portalPrefabs;
    }

    /// <summary>Server side: an admin picks the style for every pool in the world; an empty one
    /// clears it. Everyone else is refused. The value is a global key, so the game also writes it
    /// to every client.</summary>
    private static void OnSetWorldStyle(long sender, string style)
    {
        // Only the server acts, and it needs ZoneSystem to hold global keys.
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null) return;
        if (!SenderIsAdmin(sender))
        {
            ModLog.Warn("PoolRegistry: peer " + sender + " is not an admin - world water style '" + style + "' refused");
            return;
        }
        if (string.IsNullOrEmpty(style))
        {
            ZoneSystem.instance.RemoveGlobalKey(WorldKey);
            ModLog.Info("PoolRegistry: world water style cleared by peer " + sender + " (each player's config decides again)");
            return;
        }
        // Names match ignoring case, and anything outside WaterStyleOption leaves the key as it
        // was.
        if (!Enum.TryParse<WaterStyleOption>(style, true, out var parsed))
        {
            ModLog.Warn("PoolRegistry: unknown water style '" + style + "' refused");
            return;
        }
        // The style rides after a space in the same key that RemoveGlobalKey clears, always as the
        // lower-cased enum name whatever case the sender used.
        ZoneSystem.instance.SetGlobalKey("dtp_waterstyle " + parsed.ToString().ToLowerInvariant());
        ModLog.Info("PoolRegistry: world water style set to " + parsed + " by peer " + sender);
    }

    /// <summary>Whether a peer is an admin of the world. Anything that cannot be checked counts
    /// as not admin.</summary>
    private static bool SenderIsAdmin(long sender)
    {
        // Only the process hosting the session counts as admin by uid alone. A client's own uid
        // never reaches here from elsewhere.
        if (sender == ZNet.GetUID()) // own client on a listen or dedicated server: it is the host
        {
            bool host = ZNet.instance.IsServer();
            ModLog.Verbose("PoolRegistry: sender is this client's own uid, admin = " + host);
            return host;
        }
        var peer = ZNet.instance.GetPeer(sender);
        bool admin = false;
        string who = "?";
        // If any piece is missing, the peer is treated as not admin.
        if (peer != null && peer.m_rpc != null && MListContains != null && FAdminList != null)
        {
            // The admin list is matched against the host name of the peer's socket.
            who = peer.m_rpc.GetSocket().GetHostName();
            var result = MListContains.Invoke(ZNet.instance, new[] { FAdminList.GetValue(ZNet.instance), who });
            // A null or non-bool result counts as not admin.
            admin = result is bool b && b;
        }
        else ModLog.VerboseWarn("PoolRegistry: admin check not possible for peer " + sender + " (peer or game method missing) - treated as not admin");
        ModLog.Verbose("PoolRegistry: peer " + sender + " (" + who + ") admin: " + admin);
        return admin;
    }
}
