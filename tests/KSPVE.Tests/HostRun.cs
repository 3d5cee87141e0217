using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace KSPVE.Tests
{
    /// <summary>
    /// The built host (Host.dll beside the tests) run as a subprocess on its own fresh temporary
    /// copy of stubs/game, which it deletes when disposed. Runs may follow each other on the same
    /// folder, as game sessions do.
    /// </summary>
    internal sealed class HostRun : IDisposable
    {
        /// <summary>Script lines that open the settings window: Ctrl+Alt+V and a frame.</summary>
        public const string Open = "keys LeftControl+LeftAlt+V\nframes 1\n";
        /// <summary>The player's user.cfg, relative to the game folder.</summary>
        public const string UserCfg = "GameData/KSPVE/PluginData/user.cfg";

        /// <summary>The game folder: write cfgs here before a run, read what the plug-in wrote after.</summary>
        public string Game { get; } = Host.NewGame();

        /// <summary>Runs the script (commands a line) to its end, which quits; the host's standard output, its lines
        /// ended by '\n' on every system.</summary>
        public string Run(string script, params string[] options) => Start(script, null, options);

        /// <summary>A run that ends without quitting: the script goes in on standard input, left open, and the host
        /// is killed once it has run it all and waits for more (a click that meets no control marks that point).</summary>
        public string Kill(string script, params string[] options) => Start(script + "\nclick end of script\nframes 1\n", "Missed: end of script", options);

        /// <summary>A file of the game folder, by a path relative to it.</summary>
        public string Path(string relative) => System.IO.Path.Combine(Game, relative);

        /// <summary>Writes the player's user.cfg, as a settings window's Save leaves it.</summary>
        public void WriteUserCfg(string text)
        {
            Directory.CreateDirectory(Path("GameData/KSPVE/PluginData"));
            File.WriteAllText(Path(UserCfg), text);
        }

        private string Start(string script, string killAt, string[] options)
        {
            File.WriteAllText(Path("script.txt"), script);
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = killAt != null };
            string[] from = killAt != null ? new string[0] : new[] { "--script", Path("script.txt") };
            foreach (string arg in new[] { System.IO.Path.Combine(AppContext.BaseDirectory, "Host.dll"), "--game", Game }.Concat(from).Concat(options))
                info.ArgumentList.Add(arg);
            using Process host = Process.Start(info);
            if (killAt != null) host.StandardInput.Write(script);
            var output = new StringBuilder();
            for (string line; (line = host.StandardOutput.ReadLine()) != null;)
            {
                output.Append(line).Append('\n');
                if (killAt == null || !line.Contains(killAt)) continue;
                host.Kill();
                break;
            }
            host.WaitForExit();
            return output.ToString();
        }

        public void Dispose() => Directory.Delete(Game, true);
    }
}
