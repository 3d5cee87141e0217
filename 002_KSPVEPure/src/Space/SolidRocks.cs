/*
 * Generates the solid bodies of a belt or disk near a point without storing them. Space around the
 * z axis is cut into rings, angular sectors and vertical layers. Each ring's sectors rotate at
 * that ring's Keplerian rate scaled by spin, and each cell gets a hashed key. The key places one
 * candidate at a jittered spot and decides, against RockFieldShape.Chance, whether the candidate
 * exists and how big it is. Because everything comes from the seed, the cell indices and the time,
 * repeated calls return the same rocks, and SolidRock.PositionAfter advances one exactly as its
 * ring turns.
 */
using System;
using System.Collections.Generic;
using KSPVE.Pure.Numerics;

namespace KSPVE.Pure.Space
{
    /// <summary>A solid field body rotating about the z axis: where it is, where it will be, and its velocity.</summary>
    public readonly struct SolidRock
    {
        public readonly long Id;
        public readonly Double3 Position;
        public readonly Double3 Velocity;
        public readonly double Radius;
        /// <summary>
        /// Radians per unit of dt, about the z axis. Near sets it to the ring's omega.
        /// </summary>
        public readonly double AngularSpeed;

        public SolidRock(long id, Double3 position, Double3 velocity, double radius, double angularSpeed)
        {
            Id = id;
            Position = position;
            Velocity = velocity;
            Radius = radius;
            AngularSpeed = angularSpeed;
        }

        /// <summary>
        /// Rigid rotation about z: z is unchanged. With the omega from Near, this equals the
        /// position that the same cell yields at ut + dt.
        /// </summary>
        public Double3 PositionAfter(double dt)
        {
            double angle = AngularSpeed * dt;
            double c = Math.Cos(angle);
            double s = Math.Sin(angle);
            return new Double3(Position.X * c - Position.Y * s, Position.X * s + Position.Y * c, Position.Z);
        }

        public Double3 VelocityAfter(double dt)
        {
            double angle = AngularSpeed * dt;
            double c = Math.Cos(angle);
            double s = Math.Sin(angle);
            return new Double3(Velocity.X * c - Velocity.Y * s, Velocity.X * s + Velocity.Y * c, Velocity.Z);
        }
    }

    /// <summary>Where a field's matter sits.</summary>
    public sealed class RockFieldShape
    {
        public double Inner, Outer, Thickness;
        public SpaceObjectKind Kind = SpaceObjectKind.AsteroidBelt;
        public double Spread = 1.0;
        public DiskGap[] Gaps = new DiskGap[0];
        /// <summary>
        /// Chance reads Gaps[0] to Gaps[GapCount − 1], so GapCount must not exceed Gaps.Length.
        /// </summary>
        public int GapCount;

        /// <summary>Relative density of matter at <paramref name="p"/>: radial profile, gaps and a Gaussian vertical falloff.</summary>
        public double Chance(Double3 p)
        {
            // r is the cylindrical radius, used for thickness. rho is the spherical distance, used
            // for the radial profile and gaps.
            double r = Math.Sqrt(p.X * p.X + p.Y * p.Y);
            double rho = p.Length;
            // Debris disks use a Gaussian around the mid radius. It is exp(-2) ≈ 0.135 at Inner
            // and at Outer.
            double mass = Kind == SpaceObjectKind.DebrisDisk
                ? Math.Exp(-2.0 * Sq((rho - 0.5 * (Inner + Outer)) / Math.Max(0.5 * (Outer - Inner), 1e-9)))
                : SmoothStep(Inner * 0.9, Inner * 1.15, rho) * (1.0 - SmoothStep(Outer * 0.85, Outer * 1.1, rho));
            if (mass <= 0.0) return 0.0;

            double gap = 1.0;
            for (int i = 0; i < GapCount; i++)
                gap *= 1.0 - Gaps[i].Depth * Math.Exp(-Sq((rho - Gaps[i].Radius) / Math.Max(Gaps[i].Width, 1e-9)));

            // The vertical Gaussian's width grows linearly with the cylindrical radius. At |z| =
            // half the factor is exp(-0.5) ≈ 0.61.
            double half = Math.Max(Thickness * r * Spread, 1e-6);
            return mass * gap * Math.Exp(-0.5 * Sq(p.Z / half));
        }

        private static double Sq(double x) => x * x;

        /// <summary>
        /// Cubic smoothstep. x is clamped, so values beyond a or b give exactly 0 or 1.
        /// </summary>
        private static double SmoothStep(double a, double b, double x)
        {
            double t = Math.Min(Math.Max((x - a) / (b - a), 0.0), 1.0);
            return t * t * (3.0 - 2.0 * t);
        }
    }

    /// <summary>Solid bodies carved from where the field's matter sits. Pure: the rocks are a function of time, not simulation state.</summary>
    public static class SolidRocks
    {
        public const double RealSpacing = 3.7e9;
        public const double RealMinRadius = 500.0;
        public const double RealMaxRadius = 50000.0;
        public const long MaxCells = 400000;

