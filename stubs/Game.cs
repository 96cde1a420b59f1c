// Stand-in for the game: its worlds, its save system with a world-list cache, and the start menu's
// world panel, with the members that src/ and the start call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public enum FileSource { Local, Cloud }

public enum SaveDataType { Character, World }

/// <summary>
/// A world as read from its .fwl metadata; the stand-in takes the file's length as its save number.
/// </summary>
public class World
{
    public string m_worldName;
    public FileSource m_fileSource = FileSource.Local;
    private readonly uint saveNumber;

    public World(string metadataPath)
    {
        m_worldName = Path.GetFileNameWithoutExtension(metadataPath);
        saveNumber = (uint)new FileInfo(metadataPath).Length;
    }

    public uint SaveNumber() => saveNumber;
}

public static class SaveSystem
{
    private static List<World>? worlds;

    /// <summary>
    /// The game's local worlds folder: LocalLow beside LocalApplicationData.
    /// </summary>
    private static string WorldsLocal => Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "..", "LocalLow", "IronGate", "Valheim", "worlds_local"));

    /// <summary>
    /// Every .fwl under worlds_local, read once and then served from the cache until it is dropped.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<World> GetWorldList()
    {
        worlds ??= Directory.Exists(WorldsLocal) ? Directory.GetFiles(WorldsLocal, "*.fwl", SearchOption.AllDirectories).Select(f => new World(f)).ToList() : new();
        return new List<World>(worlds);
    }

    public static void InvalidateCache(SaveDataType type) => worlds = null;
    public static void ForceRefreshCache() => worlds = null;
    public static void ClearWorldListCache(bool reload) => worlds = null;
}

/// <summary>
/// The start menu: a world panel with the Start button and a server checkbox, and the world list.
/// </summary>
public class FejdStartup : MonoBehaviour
{
    private Button m_worldStart = null!;
    private World? m_world;
    private List<World> m_worlds = new();

    /// <summary>
    /// The name of the world that Start launched, or null while none has.
    /// </summary>
    public string? StartedWorld { get; private set; }

    private void Awake()
    {
        var panel = new GameObject("WorldPanel", typeof(RectTransform));
        panel.transform.parent = transform;
        var start = new GameObject("Start", typeof(RectTransform), typeof(Button));
        start.transform.parent = panel.transform;
        start.transform.localPosition = new Vector3(0, -200, 0);
        start.GetComponent<RectTransform>()!.rect = new Rect(-100, -20, 200, 40);
        m_worldStart = start.GetComponent<Button>()!;
        var server = new GameObject("PublicServer", typeof(RectTransform), typeof(Toggle));
        server.transform.parent = panel.transform;
        server.transform.localPosition = new Vector3(0, -150, 0);
        server.GetComponent<RectTransform>()!.rect = new Rect(-100, -15, 200, 30);
        var label = new GameObject("Label", typeof(RectTransform), typeof(Text));
        label.transform.parent = server.transform;
        label.GetComponent<Text>()!.text = "Start server";
        UpdateWorldList(true);
    }

    private void UpdateWorldList(bool centerSelection)
    {
        m_worlds = SaveSystem.GetWorldList();
        if (m_world is null || !m_worlds.Contains(m_world)) m_world = m_worlds.FirstOrDefault();
        Console.WriteLine("World list: " + string.Join(", ", m_worlds.Select(w => w.m_worldName)));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnWorldStart()
    {
        if (m_world is null) return;
        StartedWorld = m_world.m_worldName;
        Console.WriteLine("Starting world: " + StartedWorld);
    }
}
