/*
 * Turns Keplerian elements into a Cartesian state. Mean motion advances the mean anomaly from its
 * epoch, KeplerSolver gives the eccentric anomaly, and the position and velocity are built in the
 * orbit's own plane. A rotation by node, inclination and argument of periapsis then carries them
 * into the reference frame.
 */
namespace KSPVE.Pure.Space.Orbits;

using System;
using KSPVE.Pure.Numerics;

public static class OrbitMath {
    /// <summary>n = sqrt(mu / a^3), mean motion in rad/s.</summary>
    public static double MeanMotion(double mu, double a) => Math.Sqrt(mu / (a * a * a));

    public static double PeriodSeconds(double mu, double a) =>
        2.0 * Math.PI / MeanMotion(mu, a);

    /// <summary>Position and velocity in the orbit's reference frame, relative to the parent body.</summary>
    public static (Double3 position, Double3 velocity) StateAt(OrbitalElements el, double muM3PerS2, double timeSeconds) {
        double a = el.SemiMajorAxisMeters;
        double e = el.Eccentricity;
        double n = MeanMotion(muM3PerS2, a);
        // M is not wrapped here; SolveEccentricAnomaly reduces it.
        double M = el.MeanAnomalyAtEpochRadians + n * (timeSeconds - el.EpochSeconds);

        double E     = KeplerSolver.SolveEccentricAnomaly(M, e);
        double cosE  = Math.Cos(E);
        double sinE  = Math.Sin(E);
        // This is the minor-to-major axis ratio, b = a sqrt(1 - e^2), and is real only while e <=
        // 1.
        double sqrt1 = Math.Sqrt(1.0 - e * e);

        double r     = a * (1.0 - e * cosE);
        double x_pf  = a * (cosE - e);
        double y_pf  = a * sqrt1 * sinE;

        // sqrt(mu a)/r equals n a^2/r, the rate factor dE/dt times a.
        double vx_pf = -Math.Sqrt(muM3PerS2 * a) / r * sinE;
        double vy_pf =  Math.Sqrt(muM3PerS2 * a) / r * sqrt1 * cosE;

        double cosO = Math.Cos(el.LongitudeOfAscendingNodeRadians);
        double sinO = Math.Sin(el.LongitudeOfAscendingNodeRadians);
        double cosi = Math.Cos(el.InclinationRadians);
        double sini = Math.Sin(el.InclinationRadians);
        double cosw = Math.Cos(el.ArgumentOfPeriapsisRadians);
        double sinw = Math.Sin(el.ArgumentOfPeriapsisRadians);

        // pHat points toward periapsis and qHat 90 degrees ahead in the orbital plane; they are
        // the first two columns of Rz(Ω) Rx(i) Rz(ω).
        var pHat = new Double3(
            cosO * cosw - sinO * sinw * cosi,
            sinO * cosw + cosO * sinw * cosi,
            sinw * sini);
        var qHat = new Double3(
            -cosO * sinw - sinO * cosw * cosi,
            -sinO * sinw + cosO * cosw * cosi,
            cosw * sini);

        var position = pHat * x_pf + qHat * y_pf;
        var velocity = pHat * vx_pf + qHat * vy_pf;
        return (position, velocity);
    }
}
