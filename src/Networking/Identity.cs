/*
 * Encode shares the local model id only when sharing is on, the id passes ModelChecks and is
 * available, else "-"; Decode keeps only ids passing ModelChecks.
 */
using System;
using DravoTix.VRMAvatarMod.Models;

namespace DravoTix.VRMAvatarMod.Networking;

public static class Identity
{
    public const string Original = "-";

    public static string Encode(Selections prefs, Func<string, bool> available)
    {
        if (!prefs.Share || !ModelChecks.IsModelId(prefs.Mine) || !available(prefs.Mine)) return Original;
        return prefs.Mine;
    }

    public static string Decode(string value) => ModelChecks.IsModelId(value) ? value : "";
}
