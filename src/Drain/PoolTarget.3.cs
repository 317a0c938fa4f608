using DrainTarPit.Drain;
using UnityEngine;

namespace WaterAndTarPools.Drain
{
    // Which pool a pipe point just outside a pump pool should finish in.
    internal static class PoolTarget
    {
        // Reach of the vanilla draining step, used outside a pump pool only.
        const float VanillaReach = 16f;

        // The pool containing the point, the nearest one when several overlap; vanilla
        // draining steps aside for pump pools. Null when no pool takes the liquid.
        internal static LiquidVolume Find(Vector3 p, PumpLiquid liquid)
        {
            LiquidVolume best = null;
            float bestDist = float.MaxValue;
            // Rejects in order: wrong liquid or no grid, point off the grid or beyond 1.5 m of the
            // volume, water into a non-pump pool, then a non-pump pool vanilla would not drain
            // into.
            foreach (LiquidVolume v in TarPits.All)
            {
                if (v == null || TarPits.LiquidOf(v) != liquid ||
                    !TarPoolDiagnostics.HasUsableGridGeometry(v))
                    continue;
                // Only pump pools for water; other pools only where vanilla draining
                // would take the liquid.
                Vector2 raw = TarPits.ToGrid(v, p);
                if (!TarPits.InGrid(v, raw) || !TarPits.Contains(v, p, 1.5f))
                    continue;
                if (liquid == PumpLiquid.Water && !TarPits.IsPumpPool(v))
                    continue;
                if (!TarPits.IsPumpPool(v) && !VanillaTakes(v, p))
                    continue;
                // Distance is to the pool's transform position, not to the point's cell, so with
                // overlaps the pool whose centre is nearest wins.
                float d = (v.transform.position - p).sqrMagnitude;
                if (d < bestDist) { best = v; bestDist = d; }
            }
            return best;
        }

        // Whether the vanilla draining step would serve this pool: within reach and
        // tar-affected around it.
        internal static bool VanillaTakes(LiquidVolume v, Vector3 p)
        {
            Vector3 c = v.transform.position;
            // Reach is measured flat (x, z), ignoring height difference.
            return new Vector2(p.x - c.x, p.z - c.z).magnitude <= VanillaReach &&
                   HasTarNear(v, p);
        }

        // Tar affection: any tar sample in the 3x3 grid cells around the position.
        internal static bool HasTarNear(LiquidVolume v, Vector3 p)
        {
            Vector2 g = TarPits.ToGrid(v, p);
            // The depth grid has (width + 1) vertices per side, stored row by row, so cell (gx,
            // gz) sits at gz * sw + gx.
            int w = v.m_width, sw = w + 1;
            int cx = Mathf.RoundToInt(g.x), cz = Mathf.RoundToInt(g.y);
            using (TarPits.Hold(v))
            {
                var depths = TarPits.Depths(v);
                // A grid shorter than expected is treated as having no tar rather than indexed out
                // of range.
                if (depths == null || depths.Count < sw * sw) return false;
                for (int gz = cz - 1; gz <= cz + 1; gz++)
                    for (int gx = cx - 1; gx <= cx + 1; gx++)
                        if (gx >= 0 && gz >= 0 && gx <= w && gz <= w &&
                            depths[gz * sw + gx] >= 0.05f)
                            return true;
            }
            return false;
        }
    }
}
