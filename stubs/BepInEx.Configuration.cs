// Stand-in for BepInEx's config files: reads `key = value` lines under `[section]` headers.
using System;
using System.Globalization;
using System.IO;

namespace BepInEx.Configuration;

public sealed class ConfigFile(string path)
{
    /// <summary>
    /// The value after "key =" under [section] (one space after '=' dropped, the rest kept as
    /// written), else the default.
    /// </summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
        var current = "";
        foreach (var line in File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>())
        {
            if (line.StartsWith('[')) { current = line.Trim().Trim('[', ']'); continue; }
            var parts = line.Split('=', 2);
            if (parts.Length < 2 || current != section || parts[0].Trim() != key) continue;
            var text = parts[1].StartsWith(' ') ? parts[1][1..] : parts[1];
            return new ConfigEntry<T>((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
        }
        return new ConfigEntry<T>(defaultValue);
    }
}

public sealed class ConfigEntry<T>(T value)
{
    public T Value { get; set; } = value;
}
