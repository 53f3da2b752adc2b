// Stands in for HarmonyX's Harmony.PatchAll(Type) overload, which Lib.Harmony lacks; it hands on to Lib.Harmony.
using System;

namespace HarmonyLib;

public static class HarmonyXPatchAll
{
    /// <summary>Applies the [HarmonyPatch] methods of one class.</summary>
    public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
}
