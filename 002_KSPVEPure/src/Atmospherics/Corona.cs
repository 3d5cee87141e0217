/*
 * Gives a corona's first-ring angular radius, in radians, as 1.22 times wavelength over droplet
 * diameter. For example, 550 nm light on 10 µm droplets gives about 0.067 rad.
 */
namespace KSPVE.Pure.Atmospherics
{
    public static class Corona
    {
        public static double FirstRingAngularRadiusRadians(double dropletDiameterMeters,
                                                           double wavelengthMeters)
        {
            return 1.22 * wavelengthMeters / dropletDiameterMeters;
        }
    }
}
