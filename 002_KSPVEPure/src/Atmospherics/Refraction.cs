/*
 * Gives atmospheric refraction in arcminutes from apparent altitude (Bennett) or true altitude
 * (Saemundsson). It also gives a pressure–temperature factor to multiply those by, and the sun's
 * apparent vertical-to-true diameter ratio.
 */
using System;

namespace KSPVE.Pure.Atmospherics
{
    public static class Refraction
    {
        private const double DegToRad = Math.PI / 180.0;

        public static double BennettArcminutes(double apparentAltitudeDegrees)
        {
            // The floor at −1° keeps h + 4.4 positive and the tangent argument near 1.15°, away
            // from zero.
            double h = Math.Max(apparentAltitudeDegrees, -1.0);
            return 1.0 / Math.Tan((h + 7.31 / (h + 4.4)) * DegToRad);
        }

        public static double SaemundssonArcminutes(double trueAltitudeDegrees)
        {
            // The floor at −4° keeps the tangent argument near 5.3°.
            double h = Math.Max(trueAltitudeDegrees, -4.0);
            return 1.02 / Math.Tan((h + 10.3 / (h + 5.11)) * DegToRad);
        }

        public static double PressureTemperatureScale(double pressurePascals, double temperatureKelvin)
        {
            // Equals 1 at 101000 Pa and 283 K.
            return (pressurePascals / 101000.0) * (283.0 / temperatureKelvin);
        }

        public static double SunVerticalFlattening(double trueAltitudeOfCenterDegrees,
                                                   double sunAngularRadiusDegrees,
                                                   double scale)
        {
            double top = trueAltitudeOfCenterDegrees + sunAngularRadiusDegrees;
            double bottom = trueAltitudeOfCenterDegrees - sunAngularRadiusDegrees;
            double topApparent = top + scale * SaemundssonArcminutes(top) / 60.0;
            double bottomApparent = bottom + scale * SaemundssonArcminutes(bottom) / 60.0;
            // The lower limb is lifted more, so the ratio falls below 1. With the centre at 0°, a
            // 0.25° radius and scale 1, the top rises about 26.9′ and the bottom about 31.3′,
            // giving about 0.855.
            return (topApparent - bottomApparent) / (2.0 * sunAngularRadiusDegrees);
        }
    }
}
