/*
 * Estimates light reflected by a Lambert-sphere body onto a point. The result is sun lux × (2/3
 * Bond albedo) × (R/d)² × Lambert phase. For albedo 0.3, phase 0 and d = 2R this gives 0.05 of the
 * sun's lux.
 */
using System;

namespace KSPVE.Pure.Atmospherics
{
    public static class Planetshine
    {
        public static double IlluminanceLux(double sunIlluminanceLux,
                                            double bondAlbedo,
                                            double bodyRadiusMeters,
                                            double distanceFromBodyCenterMeters,
                                            double phaseAngleRadians)
        {
            // Distances inside the body are raised to its radius, so the geometric factor never
            // exceeds 1.
            double d = Math.Max(distanceFromBodyCenterMeters, bodyRadiusMeters);
            double planeAlbedo = 2.0 / 3.0 * bondAlbedo;
            double geometric = (bodyRadiusMeters / d) * (bodyRadiusMeters / d);
            return sunIlluminanceLux * planeAlbedo * geometric * PhaseFunctions.LambertSphere(phaseAngleRadians);
        }
    }
}
