/*
 * Builds a list of named pool signs on the server, caches it, and sends it to clients over routed
 * RPCs. It also lets an admin set one world water style as a global key. Tick registers the three
 * handlers once for each ZRoutedRpc instance, and Request and SetWorldStyle send nothing until
 * that registration matches the current instance. On the server, OnListRequest rebuilds the cache
 * from all sign ZDOs at most every five seconds, pairs each named sign with its nearest portal,
 * and answers the peer that asked. On the client, OnList replaces Received and bumps Version, so
 * polling code can tell that a new answer arrived.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using WaterAndTarPools.Logging;

namespace WaterAndTarPools.Signs
{
    internal static class PoolRegistry
    {
        /// <summary>
        /// Routed RPCs are dispatched by name, so these strings must match on every peer.
        /// </summary>
        internal const string RpcListReq = "DTP_PoolListReq";
        internal const string RpcList = "DTP_PoolList";
        internal const string RpcSetWorldStyle = "DTP_SetWorldStyle";
        internal const string WorldKey = "dtp_waterstyle";
        /// <summary>
        /// A request more than 5 seconds after the last Build rebuilds the cache. If the cache was
        /// built at 10.0, a request at 14.9 reuses it and a request at 15.1 rebuilds it.
        /// </summary>
        private const float CacheSeconds = 5f;

        private static readonly List<Entry> Cache = new List<Entry>();
        /// <summary>
        /// Starting at -100 makes the first request rebuild, because unscaledTime minus -100 is
        /// already over 100.
        /// </summary>
        private static float _cacheAt = -100f;
        /// <summary>
        /// This is the instance the handlers were registered on. A new ZRoutedRpc from a fresh
        /// session fails the reference check and is registered again.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        /// <summary>
        /// Lazily filled portal prefab names; null means the scene has not been scanned yet.
        /// </summary>
        private static List<string> _portalPrefabs;

        /// <summary>
        /// Client side: the last list received, replaced whole on each answer, with Version
        /// counting the answers and RequestedAt holding the send time.
        /// </summary>
        internal static readonly List<Entry> Received = new List<Entry>();
        internal static int Version;
        internal static float RequestedAt = -100f;

        internal sealed class Entry
        {
            public string Id = "";
            public string Name = "";
            public string Style = "";
            public Vector3 Pos;
            public string Portal = "";
            public string Liquid = "";
            public float PortalDistance = -1f;   // -1: no portal within reach
        }

        /// <summary>registers the RPCs once, on the active instance (singleplayer / fresh session aware)</summary>
        internal static void Tick()
        {
            var z = ZRoutedRpc.instance;
            // Returning early on the same instance keeps each handler registered only once per
            // session.
            if (z == null || ReferenceEquals(z, _registeredOn)) return;
            _registeredOn = z;
            z.Register<ZPackage>(RpcListReq, OnListRequest);
            z.Register<ZPackage>(RpcList, OnList);
            z.Register<string>(RpcSetWorldStyle, OnSetWorldStyle);
            // On a new session the portal prefab list and the cache are reset, and the timestamp
            // is lowered so the next request rebuilds.
            _portalPrefabs = null;
            Cache.Clear();
            _cacheAt = -100f;
            ModLog.Verbose("PoolRegistry: RPCs registered for this session (" + (ZNet.instance != null && ZNet.instance.IsServer() ? "server" : "client") + ")");
        }

        /// <summary>client: ask the server for the named pools (the answer comes as PoolList)</summary>
        internal static int Request()
        {
            // Returns 0 until the handlers are registered on the current instance, so no request
            // goes out before OnList can receive the answer.
            if (ZRoutedRpc.instance == null || !ReferenceEquals(_registeredOn, ZRoutedRpc.instance)) return 0;
            RequestedAt = Time.unscaledTime;
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerId(), RpcListReq, new ZPackage());
            ModLog.Verbose("PoolRegistry: pool list requested from the server");
            return 1;
        }

        /// <summary>client (admin): the ONE world water style, applied on every peer, or "" to clear</summary>
        internal static int SetWorldStyle(string style)
        {
            if (ZRoutedRpc.instance == null || !ReferenceEquals(_registeredOn, ZRoutedRpc.instance)) return 0;
            // A null style is sent as "", which the server treats as clearing the world style.
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerId(), RpcSetWorldStyle, style ?? "");
            ModLog.Verbose("PoolRegistry: world water style " + style + " sent to the server");
            return 1;
        }

        private static long ServerId()
        {
            // On the server itself, or without ZNet, the target is this process's own UID, so the
            // call is routed back locally. A client without a server peer also falls back to its
            // own UID.
            if (ZNet.instance == null || ZNet.instance.IsServer()) return ZNet.GetUID();
            var server = ZNet.instance.GetServerPeer();
            return server != null ? server.m_uid : ZNet.GetUID();
        }

        private static void OnList(long sender, ZPackage pkg)
        {
            // The reader must follow the writer's order exactly: count, then Id, Name, Style, Pos,
            // Portal, PortalDistance and Liquid for each entry.
            Received.Clear();
            int n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
            {
                Received.Add(new Entry
                {
                    Id = pkg.ReadString(),
                    Name = pkg.ReadString(),
                    Style = pkg.ReadString(),
                    Pos = pkg.ReadVector3(),
                    Portal = pkg.ReadString(),
                    PortalDistance = pkg.ReadSingle(),
                    Liquid = pkg.ReadString()
                });
            }
            // Version changes even when the count stays the same, so readers notice a fresh
            // answer.
            Version++;
            ModLog.Verbose("PoolRegistry: " + n + " named pool(s) received from the server");
        }

        private static void OnListRequest(long sender, ZPackage req)
        {
            // Only the server answers; a client receiving this request ignores it.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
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
            // The answer goes only to the peer that asked.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcList, pkg);
            ModLog.Verbose("PoolRegistry: sent " + Cache.Count + " named pool(s) to peer " + sender);
        }

        private static void Build()
        {
            Cache.Clear();
            // The timestamp is taken at the start of the build.
            _cacheAt = Time.unscaledTime;
            List<ZDO> signs = All("DTP_PoolSign");
            var portals = new List<ZDO>();
            // Collects portals from every prefab that carries TeleportWorld.
            foreach (var pre in PortalPrefabs()) portals.AddRange(All(pre));
            foreach (var z in signs)
            {
                string name = z.GetString(PoolSign.KeyName, "");
                // Signs without a name are skipped, so only named pools are listed.
                if (string.IsNullOrEmpty(name)) continue;
                var entry = new Entry
                {
                    Id = PoolSign.KeyOf(z),
                    Name = name,
                    Style = z.GetString(PoolSign.KeyStyle, ""),
                    Pos = z.GetPosition(),
                    Liquid = z.GetString(PoolSign.KeyLiquid, "")
                };
                // Each sign scans all portals and keeps the tag of the closest one. With portals
                // at 3 m and 8 m it takes the 3 m tag and distance 3. With no portals, best stays
                // at MaxValue, the distance becomes -1 and Portal stays "".
                float best = float.MaxValue;
                foreach (var p in portals)
                {
                    float d = Vector3.Distance(entry.Pos, p.GetPosition());
                    if (d < best)
                    {
                        best = d;
                        entry.Portal = p.GetString(ZDOVars.s_tag, "");
                    }
                }
                entry.PortalDistance = best < float.MaxValue ? best : -1f;
                Cache.Add(entry);
            }
            // An ordinal, case-insensitive sort by name, so "alpha" and "Alpha" sort together.
            Cache.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            ModLog.Verbose("PoolRegistry: " + signs.Count + " pool sign(s), " + Cache.Count + " named, " + portals.Count + " portal(s) in the world (" + string.Join(", ", PortalPrefabs()) + ")");
        }

        private static List<ZDO> All(string prefab)
        {
            var list = new List<ZDO>();
            if (ZDOMan.instance == null) return list;
            int state = 0, guard = 0;
            // The call returns false while prefabs remain and advances state on each pass. The
            // guard caps the loop at 100000 passes.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, list, ref state))
            {
                if (++guard > 100000) break;
            }
            return list;
        }

        /// <summary>prefabs with TeleportWorld: the vanilla portal and any modded twin that portals enumerate too</summary>
        private static List<string> PortalPrefabs()
        {
            // The list is computed once per session, and Tick clears it. If ZNetScene is missing
            // on the first call, the empty list stays cached until the next Tick.
            if (_portalPrefabs != null) return _portalPrefabs;
            _portalPrefabs = new List<string>();
            if (ZNetScene.instance != null)
            {
                foreach (var go in ZNetScene.instance.m_prefabs)
                {
                    if (go != null && go.GetComponent<TeleportWorld>() != null) _portalPrefabs.Add(go.name);
                }
            }
            return _portalPrefabs;
        }

        /// <summary>
        /// Reflection handles for ZNet's private admin lookup. If either one is null, SenderIsAdmin
        /// answers false.
        /// </summary>
        private static readonly MethodInfo MListContains = AccessTools.Method(typeof(ZNet), "ListContainsId");
        private static readonly FieldInfo FAdminList = AccessTools.Field(typeof(ZNet), "m_adminList");

        private static void OnSetWorldStyle(long sender, string style)
        {
            // Only the server applies the style, and it needs ZoneSystem for global keys.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null) return;
            if (!SenderIsAdmin(sender))
            {
                ModLog.Warn("PoolRegistry: peer " + sender + " is not an admin - world water style '" + style + "' refused");
                return;
            }
            // An empty style removes the key instead of setting it.
            if (string.IsNullOrEmpty(style))
            {
                ZoneSystem.instance.RemoveGlobalKey(WorldKey);
                ModLog.Info("PoolRegistry: world water style cleared by peer " + sender + " (each player's config decides again)");
                return;
            }
            // The style parses case-insensitively and is stored as the key plus a space plus the
            // lowercased option name, for example "dtp_waterstyle x" for option X.
            if (!Enum.TryParse(style, true, out DrainTarPit.WaterStyleOption opt))
            {
                ModLog.Warn("PoolRegistry: unknown water style '" + style + "' refused");
                return;
            }
            ZoneSystem.instance.SetGlobalKey(WorldKey + " " + opt.ToString().ToLowerInvariant());
            ModLog.Info("PoolRegistry: world water style set to " + opt + " by peer " + sender);
        }

        /// <summary>vanilla ZNet.IsAdmin is visible only on the player's own client; here we read the list (ZNet.ListContainsId is private)</summary>
        private static bool SenderIsAdmin(long sender)
        {
            // A call from this process's own UID counts as admin only when this process is the
            // server.
            if (sender == ZNet.GetUID()) return ZNet.instance.IsServer();
            var peer = ZNet.instance.GetPeer(sender);
            int isAdmin = 0;
            string ident = "?";
            if (peer != null && peer.m_rpc != null && MListContains != null && FAdminList != null)
            {
                // The peer's socket host name is the identifier checked against the admin list.
                ident = peer.m_rpc.GetSocket().GetHostName();
                object r = MListContains.Invoke(ZNet.instance, new object[] { FAdminList.GetValue(ZNet.instance), ident });
                // Any result other than a boolean true counts as not admin.
                isAdmin = (r is bool b && b) ? 1 : 0;
            }
            else
            {
                ModLog.VerboseWarn("PoolRegistry: admin check not possible for peer " + sender + " (peer or game method missing) - treated as not admin");
            }
            ModLog.Verbose("PoolRegistry: peer " + sender + " (" + ident + ") admin: " + isAdmin);
            return isAdmin == 1;
        }
    }
}
