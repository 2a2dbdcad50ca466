/*
 * Holds the constant identifiers from which the plugin id, preferences file, lobby data key and
 * model folder are derived.
 */
using System.IO;

namespace DravoTix.VRMAvatarMod;

/// <summary>Stable identity used by BepInEx, config files, and Steam lobbies.</summary>
static class ModInfo
{
    public const string Id = "dravotix.vrmavatarmod";
    public const string Title = "DravoTix-VRMAvatarMod";
    public const string PreferencesFile = Id + ".json";
    public const string LobbyKey = Id + ".model";
    public const string ModelFolder = Title + "/Models";
    public const string Version = "1.0.1";

    /// <summary>
    /// Swaps the forward slash for the platform separator before joining, so the folder resolves on
    /// any separator.
    /// </summary>
    public static string ModelDirectory(string gameRoot) =>
        Path.Combine(gameRoot, ModelFolder.Replace('/', Path.DirectorySeparatorChar));
}
