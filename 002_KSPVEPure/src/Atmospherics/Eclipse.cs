/*
 * Finds how much of the sun's disc stays visible while a circular occluder overlaps it. The result
 * runs from 0 to 1. Radii and centre separation must share one angular unit, and the sign of the
 * separation is ignored. The uniform version compares areas in closed form. The limb-darkened
 * version sums concentric rings of the sun's disc and asks CoveredArcFraction how much of each
 * ring lies behind the occluder.
 */
using System;

namespace KSPVE.Pure.Atmospherics
{
    public static class Eclipse
    {
        public static double VisibleFractionUniform(double sunAngularRadius,
                                                    double occluderAngularRadius,
                                                    double separation)
        {
            double a = sunAngularRadius, b = occluderAngularRadius, d = Math.Abs(separation);
            // Discs that are apart or only touch externally cover nothing.
            if (d >= a + b) return 1.0;
            double covered;
            // One disc lies inside the other, so the smaller disc is the covered area. An occluder
            // larger than the sun then yields 0.
            if (d <= Math.Abs(a - b))
            {
                double r = Math.Min(a, b);
                covered = Math.PI * r * r;
            }
            else
            {
                // x and y are the cosines of the half-angles of the overlap lens, seen from each
                // centre. Lens area is a²·acos(x) + b²·acos(y) − ½√kite. For a = b = d = 1 this
                // gives 2π/3 − √3/2 ≈ 1.228, so about 0.609 stays visible.
                double x = (d * d + a * a - b * b) / (2 * d * a);
                double y = (d * d + b * b - a * a) / (2 * d * b);
                double kite = (-d + a + b) * (d + a - b) * (d - a + b) * (d + a + b);
                // Clamp and Max absorb rounding that would push acos or sqrt out of domain near
                // tangency.
                covered = a * a * Math.Acos(Clamp(x)) + b * b * Math.Acos(Clamp(y))
                        - 0.5 * Math.Sqrt(Math.Max(kite, 0.0));
            }
            return Clamp01(1.0 - covered / (Math.PI * a * a));
        }

        public static double VisibleFractionLimbDarkened(double sunAngularRadius,
                                                         double occluderAngularRadius,
                                                         double separation,
                                                         double linearLimbDarkeningU,
                                                         int rings)
        {
            double a = sunAngularRadius, b = occluderAngularRadius, d = Math.Abs(separation);
            if (d >= a + b) return 1.0;
            // The check comes after the no-overlap test, so rings below 1 still return 1 for discs
            // that don't touch.
            if (rings < 1) throw new ArgumentOutOfRangeException("rings");

            double flux = 0.0, covered = 0.0;
            // Midpoint rule: ring i sits at radius (i + 0.5)·a/rings. The constant width cancels
            // in covered/flux.
            double dRho = a / rings;
            for (int i = 0; i < rings; i++)
            {
                double rho = (i + 0.5) * dRho;
                double mu = Math.Sqrt(Math.Max(1.0 - (rho / a) * (rho / a), 0.0));
                // Linear limb law I = 1 − u(1 − mu), multiplied by rho because a ring's area grows
                // with its radius.
                double w = (1.0 - linearLimbDarkeningU * (1.0 - mu)) * rho;
                flux += w;
                covered += w * CoveredArcFraction(rho, b, d);
            }
            return Clamp01(1.0 - covered / flux);
        }

        private static double CoveredArcFraction(double rho, double r, double d)
        {
            if (rho <= r - d) return 1.0;
            // The ring lies wholly outside the occluder, or wholly around it without touching.
            if (rho >= d + r || rho <= d - r) return 0.0;
            // The law of cosines gives the half-angle of the covered arc; dividing by π turns it
            // into a fraction of the full circle.
            return Math.Acos(Clamp((rho * rho + d * d - r * r) / (2 * rho * d))) / Math.PI;
        }

        private static double Clamp(double v) { if (v < -1.0) return -1.0; if (v > 1.0) return 1.0; return v; }
        private static double Clamp01(double v) { if (v < 0.0) return 0.0; if (v > 1.0) return 1.0; return v; }
    }
}