        /// <param name="into">Appended to in no order.</param>
        public static void Near(RockFieldShape shape, RockCollisions mode, double share, double gm, double spin, double spacing, double largest, double sizeSpread, ulong seed, double ut, Double3 center, double range, List<SolidRock> into)
        {
            // Realistic mode ignores share and spacing, using full density and the fixed
            // RealSpacing pitch.
            if (mode == RockCollisions.Off || gm <= 0.0) return;
            bool real = mode == RockCollisions.Realistic;
            double pitch = real ? RealSpacing : Math.Max(spacing, 1e-3);
            if (real) share = 1.0;
            if (share <= 0.0) return;

            double rMid = Math.Sqrt(center.X * center.X + center.Y * center.Y);
            // Ring and layer index ranges cover the search sphere plus one cell on each side.
            // Rings start at index 0.
            long r0 = Math.Max(0L, (long)Math.Floor((rMid - range) / pitch) - 1);
            long r1 = (long)Math.Floor((rMid + range) / pitch) + 1;
            long k0 = (long)Math.Floor((center.Z - range) / pitch) - 1;
            long k1 = (long)Math.Floor((center.Z + range) / pitch) + 1;
            double phase = Math.Atan2(center.Y, center.X);
            long cells = 0;

            for (long i = r0; i <= r1; i++)
            {
                double radius = (i + 0.5) * pitch;
                long sectors = Math.Max(1L, (long)Math.Floor(2.0 * Math.PI * radius / pitch));
                double width = 2.0 * Math.PI / sectors;
                // Each ring turns rigidly at the Keplerian rate of its centre radius, scaled by
                // spin. betaClock is how far it has turned by ut.
                double omega = spin * Math.Sqrt(gm / (radius * radius * radius));
                double betaClock = omega * ut;

                long sFrom, sTo;
                // A ring small enough for the padded search radius to reach its radius is scanned
                // whole. Otherwise only sectors within the arcsine half-angle of the centre's
                // direction are scanned, measured in the ring's rotating frame.
                if (range + 2.0 * pitch >= radius) { sFrom = 0; sTo = sectors - 1; }
                else
                {
                    double half = Math.Asin(Math.Min(1.0, (range + 2.0 * pitch) / radius));
                    double beta0 = phase - betaClock;
                    sFrom = (long)Math.Floor((beta0 - half) / width) - 1;
                    sTo = (long)Math.Floor((beta0 + half) / width) + 1;
                }

                for (long sec = sFrom; sec <= sTo; sec++)
                {
                    // Sector indices outside [0, sectors) are wrapped for the key, so a cell keeps
                    // its key however it was reached. The unwrapped sec still gives the same
                    // angle, because sectors · width is 2π.
                    long s = ((sec % sectors) + sectors) % sectors;
                    for (long k = k0; k <= k1; k++)
                    {
                        // Counts visited cells across all rings. Once MaxCells is passed, the call
                        // returns with the rocks added so far.
                        if (++cells > MaxCells) return;
                        ulong key = Key(seed, i, s, k);
                        // Each coordinate is jittered within the middle 60% of its cell, drawn
                        // from its own keyed value.
                        double rr = (i + 0.2 + 0.6 * Rng.U(key, 1)) * pitch;
                        double beta = betaClock + (sec + 0.2 + 0.6 * Rng.U(key, 2)) * width;
                        double zz = (k + 0.2 + 0.6 * Rng.U(key, 3)) * pitch;
                        var p = new Double3(rr * Math.Cos(beta), rr * Math.Sin(beta), zz);

                        double chance = share * shape.Chance(p);
                        // The candidate exists only when its keyed draw falls below share times
                        // the field density.
                        if (chance <= 0.0 || Rng.U(key, 4) >= chance) continue;

                        double size = Rng.U(key, 5);
                        // Realistic sizes follow a power law: a draw of 0 gives 500 m, 0.9 gives
                        // about 1256 m, capped at 50000 m. Otherwise sizeSpread blends from all
                        // largest (0) to 0.2–1.0 of largest (1). For example, a draw of 0.5 at
                        // spread 1 gives 0.3 · largest.
                        double r = real ? Math.Min(RealMinRadius * Math.Pow(Math.Max(1.0 - size, 1e-12), -0.4), RealMaxRadius)
                            : largest * (1.0 + (0.2 + 0.8 * size * size * size - 1.0) * Math.Min(Math.Max(sizeSpread, 0.0), 1.0));
                        // A rock counts if any part of it lies within range of center, not only
                        // its centre.
                        if ((p - center).Length > range + r) continue;

                        // The velocity of rigid rotation about z: omega × p, with no vertical
                        // part.
                        var v = new Double3(-omega * p.Y, omega * p.X, 0.0);
                        // Clearing the sign bit makes the Id non-negative.
                        into.Add(new SolidRock(((long)key) & long.MaxValue, p, v, r, omega));
                    }
                }
            }
        }

        /// <summary>FNV-1a over the body name and the field's slot in that body's list.</summary>
        public static ulong Seed(string body, int slot)
        {
            ulong h = 14695981039346656037;
            // A null body hashes like an empty name. Each UTF-16 char is XORed in whole, and the
            // ulong multiply wraps.
            string text = (body ?? string.Empty) + "#" + slot;
            for (int i = 0; i < text.Length; i++) { h ^= text[i]; h *= 1099511628211; }
            return h;
        }

        private static ulong Key(ulong seed, long i, long j, long k)
        {
            // The layer index is folded into the ring-and-sector key, and the result is mixed
            // again. The signed product wraps before the cast.
            return Rng.Mix(Rng.Key(seed, i, j) ^ (ulong)(k * -4417276706812531889L));
        }
    }
}
