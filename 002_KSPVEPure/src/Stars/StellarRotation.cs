using System;

namespace KSPVE.Pure.Stars
{
    /// <summary>
    /// Differential rotation, omega = (2 pi / P_eq) (1 + B sin^2 lat + C sin^4 lat), in rad/s. The
    /// solar laws are divided by their equatorial rate, so the star's own period sets the scale.
    /// </summary>
    public static class StellarRotation
    {
        /// <summary>Sunspot-group tracer law (Howard et al.: 14.522 - 2.84 sin^2 deg/day).</summary>
        public static double Howard(double latitude, double equatorialPeriod)
        {
            return Rate(latitude, equatorialPeriod, -2.84 / 14.522, 0.0);
        }

        /// <summary>Magnetic-feature law (Snodgrass: 2.902 - 0.464 sin^2 - 0.328 sin^4 urad/s).</summary>
        public static double Snodgrass(double latitude, double equatorialPeriod)
        {
            return Rate(latitude, equatorialPeriod, -0.464 / 2.902, -0.328 / 2.902);
        }

        static double Rate(double latitude, double equatorialPeriod, double b, double c)
        {
            double s2 = Math.Sin(latitude) * Math.Sin(latitude);
            return 2.0 * Math.PI / equatorialPeriod * (1.0 + (b * s2) + (c * s2 * s2));
        }
    }
}
