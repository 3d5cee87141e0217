/*
 * Plain mutable struct of doubles named after a planet's atmospheric escape quantities. These
 * cover remaining atmosphere, body and orbit sizes, Hill and lobe radii, XUV inputs, several loss
 * terms and a Total. It has no methods, so nothing here keeps the fields consistent.
 */
using KSPVE.Pure.Numerics;

namespace KSPVE.Pure.Space.Particles
{
    public struct EvaporationState
    {
        public double AtmosphereLeft;
        public double Mass;
        public double Radius;
        public double Distance;
        public double HillRadius;
        public double LobeRadius;
        public double FillFactor;
        public double XuvLuminosity;
        public double XuvFlux;
        public double ErkaevK;
        public double EnergyLimited;
        public double RocheOverflow;
        public double DustSublimation;
        public double SubstellarTemperature;
        public double Total;
    }
}
