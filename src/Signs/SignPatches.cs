/*
 * Hooks the player's building code with Harmony: PoolSignPlacement.Check runs after each
 * placement-ghost update, and PoolSignPlacement.Tell receives the player and the piece before a
 * placement attempt.
 */
using HarmonyLib;

namespace WaterAndTarPools.Signs
{
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    internal static class Patch_PoolSignGhost
    {
        private static void Postfix(Player __instance)
        {
            PoolSignPlacement.Check(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    internal static class Patch_PoolSignPlace
    {
        private static void Prefix(Player __instance, Piece __0)
        {
            PoolSignPlacement.Tell(__instance, __0);
        }
    }
}
