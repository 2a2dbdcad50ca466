/*
 * Holds this client's own avatar id, a fallback default, remembered ids per remote player,
 * language, a share flag and camera settings, all stored as JSON. Load reads and checks the file
 * and restores the saved camera mode when Remember is set. Save checks the data again and records
 * which mode to restore next time. It then writes a temporary file and moves it over the target.
 * Resolve and Unmatched choose model ids against a caller-supplied availability test.
 */
using System.Linq;
using System.Text.Json;

namespace DravoTix.VRMAvatarMod.Models;

/// <summary>Local appearance decisions for this client and its remote-room views.</summary>
public sealed class Selections
{
    public string Mine { get; set; } = "";
    public string Default { get; set; } = "";
    public Dictionary<ulong, string> Players { get; set; } = new();
    public string Language { get; set; } = "en";
    public bool Share { get; set; } = true;
    public CameraSettings Camera { get; set; } = new();

    /// <summary>
    /// Returns Default only when it is a well-formed id that the caller reports as available;
    /// otherwise it returns an empty id.
    /// </summary>
    public string Unmatched(Func<string, bool> available) =>
        ModelChecks.IsModelId(Default) && available(Default) ? Default : "";

    public string Resolve(ulong peer, string announced, Func<string, bool> available)
    {
        // Peer 0 or a malformed announcement gives no model. An available announced id wins.
        // Otherwise the peer's stored id is used, or Default if none is stored, but only if it is
        // also available.
        if (peer is 0 || !ModelChecks.IsModelId(announced)) return "";
        if (available(announced)) return announced;
        var remembered = Players.TryGetValue(peer, out var value) ? value : Default;
        return ModelChecks.IsModelId(remembered) && available(remembered) ? remembered : "";
    }

    void Validate()
    {
        // Replacing a missing Camera comes first, so Load and Save can read Camera.Mode after
        // validation.
        Camera ??= new CameraSettings();
        // Mine and Default may be empty. Every Players entry needs a nonzero key and a well-formed
        // id. Language must be exactly en or zh.
        if (!IsModel(Mine) || !IsModel(Default) || Language is not "en" and not "zh" || Players is null || Players.Any(p => p.Key is 0 || !IsModel(p.Value)))
            throw new InvalidDataException("Invalid appearance preferences");
    }

    internal static bool IsModel(string value) => value is "" || ModelChecks.IsModelId(value);

    public static Selections Load(string path, bool chinese)
    {
        if (!File.Exists(path)) return new Selections { Language = chinese ? "zh" : "en" };
        // A JSON literal null deserializes to null and is rejected here.
        var value = JsonSerializer.Deserialize<Selections>(File.ReadAllText(path)) ?? throw new InvalidDataException("Empty preferences");
        value.Validate();
        if (value.Camera.Remember) value.Camera.Mode = value.Camera.SavedMode;
        return value;
    }

    public void Save(string path)
    {
        Validate();
        // Without Remember, First is stored.
        Camera.SavedMode = Camera.Remember ? Camera.Mode : ViewMode.First;
        // The random suffix keeps concurrent saves off the same temporary file. The finally block
        // deletes it if writing or moving failed.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
