// Stand-in of the game's host, written for this mod: starts the game with the mod and reads the player's
// commands from a file or standard input. Usage: Host [--data DIR] [--with MOD]... [COMMANDFILE]
using System;
using System.Collections.Generic;
using System.IO;

namespace Host;

public static class Program
{
    public static int Main(string[] args)
    {
        string data = "data", file = null;
        var mods = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--data") data = args[++i];
            else if (args[i] == "--with") mods.Add(args[++i]);
            else file = args[i];
        }
        var game = new Game(FindRoot(), Path.GetFullPath(data), mods);
        game.Start();
        using TextReader input = file == null ? Console.In : File.OpenText(file);
        for (string line; (line = input.ReadLine()) != null;) game.Run(line);
        return 0;
    }

    // The repository root: the folder that holds src/modinfo.json, above the working folder or the program.
    public static string FindRoot()
    {
        foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
            for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "src", "modinfo.json"))) return dir.FullName;
        throw new DirectoryNotFoundException("src/modinfo.json not found");
    }
}
