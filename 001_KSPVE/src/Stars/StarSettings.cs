/*
 * Holds the global star display settings as static fields and overlays them from config nodes.
 * Reset restores the defaults, and each later Read applies only the keys its node carries, so
 * later nodes override earlier ones. A missing or unparseable value leaves the current setting in
 * place. ToNode writes the current values under the user node name in a form that Read parses
 * back.
 */
using System;
using System.Globalization;
using KSPVE.Pure.Config;
using KSPVE.Pure.Stars;

namespace KSPVE.Stars
{
    /// <summary>
    /// Per-install star settings, read from the star configs and then overlaid by the user node.
    /// </summary>
    internal static class StarSettings
    {
        public const string UserNode = "KSPVE_STARS_USER";

        public static bool Enabled = true;
        public static StarView View = StarView.HAlpha;
        public static double Visibility = 1.0;
        public static double LoopSize = 2.5;
        public static bool Prominences = true;

        /// <summary>Back to defaults.</summary>
        public static void Reset()
        {
            Enabled = true; View = StarView.HAlpha; Visibility = 1.0; LoopSize = 2.5; Prominences = true;
        }

        /// <summary>
        /// Takes the last value of each key, then clamps Visibility and LoopSize to zero or more,
        /// so a visibility of "-2" ends up as 0.
        /// </summary>
        public static void Read(CfgNode node)
        {
            string v;
            if ((v = node.GetLast("enabled")) != null) Enabled = Flag(v, Enabled);
            if ((v = node.GetLast("view")) != null) View = ParseView(v, View);
            if ((v = node.GetLast("visibility")) != null) Visibility = Num(v, Visibility);
            if ((v = node.GetLast("loopSize")) != null) LoopSize = Num(v, LoopSize);
            if ((v = node.GetLast("prominences")) != null) Prominences = Flag(v, Prominences);
            Visibility = Math.Max(Visibility, 0.0);
            LoopSize = Math.Max(LoopSize, 0.0);
        }

        /// <summary>
        /// Numbers are written in invariant culture with at most three decimals, so a LoopSize of
        /// 1.23456 is written as "1.235".
        /// </summary>
        public static CfgNode ToNode() =>
            new CfgNode(UserNode)
                .Add("enabled", Enabled ? "True" : "False")
                .Add("view", View.ToString())
                .Add("visibility", Visibility.ToString("0.###", CultureInfo.InvariantCulture))
                .Add("loopSize", LoopSize.ToString("0.###", CultureInfo.InvariantCulture))
                .Add("prominences", Prominences ? "True" : "False");

        private static StarView ParseView(string text, StarView fallback)
        {
            // Dropping hyphens and spaces lets "H-alpha" or "h alpha" match HAlpha without regard
            // to case.
            text = text.Trim().Replace("-", "").Replace(" ", "");
            foreach (StarView v in Enum.GetValues(typeof(StarView)))
                if (string.Equals(v.ToString(), text, StringComparison.OrdinalIgnoreCase)) return v;
            if (string.Equals(text, "halpha", StringComparison.OrdinalIgnoreCase)) return StarView.HAlpha;
            return fallback;
        }

        /// <summary>
        /// Accepts true or false in any case, or 1 or 0; any other text keeps the fallback.
        /// </summary>
        private static bool Flag(string text, bool fallback)
        {
            text = text.Trim();
            if (string.Equals(text, "true", StringComparison.OrdinalIgnoreCase) || text == "1") return true;
            if (string.Equals(text, "false", StringComparison.OrdinalIgnoreCase) || text == "0") return false;
            return fallback;
        }

        /// <summary>
        /// Parsing uses invariant culture, so "2,5" fails and keeps the fallback; NaN and
        /// infinities are rejected as well.
        /// </summary>
        private static double Num(string text, double fallback) =>
            double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
                && !double.IsNaN(v) && !double.IsInfinity(v) ? v : fallback;
    }
}
