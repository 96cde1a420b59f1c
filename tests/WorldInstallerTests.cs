using System;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValheimWorldInstaller.Tests;

/// <summary>
/// A temporary game folder with a bundle, the plug-in loaded as the loader does, and the world
/// menu; the console is read as the log.
/// </summary>
internal sealed class Game : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so each fixture gets its own root.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "vwi-" + Guid.NewGuid().ToString("N"));
    public readonly string Bundle, WorldsLocal, Installed;
    private readonly StringWriter log = new();
    /// <summary>
    /// Captured before Console.SetOut so Dispose can put the real console back.
    /// </summary>
    private readonly TextWriter console = Console.Out;
    private GameObject? loader, menu;
    public FejdStartup Startup = null!;

    public Game(string world = "The Bizarre", string? cfg = null, string metadata = "meta-v1")
    {
        Directory.CreateDirectory(Path.Combine(Root, "share"));
        // On Unix, .NET takes LocalApplicationData from XDG_DATA_HOME, so SaveSystem's
        // LocalApplicationData/../LocalLow resolves to Root/LocalLow, the same folder as
        // WorldsLocal below.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "share"));
        Paths.ConfigPath = Path.Combine(Root, "BepInEx", "config");
        Bundle = Path.Combine(Paths.ConfigPath, "ValheimWorldInstaller", "Worlds", world);
        WorldsLocal = Path.Combine(Root, "LocalLow", "IronGate", "Valheim", "worlds_local");
        Installed = Path.Combine(WorldsLocal, world);
        // Creating the bundle also creates the config folder, which the .cfg write needs.
        Directory.CreateDirectory(Bundle);
        File.WriteAllText(Path.Combine(Bundle, "TheBizarre.fwl"), metadata);
        File.WriteAllText(Path.Combine(Bundle, "TheBizarre.db"), "db-v1");
        // Bind drops the one space written after '=', so the plug-in reads cfg exactly as passed,
        // e.g. " My World  " with its outer spaces.
        if (cfg != null) File.WriteAllText(Path.Combine(Paths.ConfigPath, "com.valheim.worldinstaller.cfg"), "[World]\nWorldFolderName = " + cfg + "\n");
        Console.SetOut(log);
    }

    public string Log => log.ToString();
    /// <summary>
    /// Searches inactive children too; null before Open, or when the menu holds no such checkbox.
    /// </summary>
    public Toggle? ResetToggle => menu?.GetComponentsInChildren<Toggle>(true).FirstOrDefault(t => t.name == "ValheimWorldInstaller_ResetToggle");
    /// <summary>
    /// Reads a private FejdStartup field by name from the current menu through reflection.
    /// </summary>
    public T Field<T>(string name) => (T)AccessTools.Field(typeof(FejdStartup), name).GetValue(Startup)!;

    /// <summary>
    /// The plug-in's constructor reads its config from Paths.ConfigPath, and AddComponent sends
    /// Awake at once because the loader is active.
    /// </summary>
    public void Load() => (loader = new GameObject("BepInEx_Manager")).AddComponent<WorldInstallerPlugin>();
    /// <summary>
    /// Destroying the loader sends OnDestroy to the plug-in.
    /// </summary>
    public void Unload() => UnityEngine.Object.Destroy(loader!);

    public void Open()
    {
        // Drops the old menu first so only one StartGui is live; the new FejdStartup's Awake
        // builds the panel and reads the world list, then one frame sends Update.
        if (menu != null) UnityEngine.Object.Destroy(menu);
        Startup = (menu = new GameObject("StartGui")).AddComponent<FejdStartup>();
        Time.RunFrame();
    }

    /// <summary>
    /// Writes a five-byte .fwl straight into worlds_local, outside the installed world's folder.
    /// </summary>
    public string AddLocalWorld(string name)
    {
        Directory.CreateDirectory(WorldsLocal);
        File.WriteAllText(Path.Combine(WorldsLocal, name + ".fwl"), "other");
        return Path.Combine(WorldsLocal, name + ".fwl");
    }

    /// <summary>
    /// Writes over the installed world, as playing it does.
    /// </summary>
    public void Play() { File.WriteAllText(Path.Combine(Installed, "TheBizarre.fwl"), "played-meta"); File.WriteAllText(Path.Combine(Installed, "TheBizarre.db"), "played"); }

    /// <summary>
    /// Lists each file as "relative path=content" in sorted order, so two folders compare equal
    /// only when their names and contents match.
    /// </summary>
    public static string[] Files(string dir) => Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(dir, f) + "=" + File.ReadAllText(f)).Order().ToArray();

    /// <summary>
    /// Ticks the reset checkbox and presses Start.
    /// </summary>
    public void ResetStart() { ResetToggle!.isOn = true; Startup.OnWorldStart(); }

    /// <summary>
    /// Destroys the objects while output is still captured, empties the static world cache so the
    /// next test rereads disk, restores the console, then deletes the folder.
    /// </summary>
    public void Dispose()
    {
        if (menu != null) UnityEngine.Object.Destroy(menu);
        if (loader != null) UnityEngine.Object.Destroy(loader);
        SaveSystem.ClearWorldListCache(true);
        Console.SetOut(console);
        Directory.Delete(Root, true);
    }
}

