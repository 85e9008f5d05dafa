// Stand-in for two members of the loader's own Harmony build that the Lib.Harmony package lacks;
// both hand on to Lib.Harmony.
using System;

namespace HarmonyLib
{
    public static class LoaderHarmonyExtensions
    {
        // Applies the [HarmonyPatch] attributes of one class.
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();

        // Removes every patch this Harmony id made.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
