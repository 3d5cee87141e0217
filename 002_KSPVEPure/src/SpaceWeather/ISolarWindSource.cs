namespace KSPVE.Pure.SpaceWeather;

using System;
using KSPVE.Pure.Numerics;

/// <summary>
/// A source of solar wind conditions. Everything downstream reads the plain numbers it returns,
/// so it cannot tell a computed source from a measured one.
/// Wind state is looked up by star name, position and time ut.
/// </summary>
public interface ISolarWindSource {
    /// <summary>
    /// Solar wind state at a position relative to the star and a simulation time (seconds).
    /// </summary>
    SolarWindState At(string star, Double3 position, double ut);
}

/// <summary>
/// Everything that characterises the solar wind at one point. SI units throughout.
/// </summary>
public struct SolarWindState {
    /// <summary>Bulk flow speed, m/s.</summary>
    public double Speed;
    /// <summary>Proton number density, particles per cubic metre.</summary>
    public double Density;
    /// <summary>Magnetic field magnitude, tesla.</summary>
    public double FieldStrength;
    /// <summary>Out-of-the-plane component of the field, tesla. Negative is southward, which is
    /// what couples to a planet's own field.</summary>
    public double FieldNorth;
    /// <summary>Relative flux of energetic particles above the quiet level: 1 is quiet.</summary>
    public double EnergeticParticles;
    /// <summary>Nonzero inside a declared CME, where speed, density and field are far above quiet.</summary>
    public double InCme;

    /// <summary>Proton mass, kg.</summary>
    public const double ProtonMass = 1.67262192e-27;

    /// <summary>Dynamic pressure, Pa.</summary>
    public double DynamicPressure => Density * ProtonMass * Speed * Speed;

    /// <summary>Coupling between the wind and a planet's magnetosphere: the southward field times
    /// the speed, and zero for a northward field. Largest for fast wind through a strongly
    /// southward field.</summary>
    public double Coupling => FieldNorth < 0 ? -FieldNorth * Speed : 0;

    /// <summary>
    /// A quiet wind at a distance from the star, scaled from reference values at
    /// <paramref name="referenceDistance"/>: density by the inverse-square law, field by the
    /// inverse of distance. Speed is treated as constant, which is the crude part and is why a
    /// real source should supersede this.
    /// </summary>
    public static SolarWindState Quiet(double distance, double referenceDistance) {
        // Both distances are floored at 1 m, so a zero or negative distance cannot divide by zero.
        // At 2 AU, s = 2, giving a density of 1.25e6 /m^3 and a field of 2.5e-9 T.
        double s = Math.Max(distance, 1) / Math.Max(referenceDistance, 1);
        // InCme stays zero and FieldNorth zero, so the quiet model is never in a CME and its
        // Coupling is zero. At the reference distance, DynamicPressure is about 1.34e-9 Pa.
        return new SolarWindState {
            Speed              = 400e3,                        // m/s
            Density            = 5e6 / (s * s),                // /m^3
            FieldStrength      = 5e-9 / Math.Max(s, 1e-3),     // T
            FieldNorth         = 0,
            EnergeticParticles = 1,
        };
    }
}
