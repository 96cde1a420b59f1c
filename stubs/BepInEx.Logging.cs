// Stand-in for BepInEx's log source: each message is one console line with its level and source.
using System;

namespace BepInEx.Logging;

public sealed class ManualLogSource(string sourceName)
{
    public void LogInfo(object data) => Log("Info", data);
    public void LogWarning(object data) => Log("Warning", data);
    public void LogError(object data) => Log("Error", data);
    private void Log(string level, object data) => Console.WriteLine("[" + level + ":" + sourceName + "] " + data);
}
