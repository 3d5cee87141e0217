/*
 * Traces gas flowing from one star of a close binary into the other through the inner Lagrange
 * point L1. Bisection places L1 on the line between the stars, and the potential and closed-form
 * radii are given as fractions of the separation. Path integrates a particle from just inside L1
 * with RK4 in the co-rotating frame, then resamples the result to even arc-length spacing.
 * PathWithTurns continues that fall with a StreamSpiral that SpiralOf builds from the fall's last
 * two points, while EaseInto bends the fall onto a chosen point. No static state is kept, so
 * results depend only on the arguments.
 */
using System;
using System.Collections.Generic;
using KSPVE.Pure.Numerics;

namespace KSPVE.Pure.Space
{
    /// <summary>
    /// Units put the separation, total mass and orbital angular speed at 1. Mass ratio q splits the
    /// mass into 1/(1+q) at x1 = -m2 and q/(1+q) at x2 = m1, around a centre of mass at the origin.
    /// Every method floors q at 1e-9, except TidalRadius, which floors it at 0.
    /// </summary>
    public static class RocheStream
    {
        /// <summary>
        /// Upper clamp for the curve exponent that SpiralOf derives from a fall.
        /// </summary>
        public const double MaxSpiralCurve = 8.0;
        public const double EaseAngle = Math.PI / 4.0;

        /// <summary>
        /// Returns L1's distance from the body at x1 (mass 1/(1+q)). Example: q = 1 puts the bodies
        /// at -0.5 and 0.5, so L1 is at 0 and the result is 0.5.
        /// </summary>
        public static double L1FromCompact(double q)
        {
            q = Math.Max(q, 1e-9);
            double m1 = 1.0 / (1.0 + q);
            double m2 = q / (1.0 + q);
            double x1 = -m2;
            double x2 = m1;
            // The 1e-9 insets keep the bisection off the singularities at the two bodies. Slope is
            // positive just right of x1 and negative just left of x2, so exactly one bracketed
            // sign change is followed.
            double lo = x1 + 1e-9;
            double hi = x2 - 1e-9;
            // 200 halvings shrink the interval of width at most 1 far below double precision, so
            // the count is a ceiling, not a tolerance.
            for (int i = 0; i < 200; i++)
            {
                double mid = 0.5 * (lo + hi);
                if (Slope(mid, m1, m2, x1, x2) > 0.0)
                    lo = mid;
                else
                    hi = mid;
            }
            return 0.5 * (lo + hi) - x1;
        }

        /// <summary>
        /// The negative of the net x-acceleration of a particle at rest on the axis: both gravity
        /// terms minus the centrifugal term x. It is zero at L1.
        /// </summary>
        private static double Slope(double x, double m1, double m2, double x1, double x2)
        {
            return m1 * (x - x1) / Math.Pow(Math.Abs(x - x1), 3.0) +
                   m2 * (x - x2) / Math.Pow(Math.Abs(x - x2), 3.0) - x;
        }

        /// <summary>Effective potential of the rotating binary frame at <paramref name="p"/>, with its gradient.</summary>
        public static double Potential(double q, Double3 p, out Double3 gradient)
        {
            q = Math.Max(q, 1e-9);
            double m1 = 1.0 / (1.0 + q);
            double m2 = q / (1.0 + q);
            // These coordinates differ from L1FromCompact's: the m1 body sits at the origin, the
            // m2 body at (1,0,0), and the rotation axis passes through the centre of mass at x =
            // m2. c is the in-plane offset from that axis.
            var a = p - Double3.UnitX;
            var c = new Double3(p.X - m2, p.Y, 0.0);
            // Flooring the distances avoids division by zero at the body centres.
            double r1 = Math.Max(p.Length, 1e-12);
            double r2 = Math.Max(a.Length, 1e-12);
            // Term by term, this is the derivative of the returned value: m1 p / r1³ from -m1/r1,
            // m2 a / r2³ from -m2/r2, and -c from the centrifugal term.
            gradient = p * (m1 / (r1 * r1 * r1)) + a * (m2 / (r2 * r2 * r2)) - c;
            return -m1 / r1 - m2 / r2 - 0.5 * c.LengthSquared;
        }

        /// <summary>Radius at which the transferred gas circularises around the accretor, as a fraction of the separation.</summary>
        public static double CircularizationRadius(double q)
        {
            double l1 = L1FromCompact(q);
            // Example: q = 1 gives l1 = 0.5, so (1 + 1) · 0.5⁴ = 0.125 of the separation.
            return (1.0 + Math.Max(q, 1e-9)) * l1 * l1 * l1 * l1;
        }

