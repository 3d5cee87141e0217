using System;

namespace KSPVE.Pure.Space.Particles
{
    /// <summary>
    /// How a close-in planet loses its gas envelope to its star: XUV-driven (energy-limited)
    /// escape, overflow of its Roche lobe, and, once bare, rock vapour off its dayside.
    /// </summary>
    public static class Evaporation
    {
        internal const double Sigma = 5.670374e-8;
        private const double Boltzmann = 1.380649e-23;
        private const double AtomicMass = 1.66053907e-27;
        private const double LightSpeed = 2.99792458e8;
        /// <summary>Mean molecular weight of silicate vapour (amu).</summary>
        private const double RockVapourMu = 60.0;

        /// <summary>SI units throughout; StarAgeGyr in 10⁹ years.</summary>
        public struct Inputs
        {
            public double PlanetMass, PlanetRadius, StarMass, StarRadius, StarTemperature, StarLuminosity, Distance;
            public double AtmosphereLeft, CoreMassFraction, CoreDensity, StarAgeGyr, XuvFractionOverride;
            public double Efficiency, BondAlbedo, EnvelopeMu;
        }

        /// <summary>4πR²σT⁴ (W).</summary>
        public static double Luminosity(double starRadius, double kelvin)
        {
            return 4.0 * Math.PI * starRadius * starRadius * Sigma * Math.Pow(kelvin, 4.0);
        }

        /// <summary>Radiation pressure over gravity on a grain of radius s: 3 L Q / (16 π G M c ρ s).</summary>
        public static double GrainBeta(double luminosity, double starMass, double grainDensity, double grainRadius, double q)
        {
            return 3.0 * luminosity * q / (16.0 * Math.PI * UniversalKepler.G * starMass * LightSpeed * grainDensity * grainRadius);
        }

        public static EvaporationState Evaluate(Inputs x)
        {
            var s = new EvaporationState();
            double left = Math.Min(Math.Max(x.AtmosphereLeft, 0.0), 1.0);
            double core = x.CoreMassFraction * x.PlanetMass;
            double coreRadius = Math.Pow(3.0 * core / (4.0 * Math.PI * x.CoreDensity), 1.0 / 3.0);
            double full = Math.Max(x.PlanetRadius, coreRadius);
            s.AtmosphereLeft = left;
            s.Mass = core + (left * (x.PlanetMass - core));
            // The envelope's volume goes with its mass: the full radius at 1, the bare core at 0.
            s.Radius = Math.Pow(Cube(coreRadius) + (left * (Cube(full) - Cube(coreRadius))), 1.0 / 3.0);
            s.Distance = x.Distance;
            s.HillRadius = x.Distance * Math.Pow(s.Mass / (3.0 * x.StarMass), 1.0 / 3.0);
            s.LobeRadius = RocheStream.LobeRadius(s.Mass / x.StarMass) * x.Distance;
            s.FillFactor = s.Radius / s.LobeRadius;

            // Saturated at 10^-3.5 of the light for the first 0.1 Gyr, then fading as age^-1.5.
            double xuv = x.XuvFractionOverride > 0.0 ? x.XuvFractionOverride : 3.16e-4 * Math.Min(1.0, Math.Pow(x.StarAgeGyr / 0.1, -1.5));
            double area = 4.0 * Math.PI * x.Distance * x.Distance;
            s.XuvLuminosity = xuv * x.StarLuminosity;
            s.XuvFlux = s.XuvLuminosity / area;
            s.SubstellarTemperature = Math.Pow((1.0 - x.BondAlbedo) * x.StarLuminosity / area / Sigma, 0.25);

            // Erkaev et al. (2007): gas lifted to the Hill radius need not climb out of the whole
            // well. Floored where the planet nearly fills it and overflow takes over.
            double xi = s.HillRadius / s.Radius;
            s.ErkaevK = Math.Max(1.0 - (1.5 / xi) + (0.5 / (xi * xi * xi)), 0.01);
            if (left > 0.0)
            {
                s.EnergyLimited = x.Efficiency * Math.PI * s.XuvFlux * Cube(s.Radius) / (UniversalKepler.G * s.Mass * s.ErkaevK);
                // The envelope beyond the lobe leaves across it at the gas's sound speed.
                double sound = Math.Sqrt(Boltzmann * s.SubstellarTemperature / (x.EnvelopeMu * AtomicMass));
                s.RocheOverflow = left * (x.PlanetMass - core) * Math.Max(1.0 - Math.Pow(s.FillFactor, -3.0), 0.0) * sound / s.LobeRadius;
            }

            double t = s.SubstellarTemperature;
            if (t > 0.0)
            {
                // Hertz-Knudsen evaporation of silicate rock over the dayside, P = e^(34 - 65000/T)
                // dyn/cm², of which the share e^-λ is fast enough to escape.
                double flux = 0.1 * Math.Exp(34.0 - (65000.0 / t)) * Math.Sqrt(RockVapourMu * AtomicMass / (2.0 * Math.PI * Boltzmann * t));
                s.DustSublimation = flux * Math.PI * s.Radius * s.Radius * Math.Exp(-Structures.EnvelopeLambda(s.Mass, s.Radius, t, RockVapourMu));
            }

            s.Total = left > 0.0 ? s.EnergyLimited + s.RocheOverflow : s.DustSublimation;
            return s;
        }

        /// <summary>
        /// The share of the envelope left <paramref name="elapsed"/> seconds after it held
        /// <paramref name="start"/>, integrating the gas loss as the planet shrinks.
        /// </summary>
        public static double AtmosphereAfter(Inputs x, double start, double elapsed)
        {
            double envelope = (1.0 - x.CoreMassFraction) * x.PlanetMass;
            double left = start;
            double t = 0.0;
            // Each step takes at most 2% of what is left, and 0.0002 of the envelope near the end.
            for (int i = 0; i < 10000 && envelope > 0.0 && left > 0.0 && t < elapsed; i++)
            {
                x.AtmosphereLeft = left;
                EvaporationState s = Evaluate(x);
                double rate = (s.EnergyLimited + s.RocheOverflow) / envelope;
                if (!(rate > 0.0))
                {
                    break;
                }

                double step = Math.Min(elapsed - t, 0.02 * Math.Max(left, 0.01) / rate);
                left -= rate * step;
                t += step;
            }

            return Math.Max(left, 0.0);
        }

        private static double Cube(double v) => v * v * v;
    }
}
