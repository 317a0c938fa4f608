/*
 * Keeps a catalogue of named pool signs for the pool menu and exchanges it over three routed RPCs.
 * Tick registers the handlers once per ZRoutedRpc instance and resets the per-session caches. A
 * client calls Request, the server's OnListRequest builds or reuses a cached list, and OnList on
 * the client stores it in Received and bumps Version. SetWorldStyle carries an admin's choice to
 * OnSetWorldStyle, which verifies the sender through ZNet's admin list before changing the global
 * key. Request and SetWorldStyle do nothing until Tick has registered on the current instance.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using DrainTarPit;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;
using WaterAndTarPools.Core;

namespace WaterAndTarPools.Signs
{
    /// <summary>
    /// Pool catalogue for the player menu: the server collects the named pool signs (water or tar) and every teleport portal,
    /// computes each pool's nearest portal distance, and on request sends the list to the asking client via RPC. One more RPC
    /// lets an admin change the WORLD water style (a server-side global key).
    /// </summary>
    internal static class PoolRegistry
    {
        /// <summary>
        /// These names must be identical on client and server, since routed RPCs are matched by
        /// name.
        /// </summary>
        internal const string RpcListReq     = "DTP_PoolListReq";
        internal const string RpcList        = "DTP_PoolList";
        internal const string RpcSetWorldStyle = "DTP_SetWorldStyle";
        /// <summary>The world-wide water style global key.</summary>
        internal const string WorldKey       = "dtp_waterstyle";
        /// <summary>
        /// A server list younger than this is reused for further requests instead of rescanning
        /// every ZDO.
        /// </summary>
        private const float  CacheSeconds = 5f;

        /// <summary>
        /// One pool row; PortalDistance stays -1 when the world has no portal, and Portal is the
        /// nearest portal's tag, which may be empty.
        /// </summary>
        internal sealed class Entry
        {
            public string   Id = "";
            public string   Name = "";
            public string   Style = "";
            public Vector3  Pos;
            public string   Portal = "";
            public float    PortalDistance = -1f;
            public string   Liquid = "";
        }

        /// <summary>
        /// The ZRoutedRpc instance the handlers were registered on; a different instance means a
        /// new session that needs fresh registration.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        private static readonly List<Entry> Cache = new List<Entry>();
        /// <summary>
        /// Starts far in the past so the first request always builds the list.
        /// </summary>
        private static float _cacheAt = -100f;
        private static List<string> _portalPrefabs;

        /// <summary>The named pools on the server as this client last received them.</summary>
        internal static readonly List<Entry> Received = new List<Entry>();

        /// <summary>Bumps when <see cref="Received"/> changes, so the menu page redraws.</summary>
        internal static int Version;
        /// <summary>
        /// Starts far in the past so the menu's Waiting is false until a request has actually been
        /// sent.
        /// </summary>
        internal static float RequestedAt = -100f;

        internal static void Tick()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // Called repeatedly; it does work only when a new RPC instance has appeared, so each
            // handler is registered once per session.
            if (rpc == null || rpc == _registeredOn)
            {
                if (RuleLog.IsOn()) { ModLog.Every("Entry.Tick:49", 2, $"Entry.Tick: returns (line 49) - when rpc == null || rpc == _registeredOn: rpc={rpc}, _registeredOn={_registeredOn}"); }
                return;
            }
            _registeredOn = rpc;
            rpc.Register<ZPackage>(RpcListReq, OnListRequest);
            rpc.Register<ZPackage>(RpcList, OnList);
            rpc.Register<string>(RpcSetWorldStyle, OnSetWorldStyle);
            // A new session can load different prefabs and a different world, so the portal prefab
            // list and the pool cache are dropped.
            _portalPrefabs = null;
            Cache.Clear();
            _cacheAt = -100f;
            ModLog.Verbose("PoolRegistry: RPCs registered for this session (" + (ZNet.instance != null && ZNet.instance.IsServer() ? "server" : "client") + ")");
        }

        /// <summary>
        /// Asks the server for its current named-pool list: wired to the "Pools" K-menu tab. Returns 1 when the request went
        /// out, 0 when the RPCs are not registered yet.
        /// </summary>
        internal static int Request()
        {
            // Returns 0 until Tick has registered on the current instance, so no request goes out
            // before this client can receive the reply.
            if (ZRoutedRpc.instance == null || _registeredOn != ZRoutedRpc.instance) { if (RuleLog.IsOn()) { ModLog.Verbose("Entry.Request: returns 0 (line 62) - when ZRoutedRpc.instance == null || _registeredOn != ZRoutedRpc.instance: ZRoutedRpc.instance=" + ZRoutedRpc.instance + $", _registeredOn={_registeredOn}"); } return 0; }
            RequestedAt = Time.unscaledTime;
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerId(), RpcListReq, new ZPackage());
            ModLog.Verbose($"PoolRegistry.Request: pool list requested from the server (peer {ServerId()}), returns 1");
            return 1;
        }

        /// <summary>Asks the server to set the world water style; it re-checks the sender's admin flag (refuses with a warning otherwise).</summary>
        internal static int SetWorldStyle(string style)
        {
            if (ZRoutedRpc.instance == null || _registeredOn != ZRoutedRpc.instance) { if (RuleLog.IsOn()) { ModLog.Verbose("Entry.SetWorldStyle: returns 0 (line 72) - inputs (style=" + style + ")"); } return 0; }
            // A null style is sent as an empty string, which the server treats as clearing the
            // world style.
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerId(), RpcSetWorldStyle, style ?? "");
            ModLog.Verbose("PoolRegistry: world water style " + style + " sent to the server");
            return 1;
        }

        private static long ServerId()
        {
            if (RuleLog.IsOn()) { ModLog.Verbose($"PoolRegistry.ServerId: ZNet present={ZNet.instance != null}"); }
            long result;

            // On the server, or with no network at all, the target is this machine's own UID, so
            // the RPC reaches the local handler.
            if (ZNet.instance == null || ZNet.instance.IsServer()) { result = ZNet.GetUID(); if (RuleLog.IsOn()) { ModLog.Verbose($"Entry.ServerId: returns {result} (line 82)"); } return result; }
            ZNetPeer serverPeer = ZNet.instance.GetServerPeer();
            // Without a server peer it falls back to the local UID.
            result = serverPeer != null ? serverPeer.m_uid : ZNet.GetUID();
            if (RuleLog.IsOn()) { ModLog.Verbose($"Entry.ServerId: returns {result} (line 84)"); }
            return result;
        }

        // -------------------------------------------------------------- client side: read what the server sent

        private static void OnList(long sender, ZPackage pkg)
        {
            // The reads must follow the exact order OnListRequest writes: count, then Id, Name,
            // Style, Pos, Portal, PortalDistance, Liquid for each pool. Version rises even for an
            // empty list, which ends the menu's waiting state.
            Received.Clear();
            int n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
            {
                Received.Add(new Entry
                {
                    Id = pkg.ReadString(), Name = pkg.ReadString(), Style = pkg.ReadString(), Pos = pkg.ReadVector3(),
                    Portal = pkg.ReadString(), PortalDistance = pkg.ReadSingle(), Liquid = pkg.ReadString(),
                });
            }
            Version++;
            ModLog.Verbose("PoolRegistry: " + n + " named pool(s) received from the server");
        }

        // -------------------------------------------------------------- server side: answer a request

        private static void OnListRequest(long sender, ZPackage req)
        {
            // Only the server answers; the list is rebuilt when the cache is more than 5 s old,
            // e.g. built at 20 s, requests up to 25 s reuse it.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) { if (RuleLog.IsOn()) { ModLog.Verbose($"Entry.OnListRequest: returns (line 100) - inputs (sender={sender}, req={req})"); } return; }
            if (Time.unscaledTime - _cacheAt > CacheSeconds) { Build(); }

            var pkg = new ZPackage();
            pkg.Write(Cache.Count);
            foreach (Entry e in Cache)
            {
                pkg.Write(e.Id); pkg.Write(e.Name); pkg.Write(e.Style);
                pkg.Write(e.Pos); pkg.Write(e.Portal); pkg.Write(e.PortalDistance); pkg.Write(e.Liquid);
            }
            // The reply goes back only to the peer that asked.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcList, pkg);
            ModLog.Verbose("PoolRegistry: sent " + Cache.Count + " named pool(s) to peer " + sender);
        }

        /// <summary>
        /// Scans all pool sign ZDOs and all portal ZDOs and keeps only signs that have a name.
        /// </summary>
        private static void Build()
        {
            Cache.Clear();
            _cacheAt = Time.unscaledTime;

            List<ZDO> signs = All("DTP_PoolSign");
            var portals = new List<ZDO>();
            foreach (string prefab in PortalPrefabs()) { portals.AddRange(All(prefab)); }

            foreach (ZDO zdo in signs)
            {
                string name = zdo.GetString("DTP_signName", "");
                if (string.IsNullOrEmpty(name)) { continue; } // pools without a name are not interesting here

                var entry = new Entry
                {
                    Id = PoolSign.KeyOf(zdo),
                    Name = name,
                    Style = zdo.GetString("DTP_signStyle", ""),
                    Pos = zdo.GetPosition(),
                    Liquid = zdo.GetString("DTP_signLiquid", ""),
                };

                // Linear scan over every portal per sign, keeping the closest portal's distance
                // and tag; with no portals best stays at MaxValue and is stored as -1.
                float best = float.MaxValue;
                foreach (ZDO p in portals)
                {
                    float d = Vector3.Distance(entry.Pos, p.GetPosition());
                    if (d < best) { best = d; entry.Portal = p.GetString(ZDOVars.s_tag, ""); }
                }
                entry.PortalDistance = best < float.MaxValue ? best : -1f;

                Cache.Add(entry);
            }
            // Sorted by name, ignoring case and using ordinal comparison, so the order does not
            // depend on the culture.
            Cache.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

            ModLog.Verbose("PoolRegistry: " + signs.Count + " pool sign(s), " + Cache.Count + " named, " + portals.Count + " portal(s) in the world (" + string.Join(", ", PortalPrefabs()) + ")");
        }

        private static List<ZDO> All(string prefab)
        {
            if (RuleLog.IsOn()) { ModLog.Every("Entry.All", 2, "Entry.All(prefab=" + prefab + ")"); }
            var list = new List<ZDO>();
            if (ZDOMan.instance == null) { if (RuleLog.IsOn()) { ModLog.Every("Entry.All:139", 2, $"Entry.All: returns {list} (line 139)"); } return list; }
            int from = 0;
            // The iterative ZDOMan call fills the list in chunks and returns true when done; the
            // guard caps it at 100001 calls.
            for (int guard = 0; guard <= 100000; guard++)
            {
                if (ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, list, ref from)) { break; }
            }
            if (RuleLog.IsOn()) { ModLog.Every("Entry.All:142", 2, $"Entry.All: returns {list} (line 142)"); }
            return list;
        }

        /// <summary>Prefabs that carry a TeleportWorld component, found by scanning the scene's prefabs once; a mod portal
        /// counts as well.</summary>
        private static List<string> PortalPrefabs()
        {
            // Computed once per session and cached; if the scene is not loaded yet, the empty list
            // is cached as well until Tick resets it.
            if (RuleLog.IsOn()) { ModLog.Every("Entry.PortalPrefabs", 2, $"PoolRegistry.PortalPrefabs: cached={_portalPrefabs != null}"); }
            if (_portalPrefabs != null) { if (RuleLog.IsOn()) { ModLog.Every("Entry.PortalPrefabs:149", 2, $"Entry.PortalPrefabs: returns {_portalPrefabs} (line 149)"); } return _portalPrefabs; }
            _portalPrefabs = new List<string>();
            if (ZNetScene.instance != null)
            {
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    // Any prefab with a TeleportWorld component counts, so portals added by other
                    // mods are included.
                    if (prefab != null && prefab.GetComponent<TeleportWorld>() != null) { _portalPrefabs.Add(prefab.name); }
                }
            }
            if (RuleLog.IsOn()) { ModLog.Every("Entry.PortalPrefabs:154", 2, $"Entry.PortalPrefabs: returns {_portalPrefabs} (line 154)"); }
            return _portalPrefabs;
        }

        // -------------------------------------------------------------- server side: change the world water style

        /// <summary>
        /// Server side of the menu's world style: removes the global key for "use the config", otherwise sets it with the
        /// style's name. Admin only: the menu hides the choice from everyone else, and this re-checks regardless. A style name
        /// that is not a known water style is refused with a warning.
        /// </summary>
        private static void OnSetWorldStyle(long sender, string style)
        {
            // Only the server applies the change, and only once the zone system exists to hold
            // global keys.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null) { if (RuleLog.IsOn()) { ModLog.Verbose("Entry.OnSetWorldStyle: returns (line 159) - inputs (sender=" + sender + ", style=" + style + ")"); } return; }
            // The menu hides this choice from non-admins, but the RPC can come from any peer, so
            // the admin check is repeated here.
            if (!SenderIsAdmin(sender)) { ModLog.Warn("PoolRegistry: peer " + sender + " is not an admin - world water style '" + style + "' refused"); return; }

            if (string.IsNullOrEmpty(style))
            {
                ZoneSystem.instance.RemoveGlobalKey(WorldKey);
                ModLog.Info("PoolRegistry: world water style cleared by peer " + sender + " (each player's config decides again)");
                return;
            }
            // Parsing ignores case; names that do not parse are refused with a warning and leave
            // the key unchanged.
            if (!Enum.TryParse(style, true, out WaterStyleOption parsed)) { ModLog.Warn("PoolRegistry: unknown water style '" + style + "' refused"); return; }

            // The global key is WorldKey followed by a space and the lowercased style name.
            string key = "dtp_waterstyle " + parsed.ToString().ToLowerInvariant();
            ZoneSystem.instance.SetGlobalKey(key);
            ModLog.Info("PoolRegistry: world water style set to " + parsed + " by peer " + sender);
        }

        private static bool SenderIsAdmin(long sender)
        {
            // A request from this machine's own UID counts as admin only when this machine is the
            // server.
            if (sender == ZNet.GetUID()) { bool result1 = ZNet.instance.IsServer(); if (RuleLog.IsOn()) { ModLog.Verbose($"Entry.SenderIsAdmin: returns {result1} (line 179)"); } return result1; }
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            int admin = 0;
            string host = "?";
            // The admin list and its lookup method are private members of ZNet reached by
            // reflection; if either was not found, or the peer or its RPC is missing, the sender
            // is treated as not admin.
            if (peer != null && peer.m_rpc != null && MListContains != null && FAdminList != null)
            {
                host = peer.m_rpc.GetSocket().GetHostName();
                // The peer's socket host name is looked up in the admin list.
                if (MListContains.Invoke(ZNet.instance, new object[] { FAdminList.GetValue(ZNet.instance), host }) is bool b && b) { admin = 1; }
            }
            else if (RuleLog.IsOn()) { ModLog.Warn("PoolRegistry: admin check not possible for peer " + sender + " (peer or game method missing) - treated as not admin"); }
            ModLog.Verbose("PoolRegistry: peer " + sender + " (" + host + ") admin: " + admin);
            return admin == 1;
        }

        /// <summary>
        /// Resolved once, when the class is first used; they stay null if ZNet has no member of
        /// that name.
        /// </summary>
        private static readonly MethodInfo  MListContains = AccessTools.Method(typeof(ZNet), "ListContainsId");
        private static readonly FieldInfo   FAdminList    = AccessTools.Field(typeof(ZNet), "m_adminList");
    }
}
