// The hub's Pools tab: the server's list of named pools, the admin's world water
// style and the player's own style per pool.
using System.IO;
using System.Linq;
using KydlCore.Features.Hub.Contracts;
using KydlCore.Ui;
using UnityEngine;
using WaterAndTarPools.Signs;
using Xunit;

namespace WaterAndTarPools.Tests
{
    public class HubTests
    {
        // Two pump water pools with a named sign each (Alpha at x 9, Beta at x -9), and a third
        // pool (at z -13) with a nameless sign: one sign per pool.
        private static void TwoNamedPools(Game g)
        {
            g.Run("dig 10 0 4 2", "dig -10 0 4 2", "dig 0 -14 3 2",
                "at 7 40 0", "aim 10 38 0", "pump water 10", "wait 6",
                "at -7 40 0", "aim -10 38 0", "pump water 10", "wait 6",
                "at 0 40 -11", "aim 0 38 -14", "pump water 4", "wait 3",
                "at 0 40 -6", "aim 2 40 -10", "build DTP_PoolSign",
                "at 10 40 8", "aim 12 40 4", "build DTP_PoolSign", "use", "type Name Alpha", "click Save",
                "at -10 40 8", "aim -12 40 4", "build DTP_PoolSign", "use", "type Name Beta", "click Save",
                "wait 2");
        }

        // The material a water pool near (x, z) is drawn with.
        private static string Look(float x, float z)
        {
            var at = new Vector3(x, 40f, z);
            var pool = Object.FindObjectsByType<LiquidVolume>(FindObjectsSortMode.None)
                .OrderBy(v => (v.transform.position - at).sqrMagnitude).First();
            return pool.GetComponent<MeshRenderer>().sharedMaterial.name;
        }

        private static string WorldKey()
        {
            return ZoneSystem.instance.GetGlobalKey(PoolRegistry.WorldKey, out string v) ? v : null;
        }

        [Fact]
        public void PoolsTab_ListsTheNamedPoolsWithTheirClosestPortal()
        {
            using (var g = new Game())
            {
                TwoNamedPools(g);
                var page = g.Run("hub Pools");
                Assert.Contains("2 pool(s)\n[Refresh]", page);
                // Sorted by name; the nameless sign's pool is not listed.
                Assert.Contains("Alpha</color> | Position 12, 4 (height 40) | No portal in this world | [Default (Game water) ▾]\n"
                    + "<color=#FFFFFF>Beta</color> | Position -12, 4 (height 40) | No portal in this world | [Default (Game water) ▾]", page);
                Assert.Equal(2, page.Split('\n').Count(l => l.Contains(" (height ")));

                // A portal built later shows after Refresh once the server's 5 s list has aged.
                g.Run("at -18 40 4", "aim -20 40 4", "build portal_wood");
                Player.m_localPlayer.LastPlaced.GetComponent<TeleportWorld>().SetText("Home");
                page = g.Run("wait 6", "click Refresh");
                Assert.Contains("Alpha</color> | Position 12, 4 (height 40) | Closest portal: Home (32 m)", page);
                Assert.Contains("Beta</color> | Position -12, 4 (height 40) | Closest portal: Home (8 m)", page);

                // A client sees "Asking the server..." until the first list arrives (a machine that
                // is its own server has the answer before the page is built) and, with no answer,
                // the empty-list note after 10 s.
                PoolRegistry.Received.Clear();
                PoolRegistry.Version = 0;
                PoolRegistry.RequestedAt = Time.unscaledTime;
                var tab = KyHub.Shown;
                tab.Refresh();
                Assert.Contains("0 pool(s)\n[Refresh]\nPools with a named pool sign, anywhere in the world. Your style choice is only on your screen.\nAsking the server...", UiTree.Describe(tab.View));
                g.Run("wait 11");
                Assert.Contains("No pool has a named sign yet.", UiTree.Describe(tab.View));
            }
        }

        [Fact]
        public void WorldStyle_AnAdminSetsTheKeyAndANonAdminIsRefused()
        {
            using (var g = new Game())
            {
                g.Run("dig 10 0 4 2", "at 7 40 0", "aim 10 38 0", "pump water 4", "wait 3", "hub pools");
                var said = g.Run("choose All pools Tropical", "wait 1.5");
                Assert.Contains("PoolRegistry: world water style set to Tropical by peer", said);
                Assert.Equal("tropical", WorldKey());
                Assert.Contains("All pools | [Tropical ▾]", said);
                Assert.Equal("DTP_Water_Tropical", Look(9, 0));

                g.Run("choose All pools Not set", "wait 1.5");
                Assert.Null(WorldKey());
                Assert.Equal("DTP_WaterVanilla", Look(9, 0));

                // Remote peers: the server checks the sender's host name on the admin list.
                var guest = StandInWorld.AddRemotePeer("guest", Vector3.zero, false);
                var admin = StandInWorld.AddRemotePeer("boss", Vector3.zero, true);
                ZRoutedRpc.instance.InvokeAsPeer(guest.m_uid, PoolRegistry.RpcSetWorldStyle, "Lake");
                Assert.Contains("[Warning:WaterAndTarPools] PoolRegistry: peer " + guest.m_uid + " is not an admin - world water style 'Lake' refused", g.Log);
                Assert.Null(WorldKey());
                ZRoutedRpc.instance.InvokeAsPeer(admin.m_uid, PoolRegistry.RpcSetWorldStyle, "Purple");
                Assert.Contains("PoolRegistry: unknown water style 'Purple' refused", g.Log);
                Assert.Null(WorldKey());
                ZRoutedRpc.instance.InvokeAsPeer(admin.m_uid, PoolRegistry.RpcSetWorldStyle, "lake");
                Assert.Equal("lake", WorldKey());
                g.Run("wait 1.5");
                Assert.Equal("DTP_Water_Lake", Look(9, 0));
            }
        }