public class LoadTests
{
    [Fact]
    public void InstallsTheBundleOnceAndKeepsAnExistingInstall()
    {
        // The first load copies the bundle; after Play and a reload the played database stays, so
        // an existing install is kept.
        using var game = new Game();
        game.Load();
        Assert.Equal(Game.Files(game.Bundle), Game.Files(game.Installed));
        game.Play();
        game.Unload();
        game.Load();
        Assert.Contains("TheBizarre.db=played", Game.Files(game.Installed));
    }

    [Fact]
    public void TrimsTheConfiguredName()
    {
        using var game = new Game("My World", cfg: " My World  ");
        game.Load();
        Assert.Equal(Game.Files(game.Bundle), Game.Files(game.Installed));
    }

    [Theory]
    [InlineData("..")]
    [InlineData("a/b")]
    public void RejectsAnUnsafeNameAndChangesNothing(string name)
    {
        // ".." and "a/b" would point outside worlds_local or below it; nothing may be created and
        // no patch may exist under that Harmony id.
        using var game = new Game(cfg: name);
        game.Load();
        Assert.Contains("Invalid world name", game.Log);
        Assert.False(Directory.Exists(game.WorldsLocal));
        Assert.False(Harmony.HasAnyPatches("com.valheim.worldinstaller.worldslocal"));
    }

    [Fact]
    public void LogsAMissingBundleAndStillPatches()
    {
        // The bundle is removed before loading; the failure is logged, but the patch is still
        // applied.
        using var game = new Game();
        Directory.Delete(game.Bundle, true);
        game.Load();
        Assert.Contains("Bundle missing", game.Log);
        Assert.True(Harmony.HasAnyPatches("com.valheim.worldinstaller.worldslocal"));
    }
}

public class WorldListTests
{
    [Fact]
    public void KeepsOnlyTheBundledWorld()
    {
        // Other.fwl exists on disk, yet the menu list must hold only the bundled world.
        using var game = new Game();
        game.AddLocalWorld("Other");
        game.Load();
        game.Open();
        Assert.Equal(new[] { "TheBizarre" }, game.Field<System.Collections.Generic.List<World>>("m_worlds").Select(w => w.m_worldName));
    }

    [Fact]
    public void IsEmptiedWithoutTheInstalledFolder()
    {
        // With the installed folder gone, even the other world must be hidden.
        using var game = new Game();
        game.Load();
        Directory.Delete(game.Installed, true);
        game.AddLocalWorld("Other");
        game.Open();
        Assert.Empty(game.Field<System.Collections.Generic.List<World>>("m_worlds"));
    }

    [Fact]
    public void UnloadRemovesTheFilter()
    {
        // After unloading, the unfiltered list holds the installed TheBizarre.fwl and Other.fwl,
        // so the count is 2.
        using var game = new Game();
        game.AddLocalWorld("Other");
        game.Load();
        game.Unload();
        Assert.Equal(2, SaveSystem.GetWorldList().Count);
    }
}

