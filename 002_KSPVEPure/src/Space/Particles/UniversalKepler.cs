namespace KSPVE.Pure.Space.Particles;

using System;
using KSPVE.Pure.Numerics;

/// <summary>
/// Position and velocity of a body on a Keplerian orbit at any time, given its state now.
/// The universal variable formulation: one equation covers every conic section, so the same
/// routine answers for a circle, an ellipse, a parabola and a hyperbola.
///
/// A non-positive gravitational parameter gives a repulsive central force, which is stepped
/// numerically rather than solved in closed form.
/// </summary>
public static class UniversalKepler
{
    /// <summary>
    /// Newton's gravitational constant in SI units; a mass in kilograms times G gives mu in
    /// m^3/s^2.
    /// </summary>
    public const double G = 6.6743e-11;

    /// <summary>
    /// State after <paramref name="dt"/> seconds from (<paramref name="r0"/>, <paramref name="v0"/>)
    /// about a central body of gravitational parameter <paramref name="mu"/> (m^3/s^2).
    /// A negative <paramref name="mu"/> makes the central force repulsive.
    /// </summary>
    public static void Propagate(double mu, Double3 r0, Double3 v0, double dt,
                                 out Double3 r, out Double3 v) {
        // The outputs start as the input state, so every early return below hands back the state
        // unchanged.
        r = r0;
        v = v0;
        if (dt == 0d) return;

        double r0Length = r0.Length;
        // A body at the centre has no orbit to solve, so it is left where it is.
        if (r0Length <= 0d) return;

        if (mu <= 0d) {
            // Repulsive takes the magnitude, so the sign is flipped here. A mu of exactly zero
            // also comes this way, gets no force, and drifts in a straight line.
            Repulsive(-mu, r0, v0, dt, out r, out v);
            return;
        }

        double sqrtMu = Math.Sqrt(mu);
        double radialVelocity = Double3.Dot(r0, v0) / r0Length;

        // Reciprocal of the semi-major axis: positive for an ellipse, zero for a parabola,
        // negative for a hyperbola.
        double oneOverA = 2d / r0Length - v0.LengthSquared / mu;

        double x;
        if (oneOverA > 1e-14) {
            // A bound orbit repeats, so the elapsed time is first wound back into one period.
            double period = 2d * Math.PI / (sqrtMu * Math.Pow(oneOverA, 1.5));
            // The remainder lies within half a period either side of zero, so the solver starts
            // near its answer. For example, 1.25 periods becomes 0.25 of a period.
            dt = Math.IEEERemainder(dt, period);
        }
        x = sqrtMu * Math.Abs(oneOverA) * dt;
        // Unbound and near-parabolic orbits start from the logarithmic hyperbolic guess, and fall
        // back to a linear one where that guess is not finite or the orbit is nearly parabolic.
        if (oneOverA <= 1e-14) {
            x = Math.Sign(dt)
                * Math.Sqrt(-1d / (Math.Abs(oneOverA) > 1e-14 ? oneOverA : -1e-14))
                * Math.Log(Math.Max(
                    -2d * mu * oneOverA * dt
                    / (Double3.Dot(r0, v0) + Math.Sign(dt) * Math.Sqrt(-mu / oneOverA)
                       * (1d - r0Length * oneOverA)),
                    1e-30));
            if (double.IsNaN(x) || double.IsInfinity(x) || Math.Abs(oneOverA) < 1e-12) x = sqrtMu * dt / r0Length;
        }

        double z = 0;
        double c = 0.5, s = 1d / 6d;
        const double eps = 1e-11;
        // Newton's method on the universal Kepler equation, each step limited to four times |x|.
        for (int guard = 0; guard < 100; guard++) {
            z = oneOverA * x * x;
            Stumpff(z, out c, out s);
            double numerator = r0Length * radialVelocity / sqrtMu * x * x * c + (1d - oneOverA * r0Length) * x * x * x * s
                                   + r0Length * x - sqrtMu * dt;
            double slope = r0Length * radialVelocity / sqrtMu * x * (1d - z * s) + (1d - oneOverA * r0Length) * x * x * c + r0Length;
            double delta = numerator / slope;
            if (double.IsNaN(delta) || double.IsInfinity(delta)) break;      // the slope vanished or overflowed
            double step = Math.Max(Math.Abs(x), 1d) * 4;
            if (Math.Abs(delta) > step) delta = Math.Sign(delta) * step;
            x -= delta;
            // Converged once the step is below 1e-11 relative to |x|, or below 1e-11 outright when
            // |x| is under 1.
            if (Math.Abs(delta) < eps * Math.Max(1, Math.Abs(x))) break;
        }

        z = oneOverA * x * x;
        Stumpff(z, out c, out s);

        // The f and g functions give the state directly.
        double f = 1d - x * x / r0Length * c;
        // dt is the wound-back interval, the same one the solver used, so g agrees with x.
        double g = dt - x * x * x / sqrtMu * s;
        r = r0 * f + v0 * g;

        double rn = r.Length;
        // fdot needs the new radius, so r has to be formed before this.
        double fdot = sqrtMu / (rn * r0Length) * (z * s - 1) * x;
        double gdot = 1d - x * x / rn * c;
        v = r0 * fdot + v0 * gdot;
    }

    /// <summary>
    /// Stumpff's C(z) and S(z), defined over the whole real line rather than per conic. Near
    /// zero they are taken from their Taylor series, where the closed forms lose precision.
    /// </summary>
    public static void Stumpff(double z, out double c, out double s) {
        if (z > 1e-6) {
            double sz = Math.Sqrt(z);
            c = (1d - Math.Cos(sz)) / z;
            s = (sz - Math.Sin(sz)) / (sz * sz * sz);
        } else if (z < -1e-6) {
            double sz = Math.Sqrt(-z);
            c = (Math.Cosh(sz) - 1d) / -z;
            s = (Math.Sinh(sz) - sz) / (sz * sz * sz);
        } else {
            // C = 1/2 - z/24 + z^2/720 - ..., S = 1/6 - z/120 + z^2/5040 - ...
            c = 0.5 - z / 24d + z * z / 720d;
            s = 1d / 6d - z / 120d + z * z / 5040d;
        }
    }

    // A repulsive inverse-square force, integrated over the interval with 64 fixed
    // fourth-order Runge-Kutta steps.
    private static void Repulsive(double push, Double3 r0, Double3 v0, double dt,
                                  out Double3 r, out Double3 v) {
        const int steps = 64;
        // h carries the sign of dt, so a negative interval integrates backwards.
        double h = dt / steps;
        r = r0;
        v = v0;
        for (int i = 0; i < steps; i++) {
            Double3 k1v = v,                  k1a = Accel(push, r);
            Double3 k2v = v + k1a * (h * .5), k2a = Accel(push, r + k1v * (h * .5));
            Double3 k3v = v + k2a * (h * .5), k3a = Accel(push, r + k2v * (h * .5));
            Double3 k4v = v + k3a * h,        k4a = Accel(push, r + k3v * h);
            r += (k1v + k2v * 2 + k3v * 2 + k4v) * (h / 6);
            v += (k1a + k2a * 2 + k3a * 2 + k4a) * (h / 6);
        }
    }

    private static Double3 Accel(double push, Double3 r) {
        // The floor stops a body at the centre from dividing by zero. There r is zero, so its
        // acceleration is zero too.
        double d = Math.Max(r.Length, 1e-9);
        return r * (push / (d * d * d));
    }
}
