// Adapter, not HarmonyX: the two HarmonyX calls the plug-in makes, over the real Lib.Harmony.
using System;

namespace HarmonyLib;

public static class HarmonyXExtensions
{
    // Patches with every patch method the type declares.
    public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();

    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
