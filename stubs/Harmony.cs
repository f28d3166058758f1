// Stand-in for a member of the loader's own Harmony build: UnpatchSelf, which Lib.Harmony lacks,
// handed on to Lib.Harmony's UnpatchAll for this instance's id.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
