/*
 * BepInEx entry point that installs the bundled world, applies the Harmony patches and adds a
 * reset checkbox to the start screen. Awake reads the configured folder name and checks it, copies
 * the bundle in if it is absent, and then patches the assembly; patching is skipped when the name
 * fails SafeName or when installation throws. Update polls for the start screen's Start button,
 * runs a one-time diagnostic log, and builds the checkbox by cloning a vanilla toggle placed above
 * that button. The checkbox writes the static ResetRequested flag, which the Start prefix reads
 * and then clears through ClearResetSelection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimWorldInstaller;

[BepInPlugin("com.valheim.worldinstaller", "Valheim World Installer", "3.7.0-refresh-test")]
public sealed class WorldInstallerPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Assigned in Awake and read by the static patch classes, so it cannot be used before Awake
    /// runs.
    /// </summary>
    internal static BepInEx.Logging.ManualLogSource ModLogger = null!;
    /// <summary>
    /// Trimmed folder name shared by every file; it stays unset when SafeName rejects the
    /// configured value.
    /// </summary>
    internal static string WorldName = null!;
    private GameObject? ui;
    private Toggle? resetToggle;
    private Button? startButton;
    /// <summary>
    /// Time.unscaledTime value before which Update does nothing.
    /// </summary>
    private float nextCheck;
    /// <summary>
    /// Makes ProbeStorage run once per plugin instance, on the first poll that finds the Start
    /// button.
    /// </summary>
    private bool storageProbeDone;
    private Harmony? harmony;
    /// <summary>
    /// Set by the checkbox listener and consumed by WorldStartReset.Prefix, which clears it before
    /// touching any files.
    /// </summary>
    internal static bool ResetRequested;
    /// <summary>
    /// Lets static code reach the live checkbox; OnDestroy clears it only if it still points at
    /// this instance.
    /// </summary>
    private static WorldInstallerPlugin? instance;
    /// <summary>
    /// SetIsOnWithoutNotify unchecks the box without firing its listener, so clearing does not log
    /// or set the flag again.
    /// </summary>
    internal static void ClearResetSelection() { ResetRequested = false; if (instance != null && instance.resetToggle != null) instance.resetToggle.SetIsOnWithoutNotify(false); }

    private void Awake()
    {
        instance = this;
        ModLogger = Logger;
        // The default is "The Bizarre"; Trim removes edge whitespace, which SafeName would reject
        // at the end of the name.
        WorldName = Config.Bind("World", "WorldFolderName", "The Bizarre", "Bundled world folder name.").Value.Trim();
        // Returning here skips both installing and patching, so the world list stays unfiltered.
        if (!SafeName(WorldName)) { Logger.LogError("Invalid world name. No files changed."); return; }
        try
        {
            WorldStorage.InstallIfMissing(WorldName, Logger);
            harmony = new Harmony("com.valheim.worldinstaller.worldslocal");
            harmony.PatchAll(typeof(WorldInstallerPlugin).Assembly);
            Logger.LogInfo("3.7 experimental two-click reset: Start is blocked during replacement and world reload.");
        }
        catch (Exception ex) { Logger.LogError(ex); }
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
        harmony?.UnpatchSelf();
    }
    private void Update()
    {
        // Scans at most once every 0.35 seconds of real time; unscaled time keeps polling going
        // while the game is paused or time-scaled.
        if (Time.unscaledTime < nextCheck) return;
        nextCheck = Time.unscaledTime + 0.35f;
        var startup = UnityEngine.Object.FindFirstObjectByType<FejdStartup>();
        if (startup == null) return;
        try
        {
            // m_worldStart is read by reflection on every poll; a missing field or a non-Button
            // value ends the poll quietly.
            var field = AccessTools.Field(typeof(FejdStartup), "m_worldStart");
            var button = field?.GetValue(startup) as Button;
            if (button == null) return;
            if (!storageProbeDone) { storageProbeDone = true; Logger.LogInfo("3.2 UI initialized"); ProbeStorage(startup); }
            // If the start screen exposes a different Button instance, the old clone is destroyed
            // and a new one is built beside the new button.
            if (ui != null && startButton == button) return;
            if (ui != null) Destroy(ui);
            startButton = button;
            CreateUI(button);
        }
        catch (Exception ex) { Logger.LogWarning("2.6 UI: " + ex); }
    }
    private void ProbeStorage(FejdStartup startup)
    {
        Logger.LogInfo("STORAGE PROBE BEGIN");
        try
        {
            var privateDir = WorldStorage.Destination(WorldName);
            Logger.LogInfo("PRIVATE WORLD DIRECTORY: " + privateDir);
            // A missing directory yields an empty array, so the counts below print as 0.
            var privateFiles = Directory.Exists(privateDir) ? Directory.GetFiles(privateDir, "*", SearchOption.AllDirectories) : Array.Empty<string>();
            Logger.LogInfo("PRIVATE FILE COUNT: " + privateFiles.Length);
            foreach (var extGroup in privateFiles.GroupBy(f => Path.GetExtension(f).ToLowerInvariant()).OrderBy(g => g.Key))
                Logger.LogInfo("PRIVATE EXTENSION: " + (extGroup.Key.Length == 0 ? "(none)" : extGroup.Key) + " count=" + extGroup.Count());
            foreach (var meta in privateFiles.Where(f => Path.GetFileName(f).StartsWith("main", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".fwl", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".fwl2", StringComparison.OrdinalIgnoreCase)))
                Logger.LogInfo("PRIVATE META CANDIDATE: " + meta.Substring(privateDir.Length).TrimStart('\\', '/'));
            if (Directory.Exists(privateDir))
            {
                // Only the first 60 files are listed with their sizes, to keep the log short.
                foreach (var file in Directory.GetFiles(privateDir, "*", SearchOption.AllDirectories).Take(60))
                {
                    var info = new FileInfo(file);
                    Logger.LogInfo("PRIVATE FILE: " + file.Substring(privateDir.Length).TrimStart('\\', '/') + " (" + info.Length + " bytes)");
                }
            }
            else Logger.LogWarning("Private world directory missing");
            // Lists the declared methods and fields of three game types whose names mention world,
            // save, file, path, directory or storage, as a map of the members available for
            // reflection.
            foreach (var type in new[] { typeof(SaveSystem), typeof(World), typeof(FejdStartup) })
            {
                Logger.LogInfo("TYPE: " + type.FullName);
                foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                {
                    var lower = method.Name.ToLowerInvariant();
                    if (!(lower.Contains("world") || lower.Contains("save") || lower.Contains("file") || lower.Contains("path") || lower.Contains("directory") || lower.Contains("storage"))) continue;
                    var parameters = string.Join(", ", method.GetParameters().Select(a => a.ParameterType.Name + " " + a.Name));
                    Logger.LogInfo("METHOD " + type.Name + "." + method.Name + "(" + parameters + ") -> " + method.ReturnType.Name);
                }
                foreach (var fld in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                {
                    var lower = fld.Name.ToLowerInvariant();
                    if (lower.Contains("world") || lower.Contains("save") || lower.Contains("path") || lower.Contains("directory") || lower.Contains("file") || lower.Contains("storage")) Logger.LogInfo("FIELD " + type.Name + "." + fld.Name + " : " + fld.FieldType.FullName);
                }
            }
            // Logs the size of the start screen's cached world list, or "unknown" when m_worlds is
            // missing or is not a collection.
            var fieldWorlds = AccessTools.Field(typeof(FejdStartup), "m_worlds");
            var uiWorlds = fieldWorlds?.GetValue(startup) as System.Collections.ICollection;
            Logger.LogInfo("VANILLA UI WORLD COUNT: " + (uiWorlds?.Count.ToString() ?? "unknown"));
        }
        catch (Exception ex) { Logger.LogError("STORAGE PROBE ERROR: " + ex); }
        Logger.LogInfo("STORAGE PROBE END");
    }
    private void CreateUI(Button button)
    {
        var parent = button.transform.parent;
        if (parent == null) return;
        Toggle? source = null;
        // The first toggle whose name has "server" but not "community" wins; otherwise the first
        // toggle seen is used. Earlier clones are skipped by their name prefix.
        foreach (var candidate in parent.GetComponentsInChildren<Toggle>(true))
        {
            if (candidate == null || candidate.name.StartsWith("ValheimWorldInstaller_")) continue;
            var name = candidate.name.ToLowerInvariant();
            if (name.Contains("server") && !name.Contains("community")) { source = candidate; break; }
            if (source == null) source = candidate;
        }
        if (source == null)
        {
            Logger.LogWarning("2.7: no vanilla Toggle under WorldPanel; skipped UI instead of drawing a substitute.");
            return;
        }
        // The clone starts inactive so its components can be changed before Unity enables them.
        var go = Instantiate(source.gameObject, source.transform.parent);
        go.name = "ValheimWorldInstaller_ResetToggle";
        go.SetActive(false);
        // TMP/localization can keep passive refreshers alive independently of visibility.
        foreach (var behaviour in go.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (behaviour == null) continue;
            var name = behaviour.GetType().Name;
            // Any behaviour whose type name contains "Localiz" is disabled so it cannot overwrite
            // the replaced label.
            if (name.IndexOf("Localiz", StringComparison.OrdinalIgnoreCase) >= 0) behaviour.enabled = false;
        }
        resetToggle = go.GetComponent<Toggle>();
        if (resetToggle == null) { Destroy(go); Logger.LogWarning("2.7: source checkbox has no Toggle component."); return; }
        // Never carry cloned vanilla listeners (server password, etc.) into a reset request.
        resetToggle.onValueChanged = new Toggle.ToggleEvent();
        // Clear any value copied by Instantiate and require a fresh OFF->ON action.
        resetToggle.SetIsOnWithoutNotify(false);
        // The flag is reset together with the new checkbox, so a rebuilt clone never inherits a
        // pending request.
        ResetRequested = false;
        resetToggle.onValueChanged.AddListener(value => { ResetRequested = value; Logger.LogInfo("3.5 reset request on Start: " + (value ? "requested" : "disabled")); });
        int replaced = 0;
        var labels = new HashSet<Component>();
        foreach (var component in go.GetComponentsInChildren<Component>(true))
        {
            if (component == null) continue;
            var componentType = component.GetType();
            // Only Text components, or types whose name contains "TextMeshPro", that have a
            // writable string text property are candidates; the next checks skip the rest.
            if (componentType.Name.IndexOf("TextMeshPro", StringComparison.OrdinalIgnoreCase) < 0 && !(component is Text)) continue;
            var textProperty = componentType.GetProperty("text");
            if (textProperty is null || !textProperty.CanWrite || textProperty.PropertyType != typeof(string)) continue;
            var current = textProperty.GetValue(component, null) as string;
            // A label is replaced when it is empty, mentions server in one of the listed
            // spellings, or starts with "$"; any other text is kept.
            if (!string.IsNullOrEmpty(current) && !current.Contains("server") && !current.Contains("Server") && !current.Contains("сервер") && !current.StartsWith("$")) continue;
            textProperty.SetValue(component, "Загрузить новое сохранение", null);
            // These components are remembered so the rewrite after activation touches only them.
            labels.Add(component);
            replaced++;
        }
        if (replaced == 0) Logger.LogWarning("2.7: native label not found; inspect child text components.");
        var rect = go.GetComponent<RectTransform>();
        var sourceRect = source.GetComponent<RectTransform>();
        var buttonRect = button.GetComponent<RectTransform>();
        if (rect != null && sourceRect != null && buttonRect != null)
        {
            // The clone keeps the source's horizontal place and moves vertically so its center
            // sits 13 parent units above the button's top edge. Example: with the button centered
            // at y=0 and 40 high, the target is 0+20+13=33, and the offset is 33 minus the
            // source's y.
            var targetWorldCenter = buttonRect.TransformPoint(buttonRect.rect.center);
            var targetInParent = rect.parent.InverseTransformPoint(targetWorldCenter);
            var sourceInParent = rect.parent.InverseTransformPoint(sourceRect.TransformPoint(sourceRect.rect.center));
            var offset = new Vector3(0, targetInParent.y + buttonRect.rect.height * 0.5f + 13f - sourceInParent.y, 0);
            rect.localPosition = sourceRect.localPosition + offset;
        }
        go.SetActive(true);
        // The labels replaced above are written again after activation, since text components may
        // reset them when enabled.
        foreach (var component in go.GetComponentsInChildren<Component>(true))
        {
            if (component == null || !labels.Contains(component)) continue;
            if (component.GetType().Name.IndexOf("TextMeshPro", StringComparison.OrdinalIgnoreCase) < 0 && !(component is Text)) continue;
            var property = component.GetType().GetProperty("text");
            if (property is not null && property.CanWrite && property.PropertyType == typeof(string)) property.SetValue(component, "Загрузить новое сохранение", null);
        }
        // Assigned last, so an early return leaves ui null and a later poll tries again.
        ui = go;
        Logger.LogInfo("3.4: cloned native world checkbox: " + source.name + "; reset enabled on Start.");
    }
    /// <summary>
    /// Rejects blank names, "." and "..", names ending in a dot or a space, and file-name or
    /// Windows path characters, so the name stays a single folder segment. "My World" passes, while
    /// "a/b" and "name." fail.
    /// </summary>
    internal static bool SafeName(string value) => !string.IsNullOrWhiteSpace(value) && value != "." && value != ".." && !value.EndsWith(".") && !value.EndsWith(" ") && value.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && value.IndexOfAny(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }) < 0;
}
