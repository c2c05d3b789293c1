/*
 * Stand-in for UnpatchSelf, a member of the mod loader's own Harmony fork that Lib.Harmony lacks:
 * it hands on to Lib.Harmony's UnpatchAll for this instance's id, removing only its own patches.
 */
namespace HarmonyLib;

public static class HarmonyExtensions
{
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
