using System;

namespace KSPVE.Pure.Lighting
{
    /// <summary>
    /// Radiometric and photometric conversions, SI units.
    /// </summary>
    public static class Photometry
    {
        /// <summary>
        /// Flux (W/m²) at a distance (m) from a source of that luminosity (W): the inverse-square law.
        /// </summary>
        public static double FluxAtDistance(double luminosityWatts, double distanceMeters)
        {
            return luminosityWatts / (4 * Math.PI * distanceMeters * distanceMeters);
        }

        /// <summary>
        /// Illuminance (lx) of a flux (W/m²) at a luminous efficacy (lm/W); sunlight is about 93 lm/W.
        /// </summary>
        public static double IlluminanceLux(double fluxWattsPerM2, double luminousEfficacyLmPerW)
        {
            return fluxWattsPerM2 * luminousEfficacyLmPerW;
        }
    }
}
