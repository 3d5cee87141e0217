using System;
using KSPVE.Pure.Atmospherics;

namespace KSPVE.Pure.Stars
{
    /// <summary>
    /// How much of a star shows past a body in front of it, and how much of its corona that lets
    /// be seen.
    /// </summary>
    public static class StarOptics
    {
        /// <summary>Fraction of the disc's light left uncovered (angles in radians), with the
        /// linear limb darkening of the star's temperature.</summary>
        public static double DiscVisibleFraction(double sunAngularRadius, double occluderAngularRadius, double separation, double temperature)
        {
            return Eclipse.VisibleFractionLimbDarkened(sunAngularRadius, occluderAngularRadius, separation, LimbDarkening(temperature), 24);
        }

        /// <summary>Visual-band coefficient u: about 0.6 for the Sun, 0.8 at 3500 K, 0.43 at
        /// 10000 K; at most 1, a dark limb.</summary>
        static double LimbDarkening(double temperature)
        {
            return Math.Min(0.6 * Math.Pow(5772.0 / temperature, 0.6), 1.0);
        }

        /// <summary>How visible the corona is, 1 at totality: the disc's glare hides it, halving
        /// it when a ten-thousandth of the disc's light is left and nearly hiding it at full disc.</summary>
        public static double CoronaVisibility(double visibleFraction)
        {
            return 1.0 / (1.0 + (visibleFraction / 1e-4));
        }
    }
}
