/*
 * Computes drag for a body inside a disk. Density turns the body's distance from the axis and its
 * height above the plane, both in horizon units, into a 0–1 weight. Compute uses that weight to
 * pull the body's velocity toward circular Keplerian motion in the plane and caps the result. Both
 * methods are pure functions of their arguments. The projections onto the plane are exact only
 * when normal has unit length.
 */
using System;
using KSPVE.Pure.Numerics;

namespace KSPVE.Pure.Space
{
    // Drag of a body moving through a disk: the gas there orbits at Keplerian speed, and friction pulls the body's
    // velocity toward it, weighted by the disk's density and capped at a maximum acceleration.
    public readonly struct DiskDragResult
    {
        public readonly Double3 Acceleration;
        public readonly double Weight;
        public readonly double RelativeSpeed;

        public DiskDragResult(Double3 acceleration, double weight, double relativeSpeed)
        {
            Acceleration = acceleration;
            Weight = weight;
            RelativeSpeed = relativeSpeed;
        }
    }

    // The disk's shape and the drag it exerts.
    public static class DiskDrag
    {
        public static double Density(Double3 position, Double3 normal, double horizon, double inner, double outer, double thickness)
        {
            // A non-positive horizon would be a divisor below, so it yields no disk at all.
            if (horizon <= 0.0)
                return 0.0;
            var up = Double3.Dot(position, normal);
            var cylindrical = (position - normal * up).Length / horizon;
            if (cylindrical <= 0.0)
                return 0.0;

            // The weight rises from 0 to 1 between 0.85 and 1.1 times inner, and falls back to 0
            // between 0.75 and 1.05 times outer. With inner 3 and outer 20 it is 1 from 3.3 to 15.
            var radial = SmoothStep(inner * 0.85, inner * 1.1, cylindrical) * (1.0 - SmoothStep(outer * 0.75, outer * 1.05, cylindrical));
            // Height over radius is compared to thickness, so the disk flares with distance. With
            // thickness 0.1, radius 10 and height 1.5, the ratio is 1.5, t is 0.25, the smoothstep
            // gives 0.156 and vertical is 0.844.
            var vertical = 1.0 - SmoothStep(1.2, 2.4, Math.Abs(up / horizon) / (thickness * cylindrical));
            return radial * vertical;
        }

        public static DiskDragResult Compute(Double3 position, Double3 velocity, Double3 normal, double spin, double mu, double horizon, double inner, double outer, double thickness, double timescale, double maxAccel)
        {
            // Timescale divides the acceleration below; default returns zero acceleration, weight
            // and speed.
            if (timescale <= 0.0)
                return default;

            var density = Density(position, normal, horizon, inner, outer, thickness);
            if (density <= 0.0)
                return default;

            var cylinder = position - normal * Double3.Dot(position, normal);
            var direction = spin < 0.0 ? -1.0 : 1.0;
            // A positive density means the cylindrical radius is positive, so the division by its
            // length is safe. Orbital speed is sqrt(mu/r) along normal × radial, reversed for
            // negative spin.
            var disk = Double3.Cross(normal, cylinder).Normalized() * (Math.Sqrt(mu / cylinder.Length) * direction);
            var relative = velocity - disk;

            // Linear drag: relative 10, density 0.5 and timescale 5 give a magnitude of 1 against
            // the motion.
            var acceleration = relative * (-density / timescale);
            var capR = outer * 0.75;
            // The cap grows inward of 0.75·outer. With outer 20, inner 3 and radius 5, it is 15/5
            // = 3 times maxAccel·density.
            var cap = maxAccel * density * Math.Max(1.0, capR / Math.Max(cylinder.Length / horizon, inner));
            var magnitude = acceleration.Length;
            if (magnitude > cap)
                acceleration = magnitude > 0.0 ? acceleration * (cap / magnitude) : Double3.Zero;

            return new DiskDragResult(acceleration, density, relative.Length);
        }

        /// <summary>
        /// Hermite step 3t²−2t³, with t clamped to [0,1] between the edges.
        /// </summary>
        private static double SmoothStep(double edge0, double edge1, double x)
        {
            var t = Math.Min(1, Math.Max(0, (x - edge0) / (edge1 - edge0)));
            return t * t * (3.0 - 2.0 * t);
        }
    }
}
