/*
 * Computes prism minimum deviation and the parhelion offset, in degrees. For n = 1.31 and a 60°
 * prism, the deviation is 2·asin(0.655) − 60 ≈ 21.8°.
 */
using System;

namespace KSPVE.Pure.Atmospherics
{
    public static class IceHalo
    {
        private const double DegToRad = Math.PI / 180.0;
        private const double RadToDeg = 180.0 / Math.PI;

        public static double MinimumDeviationDegrees(double refractiveIndex,
                                                     double prismAngleDegrees)
        {
            double arg = refractiveIndex * Math.Sin(prismAngleDegrees * DegToRad / 2.0);
            // No ray leaves the prism at minimum deviation, so NaN is returned.
            if (arg > 1.0) return double.NaN;
            return 2.0 * Math.Asin(arg) * RadToDeg - prismAngleDegrees;
        }

        public static double ParhelionOffsetDegrees(double solarElevationDegrees,
                                                    double refractiveIndex)
        {
            double el = solarElevationDegrees * DegToRad;
            double sin = Math.Sin(el);
            double effectiveIndex = Math.Sqrt(refractiveIndex * refractiveIndex - sin * sin) / Math.Cos(el);
            return MinimumDeviationDegrees(effectiveIndex, 60.0);
        }
    }
}
