// Stand-in for the one HarmonyLib call that Lib.Harmony lacks; the rest is the real package.
using System;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
