// Stand-in for the one member of the Harmony build that BepInEx ships which the mod calls and Lib.Harmony 2.4.3 lacks.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes every patch this Harmony instance applied.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
