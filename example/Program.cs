// The start: does the loader's and the game's part for one run of the plug-in.
// Usage: Example <game folder> [reset]
using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using ValheimWorldInstaller;

if (args.Length < 1) { Console.Error.WriteLine("usage: Example <game folder> [reset]"); return 1; }
Paths.ConfigPath = Path.Combine(args[0], "BepInEx", "config");
var loader = new GameObject("BepInEx_Manager");
loader.AddComponent<WorldInstallerPlugin>();
var startup = new GameObject("StartGui").AddComponent<FejdStartup>();
Time.RunFrame();
if (args.Length > 1 && args[1] == "reset")
{
    startup.GetComponentsInChildren<Toggle>(true).First(t => t.name == "ValheimWorldInstaller_ResetToggle").isOn = true;
    startup.OnWorldStart();
}
startup.OnWorldStart();
UnityEngine.Object.Destroy(loader);
return 0;
