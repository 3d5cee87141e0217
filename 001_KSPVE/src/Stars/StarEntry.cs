/*
 * Holds one star body together with its profile, activity model and wind.
 */
using KSPVE.Pure.Stars;

namespace KSPVE.Stars
{
    internal sealed class StarEntry
    {
        public CelestialBody Body;
        public StarProfile Profile;
        public StarActivity Activity;
        public StarWind Wind;
    }
}
