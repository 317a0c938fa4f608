// Stand-in for the one HarmonyX member the mod calls (BepInEx ships HarmonyX as its Harmony):
// Harmony.UnpatchSelf(), here an extension over Lib.Harmony's UnpatchAll(id), which removes only
// the patches made under this instance's id.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
