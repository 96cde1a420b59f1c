// Stand-in for HarmonyX, the Harmony build that ships with BepInEx: only its UnpatchSelf, handed
// on to the real Lib.Harmony.
namespace HarmonyLib;

/// <summary>
/// HarmonyX's shorthand for removing every patch made under one Harmony id.
/// </summary>
public static class HarmonyXExtensions
{
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
