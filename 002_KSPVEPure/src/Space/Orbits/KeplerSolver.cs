/*
 * Solves Kepler's equation E - e sin E = M for the eccentric anomaly by Newton iteration;
 * OrbitMath.StateAt calls it on every state query.
 */
namespace KSPVE.Pure.Space.Orbits;

using System;

public static class KeplerSolver {
    private const double Tolerance = 1e-14;
    private const int MaxIterations = 50;

    /// <summary>Solve E - e sin E = M for E using Newton-Raphson from M + 0.85 e sign(sin M).</summary>
    public static double SolveEccentricAnomaly(double meanAnomalyRadians, double eccentricity) {
        double M = Math.IEEERemainder(meanAnomalyRadians, 2.0 * Math.PI);
        // IEEERemainder yields [-π, π], so moving -π up to π leaves M in (-π, π].
        if (M <= -Math.PI) M += 2.0 * Math.PI;

        if (eccentricity <= 0) return M;
        double sin = Math.Sin(M);
        double E = M + 0.85 * eccentricity * (sin < 0 ? -1 : 1);

        for (int i = 0; i < MaxIterations; i++) {
            double residual = (E - eccentricity * Math.Sin(E) - M) / (1.0 - eccentricity * Math.Cos(E));
            E -= residual;
            if (Math.Abs(residual) < Tolerance) break;
        }
        return E;
    }
}
