// A game started as the example starts it: Mappy and BetterMap copied to a plugin folder, loaded by
// the stand-in Chainloader, a map built in a run level, and the console captured.
using HarmonyLib;
using Mappy.Example;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mappy.Tests;

public sealed class Game : IDisposable
{
    private readonly StringWriter output = new();
    private readonly TextWriter console = Console.Out;
    public readonly Scene Scene;
    public readonly string ConfigFolder;

    public Game(bool camera = true)
    {
        string folder = Directory.CreateTempSubdirectory("mappy").FullName;
        string plugins = Directory.CreateDirectory(Path.Combine(folder, "plugins")).FullName;
        foreach (string dll in new[] { "Mappy.dll", "BetterMap.dll" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, dll), Path.Combine(plugins, dll));
        ConfigFolder = Path.Combine(folder, "config");
        Console.SetOut(output);
        Scene = new Scene(plugins, ConfigFolder);
        Run(camera ? "map" : "map nocamera", "level run", "player 10 0 5");
    }

    public string Log => output.ToString();

    // Runs scene lines and returns what they printed.
    public string Run(params string[] lines)
    {
        int start = output.GetStringBuilder().Length;
        foreach (string line in lines) Scene.Run(line);
        return output.ToString().Substring(start);
    }

    // The printed lines that start with the given text, after the two spaces of print.
    public string[] Lines(string printed, string start) =>
        printed.Split('\n').Select(line => line.Trim()).Where(line => line.StartsWith(start)).ToArray();

    public static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

    public void Dispose()
    {
        Scene.Run("close");
        SemiFunc.Level = "run";
        new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
        Console.SetOut(console);
    }
}