        // The stand-in world's personal styles file, written with the given lines.
        private static string StylesFile(Game g, params string[] lines)
        {
            var dir = Path.Combine(g.ConfigDir, "WaterAndTarPools.PoolStyles");
            var file = Path.Combine(dir, "StandIn_" + ZNet.World.m_uid + ".txt");
            Directory.CreateDirectory(dir);
            File.WriteAllLines(file, lines);
            return file;
        }

        [Fact]
        public void MyStyle_IsWrittenPerWorldAndReadBack()
        {
            using (var g = new Game())
            {
                // A file left from an earlier visit: Beta's choice, a line without '=' and an
                // unknown style (both skipped).
                var file = StylesFile(g, "p-12.0_40.0_4.0=Tropical", "junk", "p0.0_0.0_0.0=Purple");

                TwoNamedPools(g);
                var page = g.Run("hub pools");
                Assert.Contains("Beta</color> | Position -12, 4 (height 40) | No portal in this world | [Tropical ▾]", page);
                Assert.Equal("DTP_Water_Tropical", Look(-9, 0));

                page = g.Run("choose Alpha Lake", "wait 1");
                Assert.Contains("Alpha</color> | Position 12, 4 (height 40) | No portal in this world | [Lake ▾]", page);
                Assert.Equal(new[] { "p-12.0_40.0_4.0=Tropical", "p12.0_40.0_4.0=Lake" }, File.ReadAllLines(file).OrderBy(l => l).ToArray());
                Assert.Equal("DTP_Water_Lake", Look(9, 0));
                Assert.Equal("DTP_Water_Tropical", Look(-9, 0));
                Assert.Equal("DTP_WaterVanilla", Look(0, -13));

                page = g.Run("choose Alpha Default (Game water)", "wait 1");
                Assert.Contains("Alpha</color> | Position 12, 4 (height 40) | No portal in this world | [Default (Game water) ▾]", page);
                Assert.Equal(new[] { "p-12.0_40.0_4.0=Tropical" }, File.ReadAllLines(file));
                Assert.Equal("DTP_WaterVanilla", Look(9, 0));
            }
        }

        // Styles kept while the file could not be read are not lost by the next choice.
        [Fact]
        public void MyStyle_FileInUseAtFirstRead_KeepsItsLines()
        {
            using (var g = new Game())
            {
                var file = StylesFile(g, "p-12.0_40.0_4.0=Tropical");
                using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    TwoNamedPools(g);
                    Assert.Contains("Beta</color> | Position -12, 4 (height 40) | No portal in this world | [Default (Game water) ▾]", g.Run("hub pools"));
                    Assert.Contains("PoolStyles: could not read " + file, g.Log);
                }
                g.Run("choose Alpha Lake", "wait 1");
                Assert.Equal(new[] { "p-12.0_40.0_4.0=Tropical", "p12.0_40.0_4.0=Lake" }, File.ReadAllLines(file).OrderBy(l => l).ToArray());
            }
        }

        // The server's list goes to a remote asker as one package that the client side reads back
        // field by field.
        [Fact]
        public void PoolList_PackageRoundTrip()
        {
            using (var g = new Game())
            {
                var sign = ZDOMan.instance.CreateNewZDO(new Vector3(3f, 41f, 5f), "DTP_PoolSign".GetStableHashCode());
                sign.Set(PoolSign.KeyName, "Pit");
                sign.Set(PoolSign.KeyStyle, "size=2");
                sign.Set(PoolSign.KeyId, "p3.0_41.0_5.0");
                sign.Set(PoolSign.KeyLiquid, "tar");
                ZDOMan.instance.CreateNewZDO(new Vector3(3f, 41f, 9f), "portal_wood".GetStableHashCode()).Set(ZDOVars.s_tag, "Gate");

                var peer = StandInWorld.AddRemotePeer("friend", Vector3.zero, false);
                ZRoutedRpc.instance.InvokeAsPeer(peer.m_uid, PoolRegistry.RpcListReq, new ZPackage());
                var reply = ZRoutedRpc.instance.StandInSent.Last();
                Assert.Equal(PoolRegistry.RpcList, reply.Method);
                Assert.Equal(peer.m_uid, reply.Target);

                int before = PoolRegistry.Version;
                ZRoutedRpc.instance.InvokeAsPeer(ZNet.GetUID(), PoolRegistry.RpcList, reply.Args[0]);
                Assert.Equal(before + 1, PoolRegistry.Version);
                var e = Assert.Single(PoolRegistry.Received);
                Assert.Equal(("p3.0_41.0_5.0", "Pit", "size=2", new Vector3(3f, 41f, 5f), "Gate", 4f, "tar"),
                    (e.Id, e.Name, e.Style, e.Pos, e.Portal, e.PortalDistance, e.Liquid));
            }
        }
    }
}
