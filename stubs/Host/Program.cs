// The host's command line: [--game DIR] [--script FILE] [the plug-in's launch options]. The
// script (or standard input) is read a command a line; its end quits.
using System.IO;
using UnityEngine;

string game = null, script = null;
for (int i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "--game") game = args[++i];
    else if (args[i] == "--script") script = args[++i];
}
Host.Start(Path.GetFullPath(game ?? Host.NewGame()));
TextReader input = script != null ? File.OpenText(script) : System.Console.In;
for (string line; (line = input.ReadLine()) != null && !Host.Command(line.Trim());) { }
StandIn.Quit();
