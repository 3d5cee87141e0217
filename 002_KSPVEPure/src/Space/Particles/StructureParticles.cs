/*
 * Lists seven structure kinds, distinct from the Stars namespace's StructureKind. It also holds
 * one particle: a sphere with position, radius, Reflect and Emit vectors, opacity and float
 * softness.
 */
using KSPVE.Pure.Numerics;

namespace KSPVE.Pure.Space.Particles
{
    public enum StructureKind
    {
        EvaporatingPlanet,
        ImpactDebris,
        Synestia,
        SuperPuff,
        RingingMoon,
        RubblePile,
        ToroidalPlanet,
    }

    public struct StructureParticle
    {
        public Double3 Position;
        public double Radius;
        public Double3 Reflect;
        public Double3 Emit;
        public double Opacity;
        public float Softness;
    }
}
