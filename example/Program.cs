// Plays the game's part: loads the plugins of a folder and follows a scene file, one command a line.
using System;
using System.IO;

if (args.Length != 3)
{
    Console.Error.WriteLine("usage: Example PLUGIN_FOLDER CONFIG_FOLDER SCENE_FILE");
    return 1;
}
Mappy.Example.Scene scene = new(args[0], args[1]);
foreach (string line in File.ReadLines(args[2]))
{
    if (line.Trim().Length == 0) continue;
    Console.WriteLine("> " + line);
    scene.Run(line);
}
return 0;
