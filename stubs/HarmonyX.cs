// Stand-in for HarmonyX, the Harmony build that ships with BepInEx: its UnpatchSelf, handed on to Lib.Harmony.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes the patches this Harmony instance's id applied, and no others.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
