using System;
using System.IO;
using System.Linq;
using Host;

// A fresh game with the mod through the host, as a player drives it; Run returns what the host printed.
public sealed class World
{
    public readonly Game Game;
    readonly StringWriter output = new();
    public readonly string DataPath = Path.Combine(Path.GetTempPath(), "iw-test-" + Guid.NewGuid().ToString("N"));

    public World(string configJson = null, params string[] mods)
    {
        if (configJson != null)
        {
            Directory.CreateDirectory(Path.Combine(DataPath, "ModConfig"));
            File.WriteAllText(Path.Combine(DataPath, "ModConfig", "immersivewoodworking.json"), configJson);
        }
        Game = new Game(Program.FindRoot(), DataPath, mods) { Out = output };
        Game.Start();
    }

    public string Output => output.ToString();

    public string Run(params string[] commands)
    {
        int from = output.GetStringBuilder().Length;
        foreach (var c in commands) Game.Run(c);
        return output.ToString().Substring(from);
    }
}
