/*
 * Checks the engine-free space model against numbers worked out in the tests: structures and their
 * atmosphere loss, two-body propagation, disk drag, gaps and turbulence, stream shapes, ring
 * rocks, procedural placement, orbit paths, seeded draws and structure lighting. Most tests build
 * a planet-and-star StructureContext through HotJupiter and a StructureConfig through Config, then
 * call the static entry points. No engine is involved, so every result is fixed by its inputs and
 * repeated calls must agree exactly.
 */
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
            // The body sits on +X at distance d moving along +Y at the circular speed √(μ/d),
            // about 133 km/s for the default 7.5e9 m, so the star lies along −X.
            return new StructureContext
            {
                Ut = ut, BodyMu = mu, BodyRadius = radius, HasStar = true, StarMu = SunMu,
                StarRadius = 6.957e8, StarTemperature = 5772, BodyFromStar = new Double3(d, 0, 0),
                BodyVelocity = new Double3(0, Math.Sqrt(SunMu / d), 0), Axis = Double3.UnitY
            };
        }

        private static StructureConfig Config(StructureKind kind, params (string Key, double Value)[] values)
        {
            // count goes in first and the listed pairs after it; the set sizes below are checked
            // against these 400.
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
            // Generating into the second set twice and still matching the first shows Generate
            // replaces the set's contents, and that equal inputs give equal particles.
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
            // The set starts with one particle, so a count of zero also shows its contents are
            // cleared when nothing is drawn.
            set.Add(Double3.Zero, 1, Double3.Zero, Double3.Zero, 1, 0);
            Structures.Generate(Config(StructureKind.ToroidalPlanet), HotJupiter(0), set);
            Assert.Equal(0, set.Count);
        }

        [Fact]
        public void TheEvaporatingPlanetLosesItsAtmosphereOverTime()
        {
            // A young sub-Neptune 0.02 AU from its star, at a billion times the game's pace.
            StructureContext At(double ut) => HotJupiter(ut, 3.986e15, 2.5e7, 3e9);
            // At ageRate 1e9 the two times stand for 1e15 s and 1e16 s of evolution, about 32 and
            // 317 million years.
            var config = Config(StructureKind.EvaporatingPlanet, ("evolve", 1), ("ageRate", 1e9), ("starAgeGyr", 0.05));
            double early = Structures.AtmosphereNow(config, At(1e6));
            double late = Structures.AtmosphereNow(config, At(1e7));
            Assert.InRange(early, 0.5, 0.99);
            Assert.InRange(late, 0.0, early - 0.1);

            EvaporationState now = Structures.EvaporationNow(config, At(1e7));
            Assert.Equal(late, now.AtmosphereLeft);
            // With atmosphere left, the total is the energy-limited and Roche-overflow parts; the
            // bare case below leaves dust sublimation alone.
            Assert.Equal(now.EnergyLimited + now.RocheOverflow, now.Total);
            Assert.True(now.EnergyLimited > 0);

            // Without evolution the configured share stays; a bare planet sheds only dust.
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
            // 1e12 hours is 3.6e15 s, about 114 million years, which must count although ageRate 0
            // adds nothing over time.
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
            // For a Jupiter mass at 7.5e9 m this Hill radius comes to about 5.1e8 m.
            Assert.Equal(d * Math.Pow(mass / (3 * SunMu / UniversalKepler.G), 1.0 / 3.0), s.HillRadius, 1e-3);
            Assert.Equal(Evaporation.Luminosity(6.957e8, 5772) * 3.16e-4 * Math.Pow(40, -1.5) / (4 * Math.PI * d * d), s.XuvFlux, 1e-9);
            double xi = s.HillRadius / s.Radius;
            // Here ξ ≈ 5.1e8 / 7.15e7 ≈ 7.2, giving K ≈ 0.79; K falls towards 0 as ξ nears 1, and
            // the next line divides by it.
            Assert.Equal(1 - 1.5 / xi + 0.5 / (xi * xi * xi), s.ErkaevK, 12);
            Assert.Equal(0.15 * Math.PI * s.XuvFlux * Math.Pow(s.Radius, 3) / (UniversalKepler.G * mass * s.ErkaevK), s.EnergyLimited, 1e-6 * s.EnergyLimited);
            Assert.Equal(0, s.RocheOverflow);
            Assert.InRange(s.SubstellarTemperature, 1550, 1650);

            // One short step: the share lost is the rate times the seconds over the envelope.
            double envelope = 0.9 * mass;
            // With the envelope taken as 0.9 of the mass, 1000 s at the total rate lowers the
            // share by Total × 1000 over it; zero seconds returns the share given, 0.7.
            Assert.Equal(1 - s.Total * 1000 / envelope, Evaporation.AtmosphereAfter(x, 1.0, 1000), 12);
            Assert.Equal(0.7, Evaporation.AtmosphereAfter(x, 0.7, 0), 12);
        }

        [Fact]
        public void APlanetOverflowingItsLobeLosesGasAndABareCoreSublimates()
        {
            var x = Structures.EvaporationInputs(Config(StructureKind.EvaporatingPlanet), HotJupiter(0), 1.0);
            // 5e8 m is about seven Jupiter radii, near the 5.1e8 m Hill radius worked above; the
            // test needs only a fill factor past 1 and overflow outweighing the energy-limited
            // loss.
            x.PlanetRadius = 5e8;
            EvaporationState s = Evaporation.Evaluate(x);
            Assert.True(s.FillFactor > 1);
            Assert.True(s.RocheOverflow > s.EnergyLimited);

            x.AtmosphereLeft = 0;
            x.PlanetMass = 1e22;
            x.CoreMassFraction = 1;
            x.Distance = 2e9;
            EvaporationState bare = Evaporation.Evaluate(x);
            // With no atmosphere the radius follows from the mass at 5500 kg/m³: (3 × 1e22 / (4π ×
            // 5500))^(1/3) ≈ 7.6e5 m.
            Assert.Equal(Math.Pow(3e22 / (4 * Math.PI * 5500), 1.0 / 3.0), bare.Radius, 1e-3);
            Assert.True(bare.DustSublimation > 0);
            // Ten times further out, at 2e10 m, sublimation must fall by more than a thousand
            // times.
            x.Distance = 2e10;
            Assert.True(Evaporation.Evaluate(x).DustSublimation < bare.DustSublimation * 1e-3);
        }

        [Fact]
        public void GrainBetaAndLuminosityFollowTheirFormulas()
        {
            // 4πR²σT⁴ for this radius and 5772 K is about 3.83e26 W, the value pinned next.
            double sun = Evaporation.Luminosity(6.957e8, 5772);
            Assert.Equal(3.83e26, sun, 0.01e26);
            // A 0.3 µm silicate grain round the Sun is pushed out harder than it is pulled in.
            double beta = Evaporation.GrainBeta(sun, 1.989e30, 3000, 0.3e-6, 1);
            // 3L/(16πGMcρs) with ρ = 3000 and s = 0.3e-6 m comes to about 0.638 for these inputs,
            // and the next line pins β falling as one over grain size.
            Assert.Equal(0.64, beta, 0.01);
            Assert.Equal(beta / 10, Evaporation.GrainBeta(sun, 1.989e30, 3000, 3e-6, 1), 12);
        }

        [Fact]
        public void TheContextWorksOutTheStarFromWhatItIsGiven()
        {
            StructureContext x = HotJupiter(0);
            // The body is on +X, so the unit vector to the star is −X; StarMass is μ/G and
            // LocalFlux is L/(4πd²), about 5.4e5 W/m² at 7.5e9 m.
            Assert.Equal(new Double3(-1, 0, 0), x.ToStar);
            Assert.Equal(SunMu / UniversalKepler.G, x.StarMass, 1e20);
            Assert.Equal(7.5e9, x.StarDistance);
            Assert.Equal(Evaporation.Luminosity(6.957e8, 5772) / (4 * Math.PI * 7.5e9 * 7.5e9), x.LocalFlux, 1e-6);
            // With no star the context falls back to direction +X, zero mass and a flux of 1361.
            var alone = new StructureContext { BodyMu = 1, BodyRadius = 1 };
            Assert.Equal(Double3.UnitX, alone.ToStar);
            Assert.Equal(0, alone.StarMass);
            Assert.Equal(1361, alone.LocalFlux);
        }

        /// <summary>Position and velocity on a hyperbola about μ, periapsis on +X, at hyperbolic anomaly H.</summary>
        private static (Double3 R, Double3 V) Hyperbola(double mu, double periapsis, double e, double h)
        {
            // a is the positive semi-major axis q/(e−1), about 7.8e5 m for e = 10 and q = 7e6 m;
            // rate is dH/dt from M = e sinh H − H with dM/dt = √(μ/a³), and the velocity is dr/dH
            // times it.
            double a = periapsis / (e - 1);
            double rate = Math.Sqrt(mu / (a * a * a)) / (e * Math.Cosh(h) - 1);
            double b = a * Math.Sqrt(e * e - 1);
            return (new Double3(a * (e - Math.Cosh(h)), b * Math.Sinh(h), 0),
                new Double3(-a * Math.Sinh(h) * rate, b * Math.Cosh(h) * rate, 0));
        }

        [Theory]
        [InlineData(10.0, -3.0, 5e7)]
        [InlineData(2.0, 2.0, -4e4)]
        public void ParticlesOnUnboundOrbitsLandWhereTwoBodyMotionPutsThem(double e, double h0, double dt)
        {
            double mu = 3.986004418e14, periapsis = 7e6;
            double a = periapsis / (e - 1);
            // n is the mean motion; in the first case, e = 10 and dt = 5e7 s, n ≈ 0.029 rad/s, so
            // the mean anomaly M below comes to about 1.46e6.
            double n = Math.Sqrt(mu / (a * a * a));
            // Kepler's equation for the hyperbola, M = e sinh H - H, solved by Newton.
            double m = e * Math.Sinh(h0) - h0 + n * dt;
            // For large |M|, e sinh H is about e·e^|H|/2, so ln(2|M|/e) starts Newton near the
            // root, about 12.6 for the first case.
            double h = Math.Log(2 * Math.Abs(m) / e + 1.8) * Math.Sign(m);
            for (int i = 0; i < 60; i++) h -= (e * Math.Sinh(h) - h - m) / (e * Math.Cosh(h) - 1);

            var (r0, v0) = Hyperbola(mu, periapsis, e, h0);
            var (r1, v1) = Hyperbola(mu, periapsis, e, h);
            // The second case runs backwards, dt = −4e4 s, so the propagator is checked on
            // negative steps too.
            UniversalKepler.Propagate(mu, r0, v0, dt, out Double3 r, out Double3 v);
            Assert.True((r - r1).Length < 1e-7 * r1.Length, $"{r.X} {r.Y} against {r1.X} {r1.Y}");
            Assert.True((v - v1).Length < 1e-7 * v1.Length);
        }

        [Theory]
        [InlineData(1000.0, 2000.0)]      // bound, thrown up and out
        [InlineData(-12000.0, 3000.0)]    // unbound, coming in
        public void AReaccretingParticleMeetsTheSurfaceAtItsHitTime(double radial, double sideways)
        {
            double mu = 3.986004418e14, radius = 6.371e6;
            var r0 = new Double3(2 * radius, 0, 0);
            var v0 = new Double3(radial, sideways, 0);
            double hit = Structures.HitTime(mu, radius, r0, v0);
            UniversalKepler.Propagate(mu, r0, v0, hit, out Double3 landed, out _);
            // At the hit time the particle is on the surface within 1 mm, and at 99 % of it still
            // above, so HitTime gives the first crossing.
            Assert.Equal(radius, landed.Length, 1e-3);
            UniversalKepler.Propagate(mu, r0, v0, hit * 0.99, out Double3 before, out _);
            Assert.True(before.Length > radius);
            // Two radii out the escape speed is about 7.9 km/s; this 15.1 km/s outward velocity
            // never brings the particle down.
            Assert.Equal(double.PositiveInfinity, Structures.HitTime(mu, radius, r0, new Double3(2000, 15000, 0)));
        }

        [Fact]
        public void TheConfiguredDiskDragsAVesselTowardsTheGasUpToItsCap()
        {
            DiskState disk = DiskState.Configured(3, 20, 0.1, 1, 50);
            Assert.Equal((1.0, 3.0, 20.0, 1.0), (disk.Presence, disk.ShapeInner, disk.ShapeOuter, disk.Brightness));
            // The vessel is at rest about a +Z axis with μ = 1e12, a 1000 m horizon, drag
            // timescale 10 and acceleration cap 5, so 1000 m is one horizon.
            DiskDragResult Drag(Double3 p, double spin) => DiskDrag.Compute(p, Double3.Zero, Double3.UnitZ, spin, 1e12, 1000,
                disk.Inner, disk.Outer, disk.Thickness, 10, 5);

            // At 5 horizons the gas orbits at √(μ/r) = 14142 m/s; the pull, 1414 m/s², is capped
            // at 5 × 15/5.
            DiskDragResult drag = Drag(new Double3(5000, 0, 0), 1);
            Assert.Equal(1, drag.Weight, 12);
            Assert.Equal(Math.Sqrt(2e8), drag.RelativeSpeed, 6);
            Assert.Equal(15, drag.Acceleration.Y, 9);
            // Reversed spin reverses the gas and the push; 5000 m above the plane, or 2 horizons
            // in, inside the inner edge at 3, carries no weight.
            Assert.Equal(-15, Drag(new Double3(5000, 0, 0), -1).Acceleration.Y, 9);
            Assert.Equal(0, Drag(new Double3(5000, 0, 5000), 1).Weight);
            Assert.Equal(0, Drag(new Double3(2000, 0, 0), 1).Weight);
        }

        [Fact]
        public void DiskGapsAreTheListedOnesOrGeneratedRings()
        {
            var gaps = new DiskGap[DiskGaps.Max];
            // Listed radii are fractions of the outer edge: 0.3 and 0.6 of 20 give 6 and 12. The
            // first gap takes width 0.05 × 20 = 1 and depth 2 held to 1; the second, with no
            // listed width or depth, takes 0.02 × 20 = 0.4 and 0.8.
            Assert.Equal(2, DiskGaps.Fill(3, 20, 5, 0.8, 0.02, "0.3, 0.6", "0.05", "2", gaps));
            Assert.Equal((6.0, 1.0, 1.0), (gaps[0].Radius, gaps[0].Width, gaps[0].Depth));
            Assert.Equal((12.0, 0.4, 0.8), (gaps[1].Radius, gaps[1].Width, gaps[1].Depth));

            // With empty lists rings are generated instead, 2.5 giving two, outward from 6 and
            // inside the outer edge; a zero count gives none, and null lists do not throw.
            Assert.Equal(2, DiskGaps.Fill(3, 20, 2.5, 0.8, 0.02, "", "", "", gaps));
            Assert.True(gaps[0].Radius >= 6 && gaps[0].Radius < gaps[1].Radius && gaps[1].Radius < 20);
            Assert.InRange(gaps[1].Depth, 0.52, 0.8);
            Assert.Equal(0, DiskGaps.Fill(3, 20, 0, 0.8, 0.02, null, null, null, gaps));
        }

        [Fact]
        public void DiskTurbulenceIsASmoothBoundedSwirlFixedByTimeAndSeed()
        {
            // The same time and seed give the same swirl and another seed a different one; each
            // component stays in [−1, 1], and a 1e-3 step moves it by under 0.03.
            Assert.Equal(DiskTurbulence.Sample(12.5, 3), DiskTurbulence.Sample(12.5, 3));
            Assert.NotEqual(DiskTurbulence.Sample(12.5, 3), DiskTurbulence.Sample(12.5, 4));
            for (double t = 0; t < 100; t += 0.37)
            {
                Double3 s = DiskTurbulence.Sample(t, 7);
                Assert.True(Math.Max(Math.Abs(s.X), Math.Max(Math.Abs(s.Y), Math.Abs(s.Z))) <= 1);
                Assert.True((DiskTurbulence.Sample(t + 1e-3, 7) - s).Length < 0.03);
            }
        }

        [Fact]
        public void AStreamShapeFromASpiralStartsOnTheStrikeRing()
        {
            List<Double3> fall = RocheStream.Path(0.5, 0.1, 24, 0.02);
            RocheStream.StreamSpiral spiral = RocheStream.SpiralOf(fall, 1.5, 0.85, 0);
            // The shape starts on the unit ring and ends at 0.85, the third value given to
            // SpiralOf, with exactly the 64 points asked for.
            List<Double3> shape = StreamShape.FromSpiral(spiral, 64);
            Assert.Equal(64, shape.Count);
            Assert.Equal(1, shape[0].Length, 12);
            Assert.Equal(0.85, shape[63].Length, 9);
        }

        [Fact]
        public void StreamShapeReadsLooselyResamplesEvenlyAndSmoothsInside()
        {
            Assert.Empty(StreamShape.Parse(null));
            // Points split on semicolons with commas or spaces inside; "x y" does not parse and
            // "3" has one number, so both are dropped, and Format writes the points back joined by
            // "; ".
            Assert.Equal(new[] { new Double3(1, 0, 0), new Double3(0.6, -0.7, 0) }, StreamShape.Parse(" 1 0;0.6,-0.7 ; x y; 3"));
            Assert.Equal("1 0; 0.6 -0.7", StreamShape.Format(StreamShape.Parse("1 0; 0.6 -0.7")));

            var one = new List<Double3> { Double3.UnitX };
            Assert.Same(one, StreamShape.Resample(one, 64));
            // The path (0,0)→(1,0)→(1,3) is 4 long, so five samples one unit apart fall at (0,0),
            // (1,0), (1,1), (1,2), (1,3).
            List<Double3> even = StreamShape.Resample(new List<Double3> { Double3.Zero, Double3.UnitX, new Double3(1, 3, 0) }, 5);
            for (int i = 0; i < 5; i++) Assert.True((even[i] - new Double3(Math.Min(i, 1), Math.Max(i - 1, 0), 0)).Length < 1e-12);

            var zigzag = new List<Double3> { Double3.Zero, new Double3(1, 1, 0), new Double3(2, 0, 0), new Double3(3, 1, 0) };
            List<Double3> smooth = StreamShape.Smooth(zigzag, 1);
            // Ends stay put and each inside point moves halfway to its neighbours' mean, so (1,1)
            // with mean (1,0) becomes (1,0.5); neighbours are read from the input, which is left
            // unchanged.
            Assert.Equal(new[] { Double3.Zero, new Double3(1, 0.5, 0), new Double3(2, 0.5, 0), new Double3(3, 1, 0) }, smooth);
            Assert.Equal(new Double3(1, 1, 0), zigzag[1]);
        }

        [Fact]
        public void SolidRocksNearAVesselAreFixedByTimeAndTurnWithTheirRings()
        {
            var shape = new RockFieldShape { Inner = 1e7, Outer = 2e7, Thickness = 0.05 };
            var centre = new Double3(1.5e7, 0, 0);
            List<SolidRock> Near(RockCollisions mode, double ut)
            {
                var found = new List<SolidRock>();
                // A field from 1e7 to 2e7 m is searched within 2e5 m of a centre mid-band, seeded
                // by body name and a second number.
                SolidRocks.Near(shape, mode, 0.5, 3.986e14, 1, 5e4, 1000, 0.5, SolidRocks.Seed("Kerbin", 0), ut, centre, 2e5, found);
                return found;
            }

            List<SolidRock> now = Near(RockCollisions.AsDrawn, 1000);
            Assert.InRange(now.Count, 50, 2000);
            Assert.All(now, r => Assert.True((r.Position - centre).Length <= 2e5 + r.Radius && r.Radius <= 1000 && r.Radius >= 200));
            // The same seed, mode and time must give the same ids and places; Off must give no
            // rocks at all.
            Assert.Equal(now.Select(r => (r.Id, r.Position)), Near(RockCollisions.AsDrawn, 1000).Select(r => (r.Id, r.Position)));
            Assert.Empty(Near(RockCollisions.Off, 1000));

            // Ten seconds on, a rock still in range is where its own motion takes it.
            var later = Near(RockCollisions.AsDrawn, 1010).ToDictionary(r => r.Id);
            int seen = 0;
            // ++seen > 0 is always true and only counts the rocks found both times, each of which
            // must sit where its own motion takes it in 10 s; over half must be found.
            foreach (SolidRock rock in now)
                if (later.TryGetValue(rock.Id, out SolidRock moved) && ++seen > 0)
                    Assert.True((moved.Position - rock.PositionAfter(10)).Length < 1e-6 && (moved.Velocity - rock.VelocityAfter(10)).Length < 1e-9);
            Assert.True(seen > now.Count / 2);
            Assert.NotEqual(SolidRocks.Seed("Kerbin", 0), SolidRocks.Seed("Kerbin", 1));
        }

        [Fact]
        public void ProceduralObjectsGoInTheWidestGapBeyondThePlanetsAndOnEccentricSmallBodies()
        {
            var bodies = new List<SystemBody>
            {
                new SystemBody { Name = "Sun", IsStar = true, Radius = 7e8 },
                new SystemBody { Name = "Inner", Parent = "Sun", Radius = 3e6, SemiMajorAxis = 7e9, OrbitNormal = Double3.UnitZ },
                new SystemBody { Name = "Giant", Parent = "Sun", Radius = 7e7, SemiMajorAxis = 2.38e10, OrbitNormal = Double3.UnitZ },
                new SystemBody { Name = "Comet", Parent = "Sun", Radius = 5e3, SemiMajorAxis = 1e10, Eccentricity = 0.7 },
                new SystemBody { Name = "Moonlet", Parent = "Giant", Radius = 5e3, SemiMajorAxis = 1e8, Eccentricity = 0.7 },
            };
            // The rules come from a node that sets only enabled and outerDiskChance; issues go to
            // a list the test does not read.
            var rules = ProceduralObjects.Schema.Resolve(new CfgNode("KSPVE_PROCEDURAL").Add("enabled", "True").Add("outerDiskChance", "1"), new List<ConfigIssue>());
            List<CfgNode> nodes = ProceduralObjects.Plan(bodies, rules, new HashSet<string>());

            // Divided by the star's 7e8 m radius, Inner sits at 10 and Giant at 34; the belt's
            // edges are 1.3 × 10 and 0.75 × 34, the disk's 1.4 × 34 and 2.6 × 34. Comet, eccentric
            // round the Sun, gets a comet; Moonlet, as eccentric but round Giant, gets nothing.
            Assert.Equal(new[] { "Sun AsteroidBelt 13 25.5 1", "Sun DebrisDisk 47.6 88.4 1", "Comet Comet   " },
                nodes.Select(n => $"{n.GetLast("body")} {n.GetLast("kind")} {n.GetLast("diskInner")} {n.GetLast("diskOuter")} {n.GetLast("normalZ")}"));
            // Naming Sun|AsteroidBelt as taken drops the belt and leaves the other two.
            Assert.Equal(2, ProceduralObjects.Plan(bodies, rules, new HashSet<string> { "Sun|AsteroidBelt" }).Count);
            Assert.Equal(ProceduralObjects.Hash(1, "Sun", "belt"), ProceduralObjects.Hash(1, "Sun", "belt"));
        }

        [Fact]
        public void OrbitPathsTraceEachChildAboutItsParent()
        {
            double au = 1.496e11, earth = 3.986e14;
            // A parent index of −1 marks the root; Earth circles the Sun at 1 AU with the Sun's μ,
            // and the Moon circles Earth at 1e8 m with the pair's combined μ.
            var bodies = new[]
            {
                new PathBody(-1, SunMu, Double3.Zero, Double3.Zero),
                new PathBody(0, earth, new Double3(au, 0, 0), new Double3(0, Math.Sqrt(SunMu / au), 0)),
                new PathBody(1, 4.9e12, new Double3(0, 1e8, 0), new Double3(-Math.Sqrt((earth + 4.9e12) / 1e8), 0, 0)),
            };
            OrbitPath[] paths = OrbitPaths.Compute(bodies);

            // Only the two children get paths, each a full lap of 90 to 182 points within 0.5 % of
            // the first point's distance, as a circular orbit keeps.
            Assert.Equal(new[] { 1, 2 }, paths.Select(p => p.Body).OrderBy(b => b));
            foreach (OrbitPath path in paths)
            {
                double r = path.Points[0].Length;
                Assert.True(path.FullLap);
                Assert.InRange(path.Points.Length, 90, 182);
                Assert.All(path.Points, p => Assert.InRange(p.Length, r * 0.995, r * 1.005));
            }
            Assert.Equal(new[] { 1 }, paths.Single(p => p.Body == 2).CentreBodies);
            Assert.Empty(OrbitPaths.Compute(new PathBody[0]));
            // A root whose parent index lies past the list is a root all the same.
            bodies[0] = new PathBody(bodies.Length, SunMu, Double3.Zero, Double3.Zero);
            Assert.Equal(paths.Length, OrbitPaths.Compute(bodies).Length);
        }

        [Fact]
        public void ShardsOfARubblePileSpunPastBreakUpFlyOffBeforeTheyFallBack()
        {
            // An hour after the spin passed break-up, with re-accretion on, many failed surface blocks are off the body.
            var set = new ParticleSet();
            Structures.Generate(Config(StructureKind.RubblePile, ("spinFraction", 1.2), ("startAgeHours", 1)), HotJupiter(0), set);
            // Particles beyond the 7.1492e7 m body radius count as off the body; at least a tenth
            // must be.
            Assert.InRange(Enumerable.Range(0, set.Count).Count(i => set.Items[i].Position.Length > 7.1492e7), set.Count / 10, set.Count);
        }

        [Fact]
        public void AThinDiskPeaksAtFortyNineThirtySixthsOfItsInnerEdge()
        {
            // The thin-disk profile r^(−3/4)(1 − √(rin/r))^(1/4) peaks at 49/36 of rin, about 4.08
            // for an edge at 3; the test pins the peak there, lower values at 3.9 and 4.2, and 0
            // at the edge.
            Assert.Equal(1e7, Relativity.AccretionDisk.ShakuraSunyaevTemperature(49.0 / 36 * 3, 3, 1e7), 6);
            Assert.True(Relativity.AccretionDisk.ShakuraSunyaevTemperature(1.3 * 3, 3, 1e7) < 1e7);
            Assert.True(Relativity.AccretionDisk.ShakuraSunyaevTemperature(1.4 * 3, 3, 1e7) < 1e7);
            Assert.Equal(0, Relativity.AccretionDisk.ShakuraSunyaevTemperature(3, 3, 1e7));
            // Far out T falls as r^-3/4.
            double far = Relativity.AccretionDisk.ShakuraSunyaevTemperature(3000, 3, 1e7);
            Assert.Equal(Math.Pow(2, -0.75), Relativity.AccretionDisk.ShakuraSunyaevTemperature(6000, 3, 1e7) / far, 0.005);
        }

        [Fact]
        public void RngDrawsAreFixedByKeyAndChannelAndHaveTheirDistributions()
        {
            // The key must change when either of the last two arguments does.
            ulong key = Rng.Key(42, -1, 0);
            Assert.Equal(key, Rng.Key(42, -1, 0));
            Assert.NotEqual(key, Rng.Key(42, -1, 1));
            Assert.NotEqual(key, Rng.Key(42, 1, 0));
            double sum = 0, squares = 0, gauss = 0, gaussSquares = 0;
            Double3 directions = Double3.Zero;
            const int n = 20000;
            // Over 20 000 draws U's mean and mean square sit near 1/2 and 1/3 as for a uniform on
            // [0, 1), Gauss's near 0 and 1, and unit directions nearly cancel; U's standard error
            // is about 0.29 / 141 ≈ 0.002.
            for (int i = 0; i < n; i++)
            {
                ulong k = Rng.Key(7, i, 0);
                double u = Rng.U(k, 0), g = Rng.Gauss(k, 1);
                Assert.InRange(u, 0, 0.9999999999);
                sum += u; squares += u * u; gauss += g; gaussSquares += g * g;
                Double3 d = Rng.Direction(k, 3);
                Assert.Equal(1, d.Length, 12);
                directions += d;
            }
            Assert.Equal(0.5, sum / n, 2);
            Assert.Equal(1.0 / 3, squares / n, 2);
            Assert.Equal(0, gauss / n, 1);
            Assert.Equal(1, gaussSquares / n, 1);
            Assert.True(directions.Length / n < 0.02);
        }

        [Fact]
        public void GlowIsTheBlackbodyColourTimesItsBrightnessOverSunlitWhite()
        {
            Double3 colour = StructureLight.Blackbody(2600);
            Double3 glow = StructureLight.Glow(2600, 0.9, 1361, 1e4, 1);
            // 0.9 × σ × 2600⁴ / 1361 ≈ 1713.5, emitted over received flux; with 10 in place of 1e4
            // the factor is exactly 10.
            Assert.Equal(1713.5, glow.Y / colour.Y, 0.1);
            Assert.Equal(colour * 10, StructureLight.Glow(2600, 0.9, 1361, 10, 1));
            // A 2600 K colour runs red over green over blue, while at 20000 K blue passes red.
            Assert.True(colour.X > colour.Y && colour.Y > colour.Z && colour.Z >= 0);
            Assert.True(StructureLight.Blackbody(20000).Z > StructureLight.Blackbody(20000).X);
        }

        [Fact]
        public void ParticlesBehindOthersOrTheBodyAreShaded()
        {
            var set = new ParticleSet();
            Double3 grey = new Double3(1, 1, 1);
            set.Add(new Double3(10, 0, 0), 1, grey, Double3.Zero, 1, 0);       // towards the star, in full light
            set.Add(new Double3(5, 0, 0.5), 1, grey, Double3.Zero, 1, 0);      // behind it
            set.Add(new Double3(-5, 0.5, 0), 1, grey, Double3.Zero, 1, 0);     // behind the body too
            set.Add(new Double3(0, 40, 0), 1, grey, Double3.Zero, 1, 0);       // off to the side
            // The star is along +X; the second particle, 0.5 off the first's sunward line, keeps
            // 0.5 + 0.5·e^(−π/4) ≈ 0.73 of its light, and the one behind the body keeps none.
            StructureLight.ApplyShadows(set, Double3.UnitX, 0.5, 2);

            Assert.Equal(grey, set.Items[0].Reflect);
            Assert.Equal(0.5 + 0.5 * Math.Exp(-Math.PI / 4), set.Items[1].Reflect.X, 12);
            Assert.Equal(Double3.Zero, set.Items[2].Reflect);
            Assert.Equal(grey, set.Items[3].Reflect);
        }
    }
}
