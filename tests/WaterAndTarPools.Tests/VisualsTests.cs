// Pool water look and styles, the pool mesh fix and the water colour DrainTarPit asks
// for, on a water pump pool made through the host; and the WaterLook preset rules.
using System;
using System.IO;
using System.Linq;
using DrainTarPit;
using DrainTarPit.Building;
using DrainTarPit.Drain;
using UnityEngine;
using WaterAndTarPools.Signs;
using WaterAndTarPools.Visuals;
using Xunit;

namespace WaterAndTarPools.Tests
{
    /// <summary>
    /// Each test builds its own Game. The helpers make a pumped pool, read its material, place a
    /// named sign, create bare pump pieces and pour one stroke.
    /// </summary>
    public class VisualsTests
    {
        // The player pumps a water pool into a bowl at (10, 0).
        private static LiquidVolume PumpPool(Game g)
        {
            g.Run("dig 10 0 4 2", "at 6 40 0", "aim 10 38 0", "pump water 10", "wait 10");
            // Single fails the test unless exactly one water pump pool exists after pumping.
            return TarPits.All.Single(v => v != null && v.m_liquidType == LiquidType.Water && TarPits.IsPumpPool(v));
        }

        private static Material Look(LiquidVolume v)
        {
            // Reads the shared material, whose name tells which style is drawn.
            return v.GetComponent<Renderer>().sharedMaterial;
        }

        // A pool sign on the pool at (10, 0), saved with a name as the sign menu's Save does.
        private static PoolSign NamedSign(Game g, string name)
        {
            // From (6, 40, 0), aiming at (13, 39, 3) puts the sign on the same bowl.
            Assert.Contains("placed DTP_PoolSign", g.Run("at 6 40 0", "aim 13 39 3", "build DTP_PoolSign"));
            var sign = Player.m_localPlayer.LastPlaced.GetComponent<PoolSign>();
            // Calls Save directly with a default style, as the menu's Save would. The wait lets
            // the pool pick up the sign.
            sign.Save(name, new SignStyle());
            g.Run("wait 3");
            return sign;
        }

        [Fact]
        public void WaterStyle_RedrawsPools_WithTheStyleMaterial_PersonalThenWorldFirst()
        {
            using (var g = new Game())
            {
                var pool = PumpPool(g);
                Assert.Equal("DTP_WaterVanilla", Look(pool).name);
                Assert.Contains("using a copy of the game's ocean material 'water'", g.Log);
                Assert.Contains("WaterLook: 7 values from the built-in look applied", g.Log);
                // The built-in look gives each of the four _depth entries 0.15.
                Assert.Equal(new[] { 0.15f, 0.15f, 0.15f, 0.15f }, Look(pool).GetFloatArray("_depth"));
                // WaterDepthLook feeds the first _depth entry. Turning visuals off puts back the
                // built-in 0.15.
                g.Run("set Visuals/WaterDepthLook=0.4", "wait 1");
                Assert.Equal(0.4f, Look(pool).GetFloatArray("_depth")[0]);
                g.Run("set General/Enable Visuals=false", "wait 1");
                Assert.Equal(0.15f, Look(pool).GetFloatArray("_depth")[0]);

                var said = g.Run("set Visuals/WaterStyle=Tropical", "wait 1");
                Assert.Contains("water style Tropical loaded (material 'DTP_Water_Tropical'", said);
                Assert.Equal("DTP_Water_Tropical", Look(pool).name);

                // The world style beats the setting; the sign's personal style beats both.
                ZoneSystem.instance.SetGlobalKey("dtp_waterstyle lake");
                // Here the world key already names lake, so the sign's own style is what must win
                // next.
                var sign = NamedSign(g, "Pond");
                // Ashlands set as this player's style for the sign beats both the world key and
                // the setting. Clearing it falls back to the world's Lake, not to the Tropical
                // setting.
                PoolStyles.SetMine(sign.Id, WaterStyleOption.Ashlands);
                g.Run("wait 1");
                Assert.Equal("DTP_Water_Ashlands", Look(pool).name);
                PoolStyles.SetMine(sign.Id, null);
                g.Run("wait 1");
                Assert.Equal("DTP_Water_Lake", Look(pool).name);
            }
        }

