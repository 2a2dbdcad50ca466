// Test helper: a game folder of its own with the given models, the example host's scene over it,
// and everything the mod logs.
using System.Diagnostics;
using System.Text.Json;
using Host;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DravoTix.VRMAvatarMod.Tests;

internal sealed class Play : IDisposable
{
    public readonly string Root = Directory.CreateTempSubdirectory("vrm-mod-").FullName;
    public string Models => Path.Combine(Root, "DravoTix-VRMAvatarMod", "Models");
    public string Preferences => Path.Combine(Root, "BepInEx", "config", "dravotix.vrmavatarmod.json");
    public Game Game { get; private set; }
    readonly StringWriter log = new();
    readonly TextWriter console = Console.Out;

    public string Log => log.ToString();

    /// <summary>Writes a model into its own folder, with an avatar.json naming its id when one is given.</summary>
    public Play Add(string folder, string id = null, Vrm vrm = null)
    {
        var directory = Directory.CreateDirectory(Path.Combine(Models, folder)).FullName;
        File.WriteAllBytes(Path.Combine(directory, folder + ".vrm"), (vrm ?? new Vrm()).Build());
        if (id != null) File.WriteAllText(Path.Combine(directory, "avatar.json"), JsonSerializer.Serialize(new { id }));
        return this;
    }

    /// <summary>Writes the preferences file the mod finds at start.</summary>
    public Play Prefer(string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Preferences));
        File.WriteAllText(Preferences, json);
        return this;
    }

    /// <summary>Starts the game, or quits it and starts it again over the same folder.</summary>
    public Play Start()
    {
        Game?.Dispose();
        Console.SetOut(log);
        Game = new Game(Root);
        return this;
    }

    public List<string> Texts => Game.Texts().Select(t => t.Text).ToList();

    /// <summary>Clicks the centre of the text shown with this label, then lets a frame draw the change.</summary>
    public void Click(string label)
    {
        var (_, centre) = Game.Texts().Last(t => t.Text == label);
        Game.Click(centre.x, centre.y);
        Game.Frames(2);
    }

    public void Press(string key)
    {
        Game.Press(key);
        Game.Frames(2);
    }

    public UnityEngine.SkinnedMeshRenderer Suit(PlayerManager player = null) =>
        (player ?? Game.Local).thirdPersonMan.bodyAnim.transform.Find("PlayerJumpsuit").GetComponent<UnityEngine.SkinnedMeshRenderer>();

    /// <summary>Runs frames until the condition holds; the mod reads files on worker threads.</summary>
    public void Until(Func<bool> done, string what)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.Elapsed > TimeSpan.FromSeconds(20)) throw new TimeoutException(what + "\n" + Log);
            Game.Frame();
            Thread.Sleep(1);
        }
    }

    public void Until(string line) => Until(() => Log.Contains(line), line);

    public Play Started()
    {
        Start();
        Until("local avatar(s)");
        return this;
    }

    public JsonElement Saved() => JsonDocument.Parse(File.ReadAllText(Preferences)).RootElement;

    public void Dispose()
    {
        Game?.Dispose();
        Console.SetOut(console);
        Directory.Delete(Root, true);
    }
}
