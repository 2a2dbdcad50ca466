/*
 * Registers the BepInEx plugin for the game process, logs a compatibility line, and attaches the
 * Driver component that runs the mod every frame; Unload destroys that component.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace DravoTix.VRMAvatarMod;

[BepInPlugin(ModInfo.Id, ModInfo.Title, ModInfo.Version)]
[BepInProcess("DravoTix.exe")]
public sealed class Plugin : BasePlugin
{
    Driver? driver;

    internal static BepInEx.Logging.ManualLogSource Logger { get; private set; } = null!;

    internal static string Models => ModInfo.ModelDirectory(Paths.GameRootPath);

    internal static string Preferences => Path.Combine(Paths.ConfigPath, ModInfo.PreferencesFile);

    public override void Load()
    {
        // Set first so later code that logs through Plugin.Logger has a source.
        Logger = Log;
        // The loader version prefers the informational version attribute of the BepInEx assembly
        // and falls back to its assembly version.
        Log.LogInfo(Compatibility.Describe(
            ModInfo.Version,
            () => UnityVersionField("version"),
            () => UnityVersionField("unityVersion"),
            () => typeof(Paths).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                      ?.InformationalVersion
                  ?? typeof(Paths).Assembly.GetName().Version?.ToString()));

        driver = AddComponent<Driver>();
        Log.LogInfo($"{ModInfo.Title} ready. F5 cycles views. F8 opens the wardrobe.");
    }

    /// <summary>
    /// Reads the property by reflection, so a Unity build without it yields null, which
    /// Compatibility reports as unknown.
    /// </summary>
    static string? UnityVersionField(string name) =>
        typeof(Application).GetProperty(name, BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as string;

    public override bool Unload()
    {
        if (driver)
            UnityEngine.Object.Destroy(driver);
        return true;
    }
}