        /// <summary>Tidal truncation radius of the accretion disk as a fraction of the separation.</summary>
        public static double TidalRadius(double q)
        {
            // Example: q = 1 gives 0.3. A negative q is treated as 0, giving 0.6.
            return 0.6 / (1.0 + Math.Max(q, 0.0));
        }

        /// <summary>
        /// L1FromCompact measures from the m1 body, which is exactly the origin Potential uses, so
        /// its result can be passed as the x coordinate without shifting. The gradient is
        /// discarded.
        /// </summary>
        public static double LobePotential(double q)
        {
            Double3 g;
            return Potential(q, new Double3(L1FromCompact(q), 0.0, 0.0), out g);
        }

        /// <summary>Eggleton approximation of the Roche lobe radius as a fraction of the separation.</summary>
        public static double LobeRadius(double q)
        {
            q = Math.Max(q, 1e-9);
            double qTwoThirds = Math.Pow(q, 2.0 / 3.0);
            // Here qTwoThirds holds q^(2/3). Example: q = 1 gives 0.49 / (0.6 + ln 2), about 0.379.
            return 0.49 * qTwoThirds / (0.6 * qTwoThirds + Math.Log(1.0 + Math.Pow(q, 1.0 / 3.0)));
        }

        /// <summary>RK4 fall-in from L1 in the rotating orbital plane, ending at <paramref name="stopRadius"/> or at closest approach, resampled to <paramref name="points"/> points.</summary>
        public static List<Double3> Path(double q, double stopRadius, int points, double launchSpeed = 0.02)
        {
            q = Math.Max(q, 1e-9);
            double m1 = 1.0 / (1.0 + q);
            double m2 = q / (1.0 + q);
            double x1 = -m2;
            double x2 = m1;
            // Shifts L1 back into the centre-of-mass frame used by Deriv.
            double l1 = x1 + L1FromCompact(q);

            // State layout is [x, y, vx, vy]. The particle starts 1e-4 from L1 on the x1 side,
            // moving toward x1 at launchSpeed.
            var s = new[] { l1 - 1e-4, 0.0, -launchSpeed, 0.0 };
            // Track points are stored relative to x1, so distances in the output are from the m1
            // body.
            var track = new List<Double3> { new Double3(s[0] - x1, s[1], 0.0) };
            const double h = 2e-4;
            double prev = double.MaxValue;
            // 200000 steps of h = 2e-4 cap the integration at 40 time units.
            for (int i = 0; i < 200000; i++)
            {
                Rk4(s, h, m1, m2, x1, x2);
                double radius = Math.Sqrt((s[0] - x1) * (s[0] - x1) + s[1] * s[1]);
                // Only every tenth step is kept, but the stopping point is always appended.
                if (i % 10 == 0)
                    track.Add(new Double3(s[0] - x1, s[1], 0.0));
                if (radius <= stopRadius)
                {
                    track.Add(new Double3(s[0] - x1, s[1], 0.0));
                    break;
                }
                // Stops at closest approach, when the radius starts growing again. This only
                // applies once the particle is more than 1e-3 inside L1's distance.
                if (radius > prev && radius < l1 - x1 - 1e-3)
                    break;
                prev = radius;
            }
            // Resample needs at least two output points, so points is floored at 2.
            return Resample(track, Math.Max(points, 2));
        }

        /// <summary>
        /// Classic fourth-order Runge–Kutta. It overwrites s in place, and each stage gets a fresh
        /// array from Add.
        /// </summary>
        private static void Rk4(double[] s, double h, double m1, double m2, double x1, double x2)
        {
            double[] k1 = Deriv(s, m1, m2, x1, x2);
            double[] k2 = Deriv(Add(s, k1, h / 2.0), m1, m2, x1, x2);
            double[] k3 = Deriv(Add(s, k2, h / 2.0), m1, m2, x1, x2);
            double[] k4 = Deriv(Add(s, k3, h), m1, m2, x1, x2);
            for (int i = 0; i < 4; i++)
                s[i] += h / 6.0 * (k1[i] + 2.0 * k2[i] + 2.0 * k3[i] + k4[i]);
        }

        private static double[] Add(double[] s, double[] k, double h)
        {
            return new[] { s[0] + h * k[0], s[1] + h * k[1], s[2] + h * k[2], s[3] + h * k[3] };
        }

