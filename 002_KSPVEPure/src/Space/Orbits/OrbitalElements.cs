/*
 * Holds one orbit's classical Keplerian elements, immutably, in metres, radians and seconds, for
 * OrbitMath.StateAt to read.
 */
namespace KSPVE.Pure.Space.Orbits;

public sealed class OrbitalElements {
    public double SemiMajorAxisMeters { get; }
    public double Eccentricity { get; }
    public double InclinationRadians { get; }
    public double LongitudeOfAscendingNodeRadians { get; }
    public double ArgumentOfPeriapsisRadians { get; }
    /// <summary>
    /// This anomaly holds at EpochSeconds, and StateAt advances it by mean motion times the elapsed
    /// time.
    /// </summary>
    public double MeanAnomalyAtEpochRadians { get; }
    public double EpochSeconds { get; }

    public OrbitalElements(
        double semiMajorAxisMeters,
        double eccentricity,
        double inclinationRadians,
        double longitudeOfAscendingNodeRadians,
        double argumentOfPeriapsisRadians,
        double meanAnomalyAtEpochRadians,
        double epochSeconds) {
        // Values are stored as given, with no range checks or normalisation.
        SemiMajorAxisMeters               = semiMajorAxisMeters;
        Eccentricity                      = eccentricity;
        InclinationRadians                = inclinationRadians;
        LongitudeOfAscendingNodeRadians   = longitudeOfAscendingNodeRadians;
        ArgumentOfPeriapsisRadians        = argumentOfPeriapsisRadians;
        MeanAnomalyAtEpochRadians         = meanAnomalyAtEpochRadians;
        EpochSeconds                      = epochSeconds;
    }
}