public class ResetCheckboxTests
{
    [Fact]
    public void IsClonedAboveStartOffAndArmsOnlyAReset()
    {
        using var game = new Game();
        game.Load();
        game.Open();
        var toggle = game.ResetToggle!;
        // The server checkbox is the reset checkbox's sibling; its listener count shows that
        // ticking reset leaves it alone.
        var server = toggle.transform.parent.GetComponentsInChildren<Toggle>(true).Single(t => t.name == "PublicServer");
        int serverCalls = 0;
        server.onValueChanged.AddListener(_ => serverCalls++);
        Assert.False(toggle.isOn);
        Assert.Equal("Загрузить новое сохранение", toggle.GetComponentsInChildren<Text>(true).Single().text);
        var start = game.Field<Button>("m_worldStart").GetComponent<RectTransform>()!;
        var rect = toggle.GetComponent<RectTransform>()!;
        // Start sits at y -200 under a panel at 0, and its rect center is -20 + 40/2 = 0, so its
        // center is -200; adding half its height (20) and 13 expects the checkbox center at -167,
        // checked to three decimals.
        Assert.Equal(start.TransformPoint(start.rect.center).y + start.rect.height / 2 + 13, rect.TransformPoint(rect.rect.center).y, 3);
        toggle.isOn = true;
        Assert.Contains("3.5 reset request on Start: requested", game.Log);
        Assert.Equal(0, serverCalls);
        // Reopening builds a fresh menu, which must get its own new checkbox.
        game.Open();
        Assert.NotNull(game.ResetToggle);
        Assert.NotSame(toggle, game.ResetToggle);
    }

    [Fact]
    public void StorageProbeIsLoggedOnce()
    {
        using var game = new Game();
        game.Load();
        game.Open();
        // A second frame runs after Open's frame, yet the probe header must appear once; the two
        // private files are the bundle's .fwl and .db.
        Time.RunFrame();
        Assert.Single(game.Log.Split('\n'), l => l.Contains("STORAGE PROBE BEGIN"));
        Assert.Contains("PRIVATE FILE COUNT: 2", game.Log);
        Assert.Contains("VANILLA UI WORLD COUNT: 1", game.Log);
    }
}

public class StartTests
{
    [Fact]
    public void UntickedLaunchesAndChangesNothing()
    {
        using var game = new Game();
        game.Load();
        game.Open();
        // Start is pressed with the box unticked, so the played files must survive.
        game.Play();
        game.Startup.OnWorldStart();
        Assert.Equal("TheBizarre", game.Startup.StartedWorld);
        Assert.Contains("TheBizarre.db=played", Game.Files(game.Installed));
    }

    [Fact]
    public void TickedRestoresTheBundleAndBlocksOnlyThatStart()
    {
        using var game = new Game();
        game.Load();
        game.Open();
        game.Play();
        // The reset consumes this Start: nothing launches, the install matches the bundle again
        // and the box is cleared, so the next Start launches.
        game.ResetStart();
        Assert.Null(game.Startup.StartedWorld);
        Assert.Equal(Game.Files(game.Bundle), Game.Files(game.Installed));
        Assert.False(game.ResetToggle!.isOn);
        game.Startup.OnWorldStart();
        Assert.Equal("TheBizarre", game.Startup.StartedWorld);
    }

    [Fact]
    public void TickedWithAnotherWorldSelectedTouchesNothing()
    {
        using var game = new Game();
        game.Load();
        game.Open();
        game.Play();
        // Selects a world read from Other.fwl instead of the installed one; the start is blocked
        // and the install is left as played.
        AccessTools.Field(typeof(FejdStartup), "m_world").SetValue(game.Startup, new World(game.AddLocalWorld("Other")));
        game.ResetStart();
        Assert.Null(game.Startup.StartedWorld);
        Assert.Contains("TheBizarre.db=played", Game.Files(game.Installed));
    }

    [Fact]
    public void TickedWithoutTheBundleKeepsTheOldWorld()
    {
        using var game = new Game();
        game.Load();
        game.Open();
        game.Play();
        // The bundle is deleted after Open, so the restore fails and the played world stays.
        Directory.Delete(game.Bundle, true);
        game.ResetStart();
        Assert.Null(game.Startup.StartedWorld);
        Assert.Contains("3.7 LIVE RESET FAILED", game.Log);
        Assert.Contains("TheBizarre.db=played", Game.Files(game.Installed));
    }

    [Fact]
    public void TickedWithEmptyMetadataIsBlocked()
    {
        // Empty metadata gives a save number of 0, which blocks the start.
        using var game = new Game(metadata: "");
        game.Load();
        game.Open();
        game.ResetStart();
        Assert.Null(game.Startup.StartedWorld);
        Assert.Contains("unexpected save number 0", game.Log);
    }
}
