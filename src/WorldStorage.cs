/*
 * Copies the bundled world folder from the BepInEx config directory into the game's local worlds
 * folder, either once when it is absent or as a full replacement on request. Both paths copy into
 * a uniquely named staging folder beside the target, then check the copy against the source by
 * file count, .fwl or .fwl2 metadata, and each file's length. Only after that check is the copy
 * moved into place. ReplaceInMenu first moves the existing folder aside to a rollback folder and
 * moves it back if a later step fails.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Logging;

namespace ValheimWorldInstaller;

internal static class WorldStorage
{
    internal static string Source(string name) => Path.Combine(Paths.ConfigPath, "ValheimWorldInstaller", "Worlds", name);
    internal static string Destination(string name)
    {
        // Goes up from the local application data folder to its sibling LocalLow, so
        // ...\AppData\Local becomes ...\AppData\LocalLow, then appends the game's
        // worlds_local\<name> path.
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(Path.GetFullPath(Path.Combine(appData, "..", "LocalLow")), "IronGate", "Valheim", "worlds_local", name);
    }
    internal static void InstallIfMissing(string name, ManualLogSource log)
    {
        var target = Destination(name);
        // An existing target is left untouched, even if it is empty or partial; only ReplaceInMenu
        // overwrites.
        if (Directory.Exists(target)) return;
        var source = Source(name);
        if (!Directory.Exists(source))
        {
            log.LogError("Bundle missing: " + source);
            return;
        }
        var parent = Path.GetDirectoryName(target)!;
        Directory.CreateDirectory(parent);
        // Staging in the same parent keeps the later Directory.Move on one volume.
        var stage = Path.Combine(parent, ".vwi-stage-" + Guid.NewGuid().ToString("N"));
        try
        {
            CopyRecursive(source, stage);
            ValidateCopy(source, stage);
            // Checked again just before the move, in case the target appeared during the copy.
            if (Directory.Exists(target)) throw new IOException("Target already exists; refusing overwrite");
            Directory.Move(stage, target);
            log.LogInfo("Installed bundled world into vanilla worlds_local: " + target);
        }
        catch (Exception ex) { log.LogError("Initial install failed: " + ex); }
        finally { Cleanup(stage, log); }
    }
    internal static bool ReplaceInMenu(string name, ManualLogSource log)
    {
        var source = Source(name);
        var target = Destination(name);
        var parent = Path.GetDirectoryName(target)!;
        // Random suffixes keep the staging and rollback folders apart from each other and from
        // leftovers of earlier runs.
        var temp = Path.Combine(parent, ".vwi-stage-" + Guid.NewGuid().ToString("N"));
        var rollback = Path.Combine(parent, ".vwi-rollback-" + Guid.NewGuid().ToString("N"));
        bool oldMoved = false;
        bool replaced = false;
        bool validated = false;
        try
        {
            if (!Directory.Exists(source)) throw new DirectoryNotFoundException("Bundle missing: " + source);
            Directory.CreateDirectory(parent);
            CopyRecursive(source, temp);
            ValidateCopy(source, temp);
            // The old world is moved aside rather than deleted so it can be restored, and oldMoved
            // records this.
            if (Directory.Exists(target)) { Directory.Move(target, rollback); oldMoved = true; }
            Directory.Move(temp, target);
            replaced = true;
            // Validated again after the move, so a failure here still leads to the rollback below.
            ValidateCopy(source, target);
            validated = true;
            log.LogInfo("3.7 LIVE RESET COMPLETE: " + target + " (no permanent backup)");
            return true;
        }
        catch (Exception ex)
        {
            log.LogError("3.7 LIVE RESET FAILED: " + ex);
            // Rollback applies only after the old folder was moved; failures before that leave the
            // target as it was.
            if (oldMoved)
            {
                try
                {
                    // A moved-in replacement is deleted before the old folder returns; the old
                    // folder moves back only if the target is gone by then.
                    if (replaced && Directory.Exists(target)) Directory.Delete(target, true);
                    if (!Directory.Exists(target)) Directory.Move(rollback, target);
                    oldMoved = false;
                    log.LogWarning("3.7: old world restored after failure.");
                }
                catch (Exception rollbackEx) { log.LogError("CRITICAL: rollback remains at " + rollback + "; manual recovery needed: " + rollbackEx); }
            }
            return false;
        }
        finally
        {
            // After a successful move the staging folder no longer exists, so Cleanup returns at
            // once.
            Cleanup(temp, log);
            // The old copy is deleted only after the replacement is in place and validated.
            if (validated && Directory.Exists(target) && Directory.Exists(rollback)) Cleanup(rollback, log);
        }
    }
    private static void ValidateCopy(string source, string copy)
    {
        var copied = Directory.GetFiles(copy, "*", SearchOption.AllDirectories);
        // Example: 5 source files and 5 copied files pass this check; an empty copy fails even
        // when the source is empty too.
        if (copied.Length == 0 || copied.Length != Directory.GetFiles(source, "*", SearchOption.AllDirectories).Length) throw new IOException("Copy file count mismatch");
        if (Directory.GetFiles(copy, "*.fwl2", SearchOption.AllDirectories).Length == 0 && Directory.GetFiles(copy, "*.fwl", SearchOption.AllDirectories).Length == 0) throw new IOException("World metadata is missing");
        // Files are compared by length only, not by content.
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var relative = file.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var copiedFile = Path.Combine(copy, relative);
            if (!File.Exists(copiedFile) || new FileInfo(file).Length != new FileInfo(copiedFile).Length) throw new IOException("Missing or truncated file: " + relative);
        }
    }
    private static void CopyRecursive(string source, string target)
    {
        Directory.CreateDirectory(target);
        // File.Copy does not overwrite here, and its targets sit in a fresh staging folder.
        foreach (var file in Directory.GetFiles(source)) File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
        foreach (var dir in Directory.GetDirectories(source)) CopyRecursive(dir, Path.Combine(target, Path.GetFileName(dir)));
    }
    private static void Cleanup(string path, ManualLogSource log)
    {
        if (!Directory.Exists(path)) return;
        // Failures are logged as warnings and never rethrown, so they cannot change the install or
        // reset result.
        try { Directory.Delete(path, true); }
        catch (Exception ex) { log.LogWarning("Temporary folder cleanup failed: " + path + " " + ex.Message); }
    }
}
