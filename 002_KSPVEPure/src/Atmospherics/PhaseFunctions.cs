/*
 * Scattering phase functions. LambertSphere takes a phase angle in radians: it is 1 at 0 and falls
 * to 0 at π. HenyeyGreenstein, Rayleigh and CornetteShanks take the cosine of the scattering angle
 * and integrate to 1 over the sphere. Their asymmetry g is positive for forward scattering.
 */
using System;

namespace KSPVE.Pure.Atmospherics
{
    public static class PhaseFunctions
    {
        public static double LambertSphere(double phaseAngleRadians)
        {
            double t = phaseAngleRadians;
            return (Math.Sin(t) + (Math.PI - t) * Math.Cos(t)) / Math.PI;
        }

        public static double HenyeyGreenstein(double cosTheta, double g)
        {
            return (1.0 - g * g) / (4.0 * Math.PI * Math.Pow(1.0 + g * g - 2.0 * g * cosTheta, 1.5));
        }

        public static double Rayleigh(double cosTheta)
        {
            return (3.0 / (16.0 * Math.PI)) * (1.0 + cosTheta * cosTheta);
        }

        public static double CornetteShanks(double cosTheta, double g)
        {
            return (3.0 * (1.0 - g * g) * (1.0 + cosTheta * cosTheta))
                 / (8.0 * Math.PI * (2.0 + g * g) * Math.Pow(1.0 + g * g - 2.0 * g * cosTheta, 1.5));
        }
    }
}