        /// <summary>
        /// Equations of motion in a frame rotating at unit angular speed: 2vy and -2vx are the
        /// Coriolis terms, x and y the centrifugal terms, and then come both gravity terms.
        /// </summary>
        private static double[] Deriv(double[] s, double m1, double m2, double x1, double x2)
        {
            double x = s[0], y = s[1], vx = s[2], vy = s[3];
            double r1 = Math.Sqrt((x - x1) * (x - x1) + y * y);
            double r2 = Math.Sqrt((x - x2) * (x - x2) + y * y);
            double r13 = r1 * r1 * r1, r23 = r2 * r2 * r2;
            double ddx = 2.0 * vy + x - m1 * (x - x1) / r13 - m2 * (x - x2) / r23;
            double ddy = -2.0 * vx + y - m1 * y / r13 - m2 * y / r23;
            return new[] { vx, vy, ddx, ddy };
        }

        /// <summary>Spiral from radius <c>R0</c> toward <c>R1</c> over <c>Turns</c> turns; <c>Curve</c> shapes how the radius approaches <c>R1</c>.</summary>
        public readonly struct StreamSpiral
        {
            public readonly double R0, R1, A0, Sense, Turns, Curve;

            public StreamSpiral(double r0, double r1, double a0, double sense, double turns, double curve = 1.0)
            {
                R0 = r0;
                R1 = r1;
                A0 = a0;
                Sense = sense;
                Turns = turns;
                Curve = curve;
            }

            public Double3 At(double t)
            {
                double angle = A0 + Sense * 2.0 * Math.PI * Turns * t;
                // Radius moves from R0 at t = 0 to R1 at t = 1, and a larger Curve reaches R1
                // sooner. Example: R0 = 1, R1 = 0.85, Curve = 2, t = 0.5 gives 0.85 + 0.15 · 0.25
                // = 0.8875. Beyond t = 1 the radius stays at R1 while the angle keeps turning.
                double radius = R1 + (R0 - R1) * Math.Pow(Math.Max(1.0 - t, 0.0), Curve);
                return new Double3(radius * Math.Cos(angle), radius * Math.Sin(angle), 0.0);
            }

            /// <summary>The direction of travel along the spiral at <paramref name="t"/>.</summary>
            public Double3 DirectionAt(double t)
            {
                // Central difference with half-step 1e-5. Near t = 0 or t = 1 the sample clamps to
                // the range, so the difference becomes one-sided.
                return (At(Math.Min(t + 1e-5, 1.0)) - At(Math.Max(t + 1e-5 - 2.0e-5, 0.0))).Normalized();
            }

            /// <summary>The remainder of the spiral from <paramref name="t"/>, re-parameterised to run over [0, 1].</summary>
            public StreamSpiral From(double t)
            {
                t = Math.Min(Math.Max(t, 0.0), 1.0);
                // New parameter u maps to old t + u(1 − t) for both radius and angle, so the
                // remainder traces exactly the same points. For example, (1 − t)(1 − u) is the old
                // spiral's 1 − t.
                return new StreamSpiral(R1 + (R0 - R1) * Math.Pow(1.0 - t, Curve), R1, A0 + Sense * 2.0 * Math.PI * Turns * t, Sense, Turns * (1.0 - t), Curve);
            }
        }

        /// <summary>Spiral picked up at the end of <paramref name="fall"/>, turning the way the fall turns. A non-positive <paramref name="curve"/> is derived from the fall's last step, clamped to [1, <see cref="MaxSpiralCurve"/>].</summary>
        public static StreamSpiral SpiralOf(List<Double3> fall, double turns, double spiralTo, double curve = 1.0)
        {
            // The fall needs at least two points; Path always returns that many.
            var tip = fall[fall.Count - 1];
            var prev = fall[fall.Count - 2];
            // The sign of the z cross product of tip and last step: +1 when the fall turns
            // counterclockwise, -1 otherwise.
            double sense = tip.X * (tip.Y - prev.Y) - tip.Y * (tip.X - prev.X) >= 0.0 ? 1.0 : -1.0;
            double r0 = tip.Length;
            double r1 = r0 * spiralTo;
            double total = 2.0 * Math.PI * Math.Max(turns, 0.0);
            if (curve <= 0.0)
            {
                // The angle swept by the last step is wrapped into [-π, π]. speed is then dr/dθ,
                // which is negative while falling inward.
                double swept = sense * (Math.Atan2(tip.Y, tip.X) - Math.Atan2(prev.Y, prev.X));
                swept -= 2.0 * Math.PI * Math.Round(swept / (2.0 * Math.PI));
                double speed = (r0 - prev.Length) / Math.Max(swept, 1e-9);
                // At t = 0 the spiral's dr/dθ is -(r0 - r1)·curve/total, so this curve matches the
                // fall's slope. Example: r0 = 0.1, r1 = 0.085, one turn, speed = -0.01 gives 0.01
                // · 2π / 0.015 ≈ 4.19.
                curve = r0 - r1 > 1e-12 && total > 0.0 ? Math.Min(Math.Max(-speed * total / (r0 - r1), 1.0), MaxSpiralCurve) : 1.0;
            }
            return new StreamSpiral(r0, r1, Math.Atan2(tip.Y, tip.X), sense, Math.Max(turns, 0.0), curve);
        }

