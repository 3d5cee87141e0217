namespace KSPVE.Pure.Config
{
    /// <summary>
    /// The plug-in's own settings, read from the KSPVE_SETTINGS nodes.
    /// </summary>
    public static class CoreSettings
    {
        // Declared first: the settings below are added to it as the class initialises.
        public static readonly SettingsSchema Schema = new SettingsSchema("KSPVE_SETTINGS");

        public static readonly BoolSetting Enabled = Schema.Add(new BoolSetting("enabled", true,
            "Master switch: with it off nothing is drawn."));

        public static readonly EnumSetting<LogLevel> MinLogLevel = Schema.Add(new EnumSetting<LogLevel>("minLogLevel",
            LogLevel.Info, "Messages below this level are not logged."));

        public static readonly IntSetting SelfTestFlightFrames = Schema.Add(new IntSetting("selfTestFlightFrames",
            600, 0, 100000, "Frames the self-test waits in FLIGHT before its screenshots."));
    }
}