        [Fact]
        public void WaterLook_AppliesTheFileLineByLine_SkippingBadLines()
        {
            using (var g = new Game())
            {
                // A fresh material on the water shader, so only the file's lines change it.
                var m = new Material(Shader.Find("Custom/Water"));
                File.WriteAllText(WaterLook.Path, string.Join("\n",
                    "# a saved look", "",
                    "  color _SurfaceColor 0.9 0.1 0.1 1",
                    "float _Refraction 0,5",             // comma decimal: skipped
                    "color _Absorption 0.3 0.1",         // too few numbers: skipped
                    "float _NoSuch 1",                   // not on the shader: skipped
                    "queue",                             // no value: skipped
                    "float   _Glossiness   0.5",
                    "vector _WaveSpeed 1 2 3 4",
                    "tiling _NormalTex 2 3 0.5 0.25",
                    "keyword _FOAM_ON",
                    "queue 3001.7",
                    "depth 1.4"));
                // Seven lines apply: surface colour, glossiness, wave speed, tiling, the keyword,
                // queue and depth. Comments, blank lines and the five bad lines are not counted.
                // Leading and repeated spaces are accepted.
                Assert.Equal(7, WaterLook.Apply(m));
                Assert.Contains("WaterLook: 7 values from " + WaterLook.Path + " applied", g.Log);
                Assert.Equal(new Color(0.9f, 0.1f, 0.1f, 1f), m.GetColor("_SurfaceColor"));
                // The skipped lines leave the shader defaults in place.
                Assert.Equal(0.3f, m.GetFloat("_Refraction"));
                Assert.Equal(new Color(0.35f, 0.12f, 0.06f, 1f), m.GetColor("_Absorption"));
                Assert.False(m.HasProperty("_NoSuch"));
                Assert.Equal(0.5f, m.GetFloat("_Glossiness"));
                Assert.Equal(new Vector4(1, 2, 3, 4), m.GetVector("_WaveSpeed"));
                Assert.Equal(new Vector2(2, 3), m.GetTextureScale("_NormalTex"));
                Assert.Equal(new Vector2(0.5f, 0.25f), m.GetTextureOffset("_NormalTex"));
                Assert.True(m.IsKeywordEnabled("_FOAM_ON"));
                // The queue value 3001.7 is truncated to 3001.
                Assert.Equal(3001, m.renderQueue);
                // The depth line is counted, yet the setting reads 1, so 1.4 is held to 1.
                Assert.Equal(1f, ModSettings.WaterDepthLook.Value);
            }
        }

        [Fact]
        public void PoolMeshFix_PutsADryPointBesideTheWaterAtTheWaterLevel()
        {
            using (var g = new Game())
            {
                var pool = PumpPool(g);
                var d = TarPits.Depths(pool);
                var h = TarPits.Heights(pool);
                int w = pool.m_width, n1 = w + 1;
                // A dry point whose neighbour holds deep water lower than the point's ground.
                int dry = Enumerable.Range(n1, d.Count - 2 * n1).First(i => d[i] == 0f && i % n1 > 0 && i % n1 < w
                    && new[] { i - 1, i + 1, i - n1, i + n1 }.Any(j => d[j] >= 0.1f && h[j] + d[j] < h[i]));
                // Reads the drawn height of the chosen dry point from the current mesh.
                Func<float> drawn = () => pool.GetComponent<MeshFilter>().sharedMesh.vertices[dry].y;
                // The grid has n1 x n1 points, so Take(n1 * n1) covers the grid vertices. The
                // chosen dry point lies in the interior, so its four neighbours are all in range.
                float lowest = h.Take(n1 * n1).Min();
                // Counts grid vertices sunk more than 0.5 m below the lowest ground, the ones the
                // fix pushes out of sight.
                Func<int> hidden = () => pool.GetComponent<MeshFilter>().sharedMesh.vertices.Take(n1 * n1).Count(p => p.y < lowest - 0.5f);

                // With the fix on, the dry point is drawn between 0.049 and 0.3 below its ground,
                // near the water beside it.
                Assert.InRange(drawn(), h[dry] - 0.3f, h[dry] - 0.049f);
                g.Run("set Visuals/PoolMeshFix=false", "wait 1");
                // With the fix off, the point sits exactly on its ground and nothing is sunk.
                Assert.Equal(h[dry], drawn());
                Assert.Equal(0, hidden());
                g.Run("set Visuals/PoolMeshFix=true", "wait 1");
                Assert.InRange(drawn(), h[dry] - 0.3f, h[dry] - 0.049f);
                int farReach = hidden();
                g.Run("set Visuals/PoolMeshReach=1", "wait 1");
                // A smaller PoolMeshReach hides more dry points than the reach in use before it.
                Assert.True(hidden() > farReach, "reach 1 hides more dry points than reach 6");
            }
        }

