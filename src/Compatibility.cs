/*
 * Builds one log line of the mod, game, Unity and BepInEx versions, each read through a callback
 * guarded against failure.
 */
namespace DravoTix.VRMAvatarMod;

static class Compatibility
{
    public static string Describe(string mod, Func<string?> game, Func<string?> unity, Func<string?> loader) =>
        $"[Compatibility] Mod={mod} Game={Read(game)} Unity={Read(unity)} BepInEx={Read(loader)}";

    static string Read(Func<string?> read)
    {
        try
        {
            string? value = read()?.Trim();
            // A null, blank or control-character result, or any thrown error, becomes unknown.
            return string.IsNullOrWhiteSpace(value) || value.Any(char.IsControl) ? "unknown" : value;
        }
        catch (Exception)
        {
            return "unknown";
        }
    }
}