        /// <summary>The first <paramref name="keep"/> points of the fall, followed by a Hermite curve that leaves along the fall's last step and arrives at <paramref name="to"/> heading along <paramref name="toward"/>.</summary>
        public static List<Double3> EaseInto(List<Double3> fall, int keep, Double3 to, Double3 toward, int blendPoints)
        {
            // keep is clamped to at least 2 so a last step exists to set the outgoing direction.
            keep = Math.Min(Math.Max(keep, 2), fall.Count);
            var track = fall.GetRange(0, keep);
            var a = track[keep - 1];
            var outgoing = (track[keep - 1] - track[keep - 2]).Normalized();
            double span = (to - a).Length;
            // Both tangents are scaled to the chord length, so the curve's speed at either end is
            // comparable to the gap it spans.
            var p0 = outgoing * span;
            var p1 = toward.Normalized() * span;
            // Starts at i = 1 so a is not repeated, and i = blendPoints lands exactly on to. A
            // blendPoints of zero or less appends nothing.
            for (int i = 1; i <= blendPoints; i++)
            {
                double h = (double)i / blendPoints;
                double h2 = h * h;
                double h3 = h2 * h;
                track.Add(a * (2.0 * h3 - 3.0 * h2 + 1.0) + p0 * (h3 - 2.0 * h2 + h) + to * (-2.0 * h3 + 3.0 * h2) + p1 * (h3 - h2));
            }
            return track;
        }

        /// <summary>
        /// impact is the index of the fall's last point, where the spiral takes over. If turns is
        /// zero or less, only the fall is returned.
        /// </summary>
        public static List<Double3> PathWithTurns(double q, double stopRadius, int points, double turns, out int impact, double launchSpeed = 0.02, double spiralTo = 0.85)
        {
            var track = Path(q, stopRadius, points, launchSpeed);
            impact = track.Count - 1;
            if (turns <= 0.0)
                return track;

            var spiral = SpiralOf(track, turns, spiralTo);
            // Starts at t = 1/points because At(0) reproduces the fall's tip. These spiral points
            // are spaced evenly in t, not in arc length.
            for (int i = 1; i <= points; i++)
                track.Add(spiral.At((double)i / points));
            return track;
        }

        /// <summary>Resamples the uneven RK4 output to points at equal arc-length steps.</summary>
        internal static List<Double3> Resample(List<Double3> track, int n)
        {
            // cumulative[i] is the arc length up to point i.
            var cumulative = new double[track.Count];
            for (int i = 1; i < track.Count; i++)
                cumulative[i] = cumulative[i - 1] + (track[i] - track[i - 1]).Length;
            double total = cumulative[track.Count - 1];
            var output = new List<Double3>(n);
            int seg = 0;
            for (int i = 0; i < n; i++)
            {
                // Example: arc lengths 0, 1, 3 with n = 3 give targets 0, 1.5 and 3. The target
                // 1.5 lands in the second segment at f = 0.25.
                double target = total * i / (n - 1);
                while (seg < track.Count - 2 && cumulative[seg + 1] < target)
                    seg++;
                double width = cumulative[seg + 1] - cumulative[seg];
                // A zero-length segment gives f = 0, which avoids division by zero.
                double f = width > 0.0 ? (target - cumulative[seg]) / width : 0.0;
                output.Add(Double3.Lerp(track[seg], track[Math.Min(seg + 1, track.Count - 1)], Math.Min(Math.Max(f, 0.0), 1.0)));
            }
            return output;
        }
    }
}
