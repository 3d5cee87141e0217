using KSPVE.Pure.Lighting;
using KSPVE.Pure.Numerics;

namespace KSPVE.Pure.Space.Particles
{
    /// <summary>
    /// The world a structure sits in at one game time: the body, and the star lighting it. The
    /// masses, distance, direction, luminosity and flux are worked out from the written fields.
    /// </summary>
    public sealed class StructureContext
    {
        public double Ut;
        public double BodyMu;
        public double BodyRadius;
        public bool HasStar;
        public double StarMu;
        public double StarRadius;
        public double StarTemperature;
        /// <summary>The body's position less the star's (m, world axes).</summary>
        public Double3 BodyFromStar;
        /// <summary>The body's velocity relative to the star (m/s).</summary>
        public Double3 BodyVelocity;
        /// <summary>Unit axis the structure turns about (world axes).</summary>
        public Double3 Axis;

        public double BodyMass => BodyMu / UniversalKepler.G;
        public double StarMass => HasStar ? StarMu / UniversalKepler.G : 0.0;
        public double StarDistance => HasStar ? BodyFromStar.Length : 0.0;

        /// <summary>Unit vector from the body to the star; +X when there is none.</summary>
        public Double3 ToStar => HasStar && BodyFromStar.LengthSquared > 0.0 ? (-BodyFromStar).Normalized() : Double3.UnitX;

        public double StarLuminosity => HasStar ? Evaporation.Luminosity(StarRadius, StarTemperature) : 0.0;

        /// <summary>Starlight at the body (W/m²); the Sun's at the Earth, 1361, when no star is known.</summary>
        public double LocalFlux => HasStar && StarDistance > 0.0 ? Photometry.FluxAtDistance(StarLuminosity, StarDistance) : 1361.0;
    }
}
