/*
 * Plain data for one star spot group: Dir and Axis vectors, half-separation, umbra and facula
 * radii, strength, flare, seed, age, polarity and area. It has no behaviour.
 */
using KSPVE.Pure.Numerics;

namespace KSPVE.Pure.Stars
{
    public struct SpotGroup
    {
        public Double3 Dir;
        public Double3 Axis;
        public double HalfSeparation;
        public double UmbraRadius;
        public double FaculaRadius;
        public double Strength;
        public double Flare;
        public double Seed;
        public double Age;
        public double Polarity;
        public double AreaMsh;
    }
}
