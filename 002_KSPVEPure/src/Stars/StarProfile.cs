using System.Globalization;
using KSPVE.Pure.Config;

namespace KSPVE.Pure.Stars
{
    /// <summary>
    /// A star's activity settings; the defaults are the Sun's. Config keys are the field names in
    /// camelCase, in SI units, except cyclePeriodYears and rotationPeriodDays.
    /// </summary>
    public sealed class StarProfile
    {
        const double Day = 86400.0;
        const double Year = 365.25 * Day;

        public string Body;
        public bool Enabled = true;
        /// <summary>Effective temperature, K.</summary>
        public double Temperature = 5772.0;
        /// <summary>Disc brightness for the shader, 1 for the Sun.</summary>
        public double DiscRadiance = 1.0;
        /// <summary>Activity multiplier, 1 for the Sun; 0 stops procedural CMEs.</summary>
        public double Activity = 1.0;
        /// <summary>Activity cycle, s (11 years).</summary>
        public double CyclePeriod = 11.0 * Year;
        /// <summary>Offset into the cycle, in cycles.</summary>
        public double CyclePhase;
        /// <summary>Sidereal rotation at the equator, s.</summary>
        public double EquatorialRotationPeriod = 25.05 * Day;
        public ulong Seed = 1;
        public bool Spots = true;
        public bool Prominences = true;
        public bool Cmes = true;
        /// <summary>Multiplies the chance that a flare or an eruptive filament launches a CME.</summary>
        public double CmeRate = 1.0;
        /// <summary>Drag parameter of the drag-based CME model, 1/m (0.2e-7 per km).</summary>
        public double Drag = 2e-11;
        /// <summary>Ambient wind speed that CMEs relax toward, m/s.</summary>
        public double WindSpeed = 400e3;

        public StarProfile Clone()
        {
            return (StarProfile)MemberwiseClone();
        }

        /// <summary>A copy of the basis with the node's keys laid over it; the basis is unchanged.
        /// A value that does not parse keeps the basis's.</summary>
        public static StarProfile From(CfgNode node, StarProfile basis)
        {
            var p = basis.Clone();
            p.Enabled = Flag(node, "enabled", p.Enabled);
            p.Temperature = Num(node, "temperature", p.Temperature);
            p.DiscRadiance = Num(node, "discRadiance", p.DiscRadiance);
            p.Activity = Num(node, "activity", p.Activity);
            p.CyclePeriod = Num(node, "cyclePeriodYears", p.CyclePeriod, Year);
            p.CyclePhase = Num(node, "cyclePhase", p.CyclePhase);
            p.EquatorialRotationPeriod = Num(node, "rotationPeriodDays", p.EquatorialRotationPeriod, Day);
            if (ulong.TryParse(node.GetLast("seed"), NumberStyles.Integer, CultureInfo.InvariantCulture, out ulong seed))
                p.Seed = seed;
            p.Spots = Flag(node, "spots", p.Spots);
            p.Prominences = Flag(node, "prominences", p.Prominences);
            p.Cmes = Flag(node, "cmes", p.Cmes);
            p.CmeRate = Num(node, "cmeRate", p.CmeRate);
            p.Drag = Num(node, "drag", p.Drag);
            p.WindSpeed = Num(node, "windSpeed", p.WindSpeed);
            return p;
        }

        static double Num(CfgNode node, string key, double fallback, double unit = 1.0)
        {
            return double.TryParse(node.GetLast(key), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v * unit : fallback;
        }

        static bool Flag(CfgNode node, string key, bool fallback)
        {
            return bool.TryParse(node.GetLast(key), out bool v) ? v : fallback;
        }
    }
}
