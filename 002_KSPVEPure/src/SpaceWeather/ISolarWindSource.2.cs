using KSPVE.Pure.Numerics;

namespace KSPVE.Pure.SpaceWeather
{
    /// <summary>
    /// Wind state is looked up by star name, position and time ut.
    /// </summary>
    public interface ISolarWindSource
    {
        SolarWindState At(string star, Double3 position, double ut);
    }
}
