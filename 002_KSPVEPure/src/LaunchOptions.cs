using System;

namespace KSPVE.Pure
{
    /// <summary>
    /// The plug-in's own options on the game's command line: -kspve-safe-mode, -kspve-selftest and
    /// -kspve-dump-bodies, in any case and with one or two dashes. Other arguments are ignored.
    /// </summary>
    public sealed class LaunchOptions
    {
        public bool ForceSafeMode { get; private set; }
        public bool SelfTest { get; private set; }
        public bool DumpBodies { get; private set; }

        public static LaunchOptions Parse(string[] args)
        {
            var options = new LaunchOptions();
            foreach (string arg in args ?? new string[0])
            {
                string name = (arg ?? "").TrimStart('-');
                if (Is(name, "kspve-safe-mode")) options.ForceSafeMode = true;
                else if (Is(name, "kspve-selftest")) options.SelfTest = true;
                else if (Is(name, "kspve-dump-bodies")) options.DumpBodies = true;
            }
            return options;
        }

        private static bool Is(string name, string option)
        {
            return string.Equals(name, option, StringComparison.OrdinalIgnoreCase);
        }
    }
}