        [Fact]
        public void WaterColourFor_FollowsTheStyleOfThePoolThePumpDrawsFrom()
        {
            using (var g = new Game())
            {
                var pool = PumpPool(g);
                // The splash clip must be loaded and at least one splash played while pumping.
                Assert.True(PoolHooks.Clips["water_splash"] != null && Pump.Splashes > 0, "the mod's splash clip plays under pumped water");
                var sign = NamedSign(g, "Pond");
                g.Run("set Visuals/WaterStyle=Tropical");
                PoolStyles.SetMine(sign.Id, WaterStyleOption.Lake);
                // A pump whose intake hose ends in a strainer in the pool; the stream lands on dry ground.
                var pump = Piece(DtpKind.Pump, new Vector3(4, 40, -3));
                var hose = Piece(DtpKind.Hose, new Vector3(6, 40, -2));
                var strainer = Piece(DtpKind.Strainer, new Vector3(9, 39.4f, 0));
                pump.Connect("intake", hose, "a");
                hose.Connect("b", strainer, "hose");
                // Aiming at x -4 sends the stream onto dry ground away from the pool.
                g.Run("aim -4 40 0");

                // With the pump given, the colour follows the pool its strainer sits in, so the
                // sign's Lake style wins over the Tropical setting.
                Pour(g, pump);
                Assert.Equal("Lake", Pump.LastColour.Key);
                // With no pump there is no source pool, so the Tropical setting decides.
                Pour(g, null);
                Assert.Equal("Tropical", Pump.LastColour.Key);
                // The Game option on the source pool gives the Simple colour with this body
                // colour.
                PoolStyles.SetMine(sign.Id, WaterStyleOption.Game);
                Pour(g, pump);
                Assert.Equal("Simple", Pump.LastColour.Key);
                Assert.Equal(new Color(0.30f, 0.55f, 0.72f, 1f), Pump.LastColour.Body);

                // Both effect settings reach DrainTarPit's own settings.
                g.Run("set Effects/WaterSplashSound=false", "set Effects/WaterSlugFlow=false");
                Assert.False(DrainTarPit.ModSettings.WaterSplashSound.Value);
                Assert.False(DrainTarPit.ModSettings.WaterSlugFlow.Value);
            }
        }

        private static DtpPiece Piece(DtpKind kind, Vector3 at)
        {
            // A plain object with just a DtpPiece, named after its kind and placed, without a
            // build.
            var p = new GameObject("DTP_" + kind).AddComponent<DtpPiece>();
            p.Kind = kind;
            p.transform.position = at;
            return p;
        }

        private static void Pour(Game g, DtpPiece pump)
        {
            // Clearing LastColour first means the assertions read only the colour of this pour.
            Pump.LastColour = null;
            Assert.StartsWith("pump: 1 stroke", Pump.Pour(PumpLiquid.Water, 1, pump));
            g.Run("wait 1");
        }
    }
}
