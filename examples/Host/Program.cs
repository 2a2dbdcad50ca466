// Example host's console: takes the game folder, then reads one command a line from standard input
// (see README.md) and drives the Game with it.
using System.Globalization;
using Host;

// The program needs exactly the game folder; any other argument count exits with code 2.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: Host <game folder>");
    return 2;
}
// A pace of 1000/60 ms keeps frames near real time, and the using declaration disposes the game
// when the program returns.
using var game = new Game(Path.GetFullPath(args[0])) { Pace = TimeSpan.FromMilliseconds(1000 / 60.0) };
// Invariant culture, so 1.5 parses the same in any locale.
static float F(string value) => float.Parse(value, CultureInfo.InvariantCulture);
string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Blank lines and lines starting with # are skipped.
    if (words.Length == 0 || words[0].StartsWith('#')) continue;
    // Missing arguments, bad numbers and unknown keys become a bad command message and reading
    // goes on; any other exception ends the program.
    try
    {
        switch (words[0])
        {
            case "frames": game.Frames(int.Parse(words[1])); break;
            case "key": game.Press(words[1]); break;
            case "click": game.Click(F(words[1]), F(words[2])); break;
            case "scroll": game.Scroll(F(words[1])); break;
            case "alt": game.AltMove(F(words[1]), F(words[2])); break;
            case "walk": game.Walk(int.Parse(words[1])); break;
            // The data must be one word, since lines split on spaces; any words after it are
            // joined into the name.
            case "remote": game.AddRemote(int.Parse(words[1]), ulong.Parse(words[2]), words[3], words.Length > 4 ? string.Join(' ', words[4..]) : null); break;
            case "menu": game.Local.customizablesMenuOpen = !game.Local.customizablesMenuOpen; break;
            case "lobby": Console.WriteLine(game.LobbyData()); break;
            case "screen": Console.Write(game.Show()); break;
            case "quit": return 0;
            default: Console.WriteLine("unknown command: " + words[0]); break;
        }
    }
    catch (Exception error) when (error is IndexOutOfRangeException or FormatException or ArgumentException)
    {
        Console.WriteLine($"bad command '{line}': {error.Message}");
    }
}
return 0;
