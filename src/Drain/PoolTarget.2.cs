using UnityEngine;

namespace WaterAndTarPools.Drain
{
    // The pit a cauldron pour / bucket splash / runoff / CookingStation liquid message belongs
    // to. Vanilla LiquidGetConvertable.FindClosestLiquidPieces uses a fixed 16 m sphere and
    // TarConverter.AddLiquid/InTar a fresh Physics.OverlapSphere of 0.5 m for every single drop
    // — both only see the limited-tar base pits vanilla made, so Drain's deep pits, dug pits
    // and every muddy pit are invisible to them.
    internal static class PoolTarget
    {
        /// <summary>
        /// Compared in the horizontal plane only (see VanillaTakes); height difference does not
        /// count.
        /// </summary>
        private const float VanillaReach = 16f;

        // All our pits of this liquid type containing a point, the closest wins. Pump pools
        // are taken wherever their grid reaches; other pits only where vanilla's own rules
        // would take the pour (the 16 m sphere and tar within 1.5 m). Water goes to pump pools only.
        internal static LiquidVolume Find(Vector3 p, DrainTarPit.Drain.PumpLiquid liquid)
        {
            // This stays null when no pit matches, and null is returned.
            LiquidVolume best = null;
            float bestSqr = float.MaxValue;
            foreach (LiquidVolume v in DrainTarPit.Drain.TarPits.All)
            {
                if (v == null || DrainTarPit.Drain.TarPits.LiquidOf(v) != liquid) continue;
                // Pits without usable grid geometry are skipped before any grid maths.
                if (!TarPoolDiagnostics.HasUsableGridGeometry(v)) continue;
                // Grid containment alone also matches a fancy-shaped pool whose square grid
                // reaches far beyond its liquid; the containment test around the point decides.
                Vector2 gp = DrainTarPit.Drain.TarPits.ToGrid(v, p);
                if (!DrainTarPit.Drain.TarPits.InGrid(v, gp) || !DrainTarPit.Drain.TarPits.Contains(v, p, 1.5f)) continue;
                bool pump = DrainTarPit.Drain.TarPits.IsPumpPool(v);
                if (liquid == DrainTarPit.Drain.PumpLiquid.Water && !pump) continue;
                if (!pump && !VanillaTakes(v, p)) continue;
                // The 3D distance to the pit's centre decides. On an exact tie the first pit
                // enumerated stays, since the test is strict.
                float sqr = (v.transform.position - p).sqrMagnitude;
                if (sqr < bestSqr) { bestSqr = sqr; best = v; }
            }
            return best;
        }

        // Vanilla's own acceptance for our base pit of its liquid type: centre within the 16 m
        // sphere and tar present within 1.5 m (TarConverter.AddLiquid's rim rule).
        internal static bool VanillaTakes(LiquidVolume v, Vector3 p)
        {
            Vector3 at = v.transform.position;
            if (new Vector2(p.x - at.x, p.z - at.z).magnitude > VanillaReach) return false;
            return HasTarNear(v, p);
        }

        // TarConverter.InTar's shape: some liquid depth above 0.05 m on the cell grid within
        // 1.5 m of the point.
        internal static bool HasTarNear(LiquidVolume v, Vector3 p)
        {
            Vector2 g0 = DrainTarPit.Drain.TarPits.ToGrid(v, p);
            // The depth grid holds (w+1) x (w+1) vertices, indexed j * step + i. For example, w =
            // 10 gives 11 per row and 121 entries.
            int w = v.m_width, step = w + 1;
            // The nearest vertex; its 3x3 neighbourhood is tested, and neighbours off the grid are
            // skipped.
            int x0 = Mathf.RoundToInt(g0.x), y0 = Mathf.RoundToInt(g0.y);
            // The depths are read under the grid lock.
            using (DrainTarPit.Drain.TarPits.Hold(v))
            {
                var d = DrainTarPit.Drain.TarPits.Depths(v);
                // A missing or short depth list answers false instead of indexing past its end.
                if (d == null || d.Count < step * step) return false;
                for (int j = y0 - 1; j <= y0 + 1; j++)
                    for (int i = x0 - 1; i <= x0 + 1; i++)
                        if (i >= 0 && j >= 0 && i <= w && j <= w && d[j * step + i] >= 0.05f) return true;
            }
            return false;
        }
    }
}
