// Stand-in for the BepInEx mod loader: the plug-in attribute, the loader's paths and the plug-in
// base class, with the members that src/ and the start call.
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

[System.AttributeUsage(System.AttributeTargets.Class)]
public sealed class BepInPlugin(string guid, string name, string version) : System.Attribute
{
    public string GUID { get; } = guid;
    public string Name { get; } = name;
    public string Version { get; } = version;
}

public static class Paths
{
    /// <summary>
    /// The loader's config folder, &lt;game&gt;/BepInEx/config; the start sets it.
    /// </summary>
    public static string ConfigPath { get; set; } = "";
}

/// <summary>
/// A plug-in's base: its logger is named after the plug-in and its config is &lt;GUID&gt;.cfg in
/// the config folder.
/// </summary>
public abstract class BaseUnityPlugin : MonoBehaviour
{
    protected ManualLogSource Logger { get; }
    protected ConfigFile Config { get; }

    protected BaseUnityPlugin()
    {
        var info = GetType().GetCustomAttribute<BepInPlugin>()!;
        Logger = new ManualLogSource(info.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
    }
}
