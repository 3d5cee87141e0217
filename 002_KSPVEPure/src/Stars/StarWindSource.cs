using System;
using System.Collections.Generic;
using KSPVE.Pure.Numerics;
using KSPVE.Pure.SpaceWeather;

namespace KSPVE.Pure.Stars
{
    /// <summary>
    /// The space weather's source: each star's wind by the star's name. A star without a wind
    /// gets the quiet wind at the space weather's reference distance.
    /// </summary>
    public sealed class StarWindSource : ISolarWindSource
    {
        readonly Dictionary<string, StarWind> _winds = new Dictionary<string, StarWind>(StringComparer.Ordinal);

        /// <summary>Sets or replaces a star's wind.</summary>
        public void Set(string starName, StarWind wind)
        {
            lock (_winds) _winds[starName] = wind;
        }

        public void Clear()
        {
            lock (_winds) _winds.Clear();
        }

        public SolarWindState At(string star, Double3 position, double ut)
        {
            StarWind wind;
            lock (_winds) _winds.TryGetValue(star, out wind);
            return wind != null ? wind.At(position, ut) : SolarWindState.Quiet(position.Length, SpaceWeather.SpaceWeather.ReferenceDistance);
        }
    }
}
