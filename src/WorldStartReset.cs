/*
 * Intercepts the start screen's Start action when a reset is pending and turns that click into a
 * reload of the bundled world instead of entering it. The Harmony prefix returns true, letting the
 * game continue, only when no reset is requested. Otherwise it clears the request, checks that the
 * selected world is the bundled local one, replaces its files through WorldStorage.ReplaceInMenu,
 * invalidates the game's save caches and rereads the world list. Every path after the request
 * returns false, so the player must press Start again with the box off.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace ValheimWorldInstaller;

[HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.OnWorldStart))]
internal static class WorldStartReset
{
    private static bool Prefix(FejdStartup __instance)
    {
        if (!WorldInstallerPlugin.ResetRequested) return true;
        var log = WorldInstallerPlugin.ModLogger;
        // Cleared first, so the checkbox ends up off and the next Start is not intercepted, even
        // when this reset fails.
        WorldInstallerPlugin.ClearResetSelection();
        log.LogWarning("3.7 RESET: cancelling this Start invocation; refreshing selected world before any subsequent Start.");
        try
        {
            var selected = AccessTools.Field(typeof(FejdStartup), "m_world").GetValue(__instance) as World;
            log.LogInfo("3.7.2 selected: name=" + (selected is null ? "<null>" : selected.m_worldName) + ", source=" + (selected is null ? "<null>" : selected.m_fileSource.ToString()) + ", save=" + (selected is null ? "<null>" : selected.SaveNumber().ToString()));
            // Checked before ReplaceInMenu so that no files change unless the selection is the
            // bundled local world.
            if (!PrivateWorldList.IsBundledWorld(selected))
            {
                log.LogError("3.7: selected world is not the bundled local world. No files touched.");
                return false;
            }
            if (!WorldStorage.ReplaceInMenu(WorldInstallerPlugin.WorldName, log))
                return false;
            // InvalidateCache is found by its name and its single enum parameter, so the enum type
            // need not be known at compile time.
            var invalidate = typeof(SaveSystem).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == "InvalidateCache" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType.IsEnum);
            if (invalidate is null) throw new MissingMethodException("SaveSystem.InvalidateCache(SaveDataType)");
            var saveType = invalidate.GetParameters()[0].ParameterType;
            // The enum member named World or Worlds, in any letter case, selects the world cache
            // to invalidate.
            var worldKind = Enum.GetNames(saveType).FirstOrDefault(n => string.Equals(n, "World", StringComparison.OrdinalIgnoreCase) || string.Equals(n, "Worlds", StringComparison.OrdinalIgnoreCase));
            if (worldKind is null) throw new InvalidOperationException("No world entry in " + saveType.FullName + ": " + string.Join(", ", Enum.GetNames(saveType)));
            invalidate.Invoke(null, new object[] { Enum.Parse(saveType, worldKind) });
            SaveSystem.ForceRefreshCache();
            SaveSystem.ClearWorldListCache(true);
            var refreshed = SaveSystem.GetWorldList();
            // GetWorldList is also filtered by PrivateWorldList.Postfix, and each entry left is
            // checked again with IsBundledWorld.
            var replacement = refreshed?.FirstOrDefault(w => w is not null && PrivateWorldList.IsBundledWorld(w));
            if (replacement is null)
            {
                log.LogError("3.7: reloaded world is missing. BLOCKING START. Do not enter until save is restored.");
                return false;
            }
            uint refreshedSave = replacement.SaveNumber();
            log.LogInfo("3.7.2 refreshed: name=" + replacement.m_worldName + ", source=" + replacement.m_fileSource + ", save=" + refreshedSave);
            log.LogInfo("3.7: old save number=" + selected!.SaveNumber() + ", refreshed save number=" + refreshedSave);
            // The reloaded world must report a nonzero save number before it is put into the menu.
            if (refreshedSave == 0)
            {
                log.LogError("3.7: unexpected save number 0. BLOCKING START.");
                return false;
            }
            // The reloaded world becomes the selection and the reloaded list becomes the menu's
            // list before the list UI is rebuilt.
            AccessTools.Field(typeof(FejdStartup), "m_world").SetValue(__instance, replacement);
            AccessTools.Field(typeof(FejdStartup), "m_worlds").SetValue(__instance, refreshed);
            // If no UpdateWorldList(bool) exists, the null-conditional call is skipped.
            AccessTools.Method(typeof(FejdStartup), "UpdateWorldList", new[] { typeof(bool) })?.Invoke(__instance, new object[] { true });
            // The selection is set again after the rebuild, in case UpdateWorldList changed
            // m_world.
            AccessTools.Field(typeof(FejdStartup), "m_world").SetValue(__instance, replacement);
            log.LogWarning("3.7: replacement verified by vanilla list; select the world and press Start again (checkbox OFF). This click was intentionally blocked.");
            return false;
        }
        catch (Exception ex)
        {
            log.LogError("3.7: refresh failed, Start BLOCKED: " + ex);
            return false;
        }
    }
}
