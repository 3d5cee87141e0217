using System;
using System.Collections.Generic;
using System.Linq;
using KSPVE.Pure.Config;
using KSPVE.Pure.Numerics;
using KSPVE.Pure.Space;
using KSPVE.Pure.Space.Orbits;
using KSPVE.Pure.Space.Particles;
using Xunit;

namespace KSPVE.Tests
{
    /// <summary>The engine-free space model: particle structures, evaporation, orbits, disks, streams and rocks.</summary>
    public class SpaceModelTests
    {
        private const double SunMu = 1.32712440018e20;

        /// <summary>A hot Jupiter 0.05 AU from a Sun-like star on a circular orbit, or another planet.</summary>
        private static StructureContext HotJupiter(double ut, double mu = 1.26686534e17, double radius = 7.1492e7, double d = 7.5e9)
        {
            return new StructureContext
            {
                Ut = ut, BodyMu = mu, BodyRadius = radius, HasStar = true, StarMu = SunMu,
                StarRadius = 6.957e8, StarTemperature = 5772, BodyFromStar = new Double3(d, 0, 0),
                BodyVelocity = new Double3(0, Math.Sqrt(SunMu / d), 0), Axis = Double3.UnitY
            };
        }

        private static StructureConfig Config(StructureKind kind, params (string Key, double Value)[] values)
        {
            var config = new StructureConfig { Kind = kind };
            config.Set("count", 400);
            foreach (var (key, value) in values) config.Set(key, value);
            return config;
        }

        [Theory]
        [InlineData(StructureKind.EvaporatingPlanet)]
        [InlineData(StructureKind.ImpactDebris)]
        [InlineData(StructureKind.Synestia)]
        [InlineData(StructureKind.SuperPuff)]
        [InlineData(StructureKind.RingingMoon)]
        [InlineData(StructureKind.RubblePile)]
        [InlineData(StructureKind.ToroidalPlanet)]
        public void GenerateFillsTheSetTheSameWayEveryTime(StructureKind kind)
        {
            var config = Config(kind, ("speculative", 1), ("startAgeHours", 30));
            var first = new ParticleSet();
            var second = new ParticleSet();
            Structures.Generate(config, HotJupiter(5e4), first);
            Structures.Generate(config, HotJupiter(5e4), second);
            Structures.Generate(config, HotJupiter(5e4), second);

            Assert.InRange(first.Count, 100, 420);
            Assert.Equal(first.Count, second.Count);
            for (int i = 0; i < first.Count; i++)
            {
                Assert.Equal(first.Items[i].Position, second.Items[i].Position);
                Assert.Equal(first.Items[i].Reflect, second.Items[i].Reflect);
                Assert.False(double.IsNaN(first.Items[i].Position.Length + first.Items[i].Radius));
            }
        }

        [Fact]
        public void ATorusIsDrawnOnlyWhenSpeculative()
        {
            var set = new ParticleSet();
            set.Add(Double3.Zero, 1, Double3.Zero, Double3.Zero, 1, 0);
            Structures.Generate(Config(StructureKind.ToroidalPlanet), HotJupiter(0), set);
            Assert.Equal(0, set.Count);
        }

        [Fact]
        public void TheEvaporatingPlanetLosesItsAtmosphereOverTime()
        {
            // A young sub-Neptune 0.02 AU from its star, at a billion times the game's pace.
            StructureContext At(double ut) => HotJupiter(ut, 3.986e15, 2.5e7, 3e9);
            var config = Config(StructureKind.EvaporatingPlanet, ("evolve", 1), ("ageRate", 1e9), ("starAgeGyr", 0.05));
            double early = Structures.AtmosphereNow(config, At(1e6));
            double late = Structures.AtmosphereNow(config, At(1e7));
            Assert.InRange(early, 0.5, 0.99);
            Assert.InRange(late, 0.0, early - 0.1);

            EvaporationState now = Structures.EvaporationNow(config, At(1e7));
            Assert.Equal(late, now.AtmosphereLeft);
            Assert.Equal(now.EnergyLimited + now.RocheOverflow, now.Total);
            Assert.True(now.EnergyLimited > 0);

            // Without evolution, or at no elapsed time, the configured share stays.
            config.Set("evolve", 0);
            Assert.Equal(1.0, Structures.AtmosphereNow(config, At(1e7)));
            config.Set("atmosphereLeft", 0);
            EvaporationState bare = Structures.EvaporationNow(config, At(1e7));
            Assert.Equal(0, bare.EnergyLimited);
            Assert.Equal(bare.DustSublimation, bare.Total);
        }

        [Fact]
        public void TheStartingAgeCountsEvenWhenEvolutionIsFrozen()
        {
            var config = Config(StructureKind.EvaporatingPlanet, ("evolve", 1), ("ageRate", 0), ("startAgeHours", 1e12), ("starAgeGyr", 0.05));
            Assert.True(Structures.AtmosphereNow(config, HotJupiter(1e5, 3.986e15, 2.5e7, 3e9)) < 0.99);
        }

