namespace KSPVE.Pure.SpaceWeather;

using KSPVE.Pure.Numerics;

/// <summary>
/// The single access point the rest of the game uses for solar wind. Callers ask here and
/// never construct a source, so what is real is decided in one place: until a source is
/// installed this returns the quiet model.
/// </summary>
public static class SpaceWeather {
    /// <summary>Null means no live source, and callers get the quiet model.</summary>
    public static ISolarWindSource? Source;

    /// <summary>Reference distance for the quiet model, 1 AU in metres.</summary>
    public static double ReferenceDistance = 149597870700;

    /// <summary>
    /// The quiet model is used only when Source is null; an installed source's state is passed
    /// through as given. Source is read on each call, so it can be swapped at any time.
    /// </summary>
    public static SolarWindState At(string star, Double3 position, double ut) =>
        Source?.At(star, position, ut) ?? SolarWindState.Quiet(position.Length, ReferenceDistance);
}
