/*
 * Filters the game's world list down to the one bundled world, and gives other code a matching
 * check for a single World. A Harmony postfix on SaveSystem.GetWorldList edits the returned list
 * in place, while IsBundledWorld applies the same test to one entry. Both build the accepted names
 * fresh on each call: the configured WorldName, that name without spaces, and the base names of
 * .fwl2 and .fwl files directly inside the installed folder, all compared case-insensitively. A
 * world also passes only when its file source prints as "Local".
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;

namespace ValheimWorldInstaller;

[HarmonyPatch(typeof(SaveSystem), nameof(SaveSystem.GetWorldList))]
internal static class PrivateWorldList
{
    internal static bool IsBundledWorld(World? w)
    {
        if (w is null || w.m_fileSource.ToString() != "Local") return false;
        var path = WorldStorage.Destination(WorldInstallerPlugin.WorldName);
        if (!Directory.Exists(path)) return false;
        // Example: WorldName "The Bizarre" admits "The Bizarre" and "TheBizarre", plus the name of
        // any metadata file found in the folder.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { WorldInstallerPlugin.WorldName, WorldInstallerPlugin.WorldName.Replace(" ", "") };
        foreach (var file in Directory.GetFiles(path, "*.fwl2", SearchOption.TopDirectoryOnly)) names.Add(Path.GetFileNameWithoutExtension(file));
        foreach (var file in Directory.GetFiles(path, "*.fwl", SearchOption.TopDirectoryOnly)) names.Add(Path.GetFileNameWithoutExtension(file));
        return names.Contains(w.m_worldName);
    }

    private static void Postfix(ref List<World> __result)
    {
        // A blank WorldName, which Awake leaves when it rejects the name, returns the list
        // unchanged.
        if (__result is null || string.IsNullOrEmpty(WorldInstallerPlugin.WorldName)) return;
        var path = WorldStorage.Destination(WorldInstallerPlugin.WorldName);
        if (!Directory.Exists(path))
        {
            WorldInstallerPlugin.ModLogger.LogWarning("3.2: bundled world not installed; hiding world list for safety.");
            // If the installed folder is missing, the list is emptied rather than left unfiltered,
            // so no other world shows.
            __result.Clear();
            return;
        }
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { WorldInstallerPlugin.WorldName };
        foreach (var file in Directory.GetFiles(path, "*.fwl2", SearchOption.TopDirectoryOnly)) allowed.Add(Path.GetFileNameWithoutExtension(file));
        foreach (var file in Directory.GetFiles(path, "*.fwl", SearchOption.TopDirectoryOnly)) allowed.Add(Path.GetFileNameWithoutExtension(file));
        allowed.Add(WorldInstallerPlugin.WorldName.Replace(" ", ""));
        int before = __result.Count;
        // RemoveAll edits the list the game returned, so callers get the filtered list; null
        // entries are dropped as well.
        __result.RemoveAll(w => w is null || w.m_fileSource.ToString() != "Local" || !allowed.Contains(w.m_worldName));
        WorldInstallerPlugin.ModLogger.LogInfo("3.2 WORLD MENU: " + before + " -> " + __result.Count + " (vanilla worlds_local, no path patch)");
        if (__result.Count == 0) WorldInstallerPlugin.ModLogger.LogWarning("3.2: installed save was not accepted by vanilla World.LoadWorld; check version compatibility. No other saves modified.");
    }
}