        [Fact]
        public void EnergyLimitedLossFollowsItsFormulaAndAtmosphereAfterCountsSeconds()
        {
            var x = Structures.EvaporationInputs(Config(StructureKind.EvaporatingPlanet), HotJupiter(0), 1.0);
            EvaporationState s = Evaporation.Evaluate(x);
            double d = 7.5e9;
            double mass = 1.26686534e17 / UniversalKepler.G;
            Assert.Equal(mass, s.Mass, 1e-9 * mass);
            Assert.Equal(7.1492e7, s.Radius, 1e-3);
            Assert.Equal(d * Math.Pow(mass / (3 * SunMu / UniversalKepler.G), 1.0 / 3.0), s.HillRadius, 1e-3);
            Assert.Equal(Evaporation.Luminosity(6.957e8, 5772) * 3.16e-4 * Math.Pow(40, -1.5) / (4 * Math.PI * d * d), s.XuvFlux, 1e-9);
            double xi = s.HillRadius / s.Radius;
            Assert.Equal(1 - 1.5 / xi + 0.5 / (xi * xi * xi), s.ErkaevK, 12);
            Assert.Equal(0.15 * Math.PI * s.XuvFlux * Math.Pow(s.Radius, 3) / (UniversalKepler.G * mass * s.ErkaevK), s.EnergyLimited, 1e-6 * s.EnergyLimited);
            Assert.Equal(0, s.RocheOverflow);
            Assert.InRange(s.SubstellarTemperature, 1550, 1650);

            // One short step: the share lost is the rate times the seconds over the envelope.
            double envelope = 0.9 * mass;
            Assert.Equal(1 - s.Total * 1000 / envelope, Evaporation.AtmosphereAfter(x, 1.0, 1000), 12);
            Assert.Equal(0.7, Evaporation.AtmosphereAfter(x, 0.7, 0), 12);
        }

        [Fact]
        public void APlanetOverflowingItsLobeLosesGasAndABareCoreSublimates()
        {
            var x = Structures.EvaporationInputs(Config(StructureKind.EvaporatingPlanet), HotJupiter(0), 1.0);
            x.PlanetRadius = 5e8;
            EvaporationState s = Evaporation.Evaluate(x);
            Assert.True(s.FillFactor > 1);
            Assert.True(s.RocheOverflow > s.EnergyLimited);

            x.AtmosphereLeft = 0;
            x.PlanetMass = 1e22;
            x.CoreMassFraction = 1;
            x.Distance = 2e9;
            EvaporationState bare = Evaporation.Evaluate(x);
            Assert.Equal(Math.Pow(3e22 / (4 * Math.PI * 5500), 1.0 / 3.0), bare.Radius, 1e-3);
            Assert.True(bare.DustSublimation > 0);
            x.Distance = 2e10;
            Assert.True(Evaporation.Evaluate(x).DustSublimation < bare.DustSublimation * 1e-3);
        }

        [Fact]
        public void GrainBetaAndLuminosityFollowTheirFormulas()
        {
            double sun = Evaporation.Luminosity(6.957e8, 5772);
            Assert.Equal(3.83e26, sun, 0.01e26);
            // A 0.3 µm silicate grain round the Sun is pushed out harder than it is pulled in.
            double beta = Evaporation.GrainBeta(sun, 1.989e30, 3000, 0.3e-6, 1);
            Assert.Equal(0.64, beta, 0.01);
            Assert.Equal(beta / 10, Evaporation.GrainBeta(sun, 1.989e30, 3000, 3e-6, 1), 12);
        }

        [Fact]
        public void TheContextWorksOutTheStarFromWhatItIsGiven()
        {
            StructureContext x = HotJupiter(0);
            Assert.Equal(new Double3(-1, 0, 0), x.ToStar);
            Assert.Equal(SunMu / UniversalKepler.G, x.StarMass, 1e20);
            Assert.Equal(7.5e9, x.StarDistance);
            Assert.Equal(Evaporation.Luminosity(6.957e8, 5772) / (4 * Math.PI * 7.5e9 * 7.5e9), x.LocalFlux, 1e-6);
            var alone = new StructureContext { BodyMu = 1, BodyRadius = 1 };
            Assert.Equal(Double3.UnitX, alone.ToStar);
            Assert.Equal(0, alone.StarMass);
            Assert.Equal(1361, alone.LocalFlux);
        }

        /// <summary>Position and velocity on a hyperbola about μ, periapsis on +X, at hyperbolic anomaly H.</summary>
        private static (Double3 R, Double3 V) Hyperbola(double mu, double periapsis, double e, double h)
        {
            double a = periapsis / (e - 1);
            double rate = Math.Sqrt(mu / (a * a * a)) / (e * Math.Cosh(h) - 1);
            double b = a * Math.Sqrt(e * e - 1);
            return (new Double3(a * (e - Math.Cosh(h)), b * Math.Sinh(h), 0),
                new Double3(-a * Math.Sinh(h) * rate, b * Math.Cosh(h) * rate, 0));
        }

        [Theory]
        [InlineData(1.2, -2.0, 3e3)]
        [InlineData(1.5, -1.0, 2e4)]
        [InlineData(3.0, 0.5, 1e6)]
        [InlineData(10.0, -3.0, 5e7)]
        [InlineData(2.0, 2.0, -4e4)]
        public void ParticlesOnUnboundOrbitsLandWhereTwoBodyMotionPutsThem(double e, double h0, double dt)
        {
            double mu = 3.986004418e14, periapsis = 7e6;
            double a = periapsis / (e - 1);
            double n = Math.Sqrt(mu / (a * a * a));
            // Kepler's equation for the hyperbola, M = e sinh H - H, solved by Newton.
            double m = e * Math.Sinh(h0) - h0 + n * dt;
            double h = Math.Log(2 * Math.Abs(m) / e + 1.8) * Math.Sign(m);
            for (int i = 0; i < 60; i++) h -= (e * Math.Sinh(h) - h - m) / (e * Math.Cosh(h) - 1);

            var (r0, v0) = Hyperbola(mu, periapsis, e, h0);
            var (r1, v1) = Hyperbola(mu, periapsis, e, h);
            UniversalKepler.Propagate(mu, r0, v0, dt, out Double3 r, out Double3 v);
            Assert.True((r - r1).Length < 1e-7 * r1.Length, $"{r.X} {r.Y} against {r1.X} {r1.Y}");
            Assert.True((v - v1).Length < 1e-7 * v1.Length);
        }
    }
}
