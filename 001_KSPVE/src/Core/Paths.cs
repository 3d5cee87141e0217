/*
 * Builds every path on each access from the game root made absolute, so nothing is cached; KSPVE's
 * own files sit under GameData/KSPVE/PluginData.
 */
using System.IO;

namespace KSPVE.Core {
    /// <summary>
    /// Locations of KSPVE's own files under its PluginData folder and of the stock folders it uses.
    /// </summary>
    internal static class Paths {
        public static string KspRoot { get { return Path.GetFullPath(KSPUtil.ApplicationRootPath); } }
        public static string GameDataDir { get { return Path.Combine(KspRoot, "GameData"); } }
        public static string ModDir { get { return Path.Combine(GameDataDir, "KSPVE"); } }
        public static string PluginDataDir { get { return Path.Combine(ModDir, "PluginData"); } }
        public static string UserConfigPath { get { return Path.Combine(PluginDataDir, "user.cfg"); } }
        public static string SessionMarkerPath { get { return Path.Combine(PluginDataDir, "session.marker"); } }
        /// <summary>
        /// The self-test screenshots are saved in this path's directory, next to the report.
        /// </summary>
        public static string SelfTestReportPath { get { return Path.Combine(Path.Combine(PluginDataDir, "selftest"), "report.json"); } }
        /// <summary>
        /// Folder of stock save games, where the self-test looks for its benchmark save.
        /// </summary>
        public static string SavesDir { get { return Path.Combine(KspRoot, "saves"); } }
        public static string BodyDumpPath { get { return Path.Combine(PluginDataDir, "bodies.tsv"); } }
    }
}
