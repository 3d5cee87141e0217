namespace KSPVE.Pure.Space.Particles
{
    using System;
    using KSPVE.Pure.Numerics;

    /// <summary>
    /// Particle formations for unusual bodies: evaporating planets, impact debris, synestias,
    /// super-puffs, disrupting moons, rubble piles and toroidal planets.
    /// </summary>
    public static class Structures
    {
        public const double Year = 365.25 * 86400.0;

        public static void Generate(StructureConfig config, StructureContext context, ParticleSet set)
        {
            // Clearing first means every call rebuilds the set, and a skipped torus leaves it
            // empty.
            set.Clear();
            // A ToroidalPlanet without the speculative flag does not show anything.
            if (config.Kind == StructureKind.ToroidalPlanet && config.N("speculative") < 0.5)
            {
                return;
            }

            // Headroom for the bigger single-object looks. Counts are slider-bounded, so
            // regeneration stays bounded.
            set.Ensure((int)config.N("count") + 8);
            switch (config.Kind)
            {
                case StructureKind.EvaporatingPlanet:
                    Evaporating(config, context, set);
                    break;
                case StructureKind.ImpactDebris:
                    Impact(config, context, set);
                    break;
                case StructureKind.Synestia:
                    SynestiaOf(config, context, set);
                    break;
                case StructureKind.SuperPuff:
                    SuperPuffOf(config, context, set);
                    break;
                case StructureKind.RingingMoon:
                    RingingMoonOf(config, context, set);
                    break;
                case StructureKind.RubblePile:
                    RubblePileOf(config, context, set);
                    break;
                case StructureKind.ToroidalPlanet:
                    Torus(config, context, set);
                    break;
            }

            double mix = config.N("selfShadow");
            // Shadows run after every kind, so they see the finished set.
            StructureLight.ApplyShadows(set, context.ToStar, mix, context.BodyRadius);
        }

        private static double Age(StructureConfig c, StructureContext x)
        {
            // startAgeHours is added unscaled, while Ut is scaled by ageRate and clamped at zero.
            return (c.N("startAgeHours") * 3600.0) + (c.N("ageRate") * Math.Max(x.Ut, 0.0));
        }

        /// <summary>An orthonormal basis whose first vector is <paramref name="axis"/>.</summary>
        internal static Double3 Perpendicular(Double3 axis, out Double3 second)
        {
            Double3 normal = axis.Normalized();
            // Cross with X unless the axis lies nearly along X, where the product would vanish.
            Double3 pick = Math.Abs(normal.X) < 0.9 ? Double3.UnitX : Double3.UnitY;
            Double3 first = Double3.Cross(normal, pick).Normalized();
            // Both factors are unit and perpendicular, so this is already unit length.
            second = Double3.Cross(normal, first);
            return first;
        }

        /// <summary>Smoothstep between two present-time instants, clamped to [0, 1].</summary>
        private static double Smooth(double a, double b, double x)
        {
            // At x halfway between a and b, t is 0.5 and the result is 0.5.
            double t = Math.Min(Math.Max((x - a) / (b - a), 0.0), 1.0);
            return t * t * (3.0 - (2.0 * t));
        }

        /// <summary>Rodrigues rotation of <paramref name="v"/> about the unit <paramref name="axis"/>.</summary>
        public static Double3 Rotate(Double3 v, Double3 axis, double angle)
        {
            double cs = Math.Cos(angle);
            // The axis must be unit length, or the result is scaled as well as turned.
            return (v * cs) + (Double3.Cross(axis, v) * Math.Sin(angle)) + (axis * (Double3.Dot(axis, v) * (1.0 - cs)));
        }

        /// <summary>
        /// The time a Keplerian state <paramref name="r0"/>, <paramref name="v0"/> about a body of
        /// radius <paramref name="radius"/> takes to reach the surface, or infinity when it never does
        /// within an orbit. Elliptical and hyperbolic branches both run on mean anomaly, so a comet's
        /// crossing is found exactly rather than scanned.
        /// </summary>
        public static double HitTime(double mu, double radius, Double3 r0, Double3 v0)
        {
            double r = r0.Length;
            // A state already at or inside the surface counts as landing now.
            if (r <= radius)
            {
                return 0.0;
            }

            Double3 angular = Double3.Cross(r0, v0);
            double h2 = angular.LengthSquared;
            double p = h2 / mu;
            double energy = (0.5 * v0.LengthSquared) - (mu / r);
            // e² = 1 + 2 E h² / μ²; the floor at zero absorbs rounding that would push a
            // near-circular orbit slightly negative.
            double eccentricity = Math.Sqrt(Math.Max(1.0 + (2.0 * energy * h2 / (mu * mu)), 0.0));
            // A circular orbit keeps its radius, which is already above the surface here, so it
            // never lands.
            if (eccentricity < 1e-12)
            {
                return double.PositiveInfinity;
            }

            // When the periapsis p / (1 + e) is at or above the surface, no point of the orbit
            // reaches it.
            if ((p / (1.0 + eccentricity)) >= radius)
            {
                return double.PositiveInfinity;
            }

            double radial = Double3.Dot(r0, v0) / r;
            // The sign of the radial speed fixes the branch: a body moving inward sits before
            // periapsis, so its true anomaly is negative.
            double trueAnomaly = Math.Acos(Math.Min(Math.Max(((p / r) - 1.0) / eccentricity, -1.0), 1.0));
            if (radial < 0.0)
            {
                trueAnomaly = -trueAnomaly;
            }

            // The surface is crossed at plus and minus this anomaly; the inbound crossing at minus
            // this value is the first contact, and it is the one timed below.
            double hitAnomaly = Math.Acos(Math.Min(Math.Max(((p / radius) - 1.0) / eccentricity, -1.0), 1.0));
            if (eccentricity < 1.0)
            {
                double a = p / (1.0 - (eccentricity * eccentricity));
                double n = Math.Sqrt(mu / (a * a * a));
                double period = 2.0 * Math.PI / n;
                double here = MeanAnomalyFromTrue(-hitAnomaly, eccentricity) / n;
                double start = MeanAnomalyFromTrue(trueAnomaly, eccentricity) / n;
                // MeanAnomalyFromTrue returns a mean anomaly within one period about periapsis, so whole
                // laps are added to make the crossing the next one at or after the start. With
                // period 100, crossing at -10 and start at 5, laps is 1 and the result is 85.
                double laps = Math.Ceiling((start - here) / period);
                return Math.Max(here + (laps * period) - start, 0.0);
            }

            // An outbound hyperbolic path only moves away, so it never meets the surface again.
            if (trueAnomaly >= 0.0)
            {
                return double.PositiveInfinity;
            }

            {
                double a = p / ((eccentricity * eccentricity) - 1.0);
                double n = Math.Sqrt(mu / (a * a * a));
                double here = MeanAnomalyFromTrue(-hitAnomaly, eccentricity) / n;
                double start = MeanAnomalyFromTrue(trueAnomaly, eccentricity) / n;
                return Math.Max(here - start, 0.0);
            }
        }

        /// <summary>Mean anomaly since periapsis at true anomaly ν.</summary>
        private static double MeanAnomalyFromTrue(double nu, double e)
        {
            if (e < 1.0)
            {
                // Half-angle form of the eccentric anomaly; the result stays within one revolution
                // about periapsis.
                double eccentricAnomaly = 2.0 * Math.Atan(Math.Sqrt((1.0 - e) / (1.0 + e)) * Math.Tan(nu / 2.0));
                return eccentricAnomaly - (e * Math.Sin(eccentricAnomaly));
            }

            // Valid only while ν lies inside the asymptotes, where the argument of Atanh stays
            // below 1 in magnitude.
            double hyperbolic = 2.0 * Atanh(Math.Sqrt((e - 1.0) / (e + 1.0)) * Math.Tan(nu / 2.0));
            return (e * Math.Sinh(hyperbolic)) - hyperbolic;
        }

        private static double Atanh(double x)
        {
            // Math.Atanh is not available on .NET Framework; this grows without bound as x
            // approaches ±1.
            return 0.5 * Math.Log((1.0 + x) / (1.0 - x));
        }

        /// <summary>The thermal-evaporation inputs a config and world context describe.</summary>
        public static Evaporation.Inputs EvaporationInputs(StructureConfig c, StructureContext x, double atmosphereLeft)
        {
            // Star mass, radius and distance are floored at 1 to keep divisions finite; a
            // non-positive configured luminosity falls back to the context's.
            return new Evaporation.Inputs
            {
                PlanetMass = x.BodyMass,
                PlanetRadius = x.BodyRadius,
                StarMass = Math.Max(x.StarMass, 1.0),
                StarRadius = Math.Max(x.StarRadius, 1.0),
                StarTemperature = c.N("starTemperature"),
                StarLuminosity = c.N("starLuminosity") > 0.0 ? c.N("starLuminosity") : x.StarLuminosity,
                Distance = Math.Max(x.StarDistance, 1.0),
                AtmosphereLeft = atmosphereLeft,
                CoreMassFraction = c.N("coreMassFraction"),
                CoreDensity = c.N("coreDensity"),
                StarAgeGyr = c.N("starAgeGyr"),
                XuvFractionOverride = c.N("xuvFraction"),
                Efficiency = c.N("escapeEfficiency"),
                BondAlbedo = c.N("bondAlbedo"),
                EnvelopeMu = c.N("envelopeMu")
            };
        }

        /// <summary>The atmosphere mass still held now, decaying from the configured start.</summary>
        public static double AtmosphereNow(StructureConfig c, StructureContext x)
        {
            double start = c.N("atmosphereLeft");
            // With evolution off or no star, the configured mass is returned unchanged.
            if (c.N("evolve") < 0.5 || !x.HasStar)
            {
                return start;
            }

            return Evaporation.AtmosphereAfter(EvaporationInputs(c, x, start), start, Age(c, x));
        }

        public static EvaporationState EvaporationNow(StructureConfig c, StructureContext x)
        {
            return Evaporation.Evaluate(EvaporationInputs(c, x, AtmosphereNow(c, x)));
        }

        /// <summary>
        /// The L2 distance beyond the planet, as a fraction of the star–planet separation, for
        /// planet/star mass ratio <paramref name="q"/>, found by
        /// bisecting the compact-planet potential along the star–planet line.
        /// </summary>
        public static double L2Distance(double q)
        {
            double lo = 1.000001;
            // Upper bracket: a few Hill-scale lengths, (q/3)^(1/3), beyond the planet plus a
            // margin.
            double hi = 1.0 + (3.0 * Math.Pow(Math.Max(q, 1e-12) / 3.0, 1.0 / 3.0)) + 0.05;
            // A hundred halvings shrink the bracket below double precision, so the count alone
            // ends the loop.
            for (int i = 0; i < 100; i++)
            {
                double m = 0.5 * (lo + hi);
                RocheStream.Potential(q, new Double3(m, 0.0, 0.0), out Double3 g);
                if (g.X > 0.0)
                {
                    lo = m;
                }
                else
                {
                    hi = m;
                }
            }

            return (0.5 * (lo + hi)) - 1.0;
        }

        /// <summary>
        /// A halo about the planet and three escape streams — clumps through the inner and outer
        /// Lagrange points or off the surface, glowing gas and dust grains — each parcel emitted
        /// over its retention window and then ballistic about the star with its own radiation
        /// pressure.
        /// </summary>
        private static void Evaporating(StructureConfig c, StructureContext x, ParticleSet set)
        {
            int count = (int)c.N("count");
            double surfaceAlbedo = c.N("albedo");
            double tailDensity = c.N("tailDensity");
            double emissionCap = c.N("emissionCap");

            // What the planet has left — from the carried atmosphere mass, not raw Ut, so the disc
            // fades with the real mass loss and the two stay consistent.
            double atmosphere = AtmosphereNow(c, x);
            EvaporationState state = Evaporation.Evaluate(EvaporationInputs(c, x, atmosphere));
            double radius = state.Radius;

            double now = x.Ut;
            // Each structure kind adds its own constant to the scaled seed, so one seed gives
            // unrelated draws across kinds.
            ulong key = (ulong)c.N("seed") * 11400714819323198485UL + 12345UL;
            Double3 clumpColor = c.C("clumpColor");
            Double3 gasColor = c.C("gasColor");
            Double3 dustColor = c.C("dustColor");
            double scale = c.N("sizeScale");

            double halo = c.N("haloShare");
            double clumpShare = c.N("clumpShare");
            // Gas is capped by what clumps leave, so the dust count stays non-negative. With 1000
            // particles, halo 0.2, clumps 0.3 and gas 0.5, the split is 200 halo, 240 clump, 400
            // gas and 160 dust.
            double gasShare = Math.Min(c.N("gasShare"), Math.Max(1.0 - clumpShare, 0.0));
            int haloCount = (int)Math.Round(halo * count);
            int streamCount = count - haloCount;
            int clumpCount = (int)Math.Round(clumpShare * streamCount);
            int gasCount = (int)Math.Round(gasShare * streamCount);
            int dustCount = Math.Max(streamCount - clumpCount - gasCount, 0);
            double gasHours = c.N("gasTailHours") * 3600.0;
            double dustHours = c.N("dustTailHours") * 3600.0;
            double streamHours = c.N("streamHours") * 3600.0;

            // While atmosphere is left the gas escapes at the full rate and dust comes along with a
            // small share of it; a bare planet only sublimates dust.
            double full = state.Total;
            // With atmosphere left, dust is one thousandth of the total loss and gas flows at the
            // full rate; a bare planet sheds only sublimated dust and no gas.
            double dustLossRate = atmosphere > 1e-3 ? full * 1e-3 : state.DustSublimation;
            double gasLossRate = atmosphere > 1e-3 ? full : 0.0;

            // Grain properties for the radiation-pressure model.
            double grainSize = c.N("grainSizeUm") * 1e-6;
            double grainDensity = c.N("grainDensity");
            double starMu = x.StarMu;
            Double3 bodyFromStar = x.BodyFromStar;
            Double3 bodyVelocity = x.BodyVelocity;
            bool hasOrbit = x.HasStar && bodyFromStar.LengthSquared > 0.0 && starMu > 0.0;
            double q = x.BodyMass / Math.Max(x.StarMass, 1.0);
            double l1 = hasOrbit ? ((1.0 - RocheStream.L1FromCompact(q)) * bodyFromStar.Length) : (3.0 * radius);
            double l2 = hasOrbit ? (L2Distance(q) * bodyFromStar.Length) : (3.0 * radius);
            // The floor keeps Lagrange-point launches outside the planet's surface when the points
            // come out very close or no orbit is known.
            l1 = Math.Max(l1, 1.05 * radius);
            l2 = Math.Max(l2, 1.05 * radius);
            double l1Share = c.N("l1Share");
            // Capped so the L1, L2 and surface routes share the unit interval that pick is drawn
            // from.
            double l2Share = Math.Min(c.N("l2Share"), 1.0 - l1Share);
            double ejectionSpeed = c.N("ejectionSpeed");
            double speedSpread = c.N("speedSpread");
            double spread = c.N("spreadAngle") * Math.PI / 180.0;
            double clumpBeta = c.N("clumpBeta");
            double gasBeta = c.N("gasBeta");
            double luminosity = c.N("starLuminosity") > 0.0
                ? c.N("starLuminosity")
                : Evaporation.Luminosity(Math.Max(x.StarRadius, 1.0), c.N("starTemperature"));
            double starMass = Math.Max(x.StarMass, 1.0);

            // One running index keys every particle, halo and streams alike.
            int particleIndex = 0;

            Double3 toStar = x.ToStar;

            for (int i = 0; i < haloCount; i++)
            {
                ulong rk = Rng.Key(key, particleIndex, 0L);
                Double3 dir = Rng.Direction(rk, 0);
                double cosine = Math.Abs(Double3.Dot(dir, toStar));
                double cap = Math.Min(state.LobeRadius, 6.0 * radius);
                // The base radius lies between 1 and 1.6 planet radii, and the extra reach grows
                // with the squared alignment to the star line, so the halo stretches along that
                // line up to the lobe or six radii.
                double distance = (radius * (1.0 + (0.6 * Math.Pow(Rng.U(rk, 2), 2.0))))
                    + ((Math.Max(cap - radius, 0.0) * cosine * cosine * Rng.U(rk, 3) * Math.Min(state.FillFactor, 1.0)));
                Double3 position = dir * Math.Max(distance, radius * 0.98);

                // Gas glows only while there is atmosphere left to flow.
                double emission = atmosphere > 1e-3 ? 0.6 : 0.0;
                Double3 gas = gasColor * (c.N("gasEmission") * emission * 0.002 * Math.Sqrt(Math.Min(tailDensity, 1e8)));
                set.Add(position, radius * 0.28 * scale, dustColor * (surfaceAlbedo * 0.5 * atmosphere), gas, 0.2 * atmosphere, 1);
                particleIndex++;
            }

            for (int s = 0; s < 3; s++)
            {
                // Each stream carries one of the three ejection regimes.
                int n = s == 0 ? clumpCount : (s == 1 ? gasCount : dustCount);
                double retention = s == 0 ? streamHours : (s == 1 ? gasHours : dustHours);
                for (int i = 0; i < n; i++)
                {
                    // Emission is staggered over the retention span; each parcel is reborn every span
                    // and recomputed from its birth state.
                    ulong k = Rng.Key(key, particleIndex, 0L);
                    double phase = Rng.U(k, 0);
                    // The phase staggers parcels, and the integer part of born counts rebirths.
                    // With retention 3600 s, phase 0.25 and now 9000 s, born is 2.75, so p is 2,
                    // age is 2700 s and life is 0.75.
                    double born = (now / retention) + phase;
                    long p = (long)Math.Floor(born);
                    double age = (born - p) * retention;
                    double life = age / retention;

                    // The rebirth count enters this key, so each new life draws fresh ejection
                    // values, while k keeps the same phase and route choice across lives.
                    ulong mk = Rng.Key(key, particleIndex, p + 1L);
                    if (hasOrbit)
                    {
                        // What the body and the star were doing when this parcel was shed.
                        UniversalKepler.Propagate(starMu, bodyFromStar, bodyVelocity, -age, out Double3 birthPosition, out Double3 birthVelocity);
                        Double3 outward = (-birthPosition).Normalized();
                        // h / r², the orbital angular-rate vector; crossed with the offset it
                        // gives the velocity of a point carried round with the planet.
                        Double3 birthAngularRate = Double3.Cross(birthPosition, birthVelocity) / birthPosition.LengthSquared;
                        double clumpSizeFactor = Math.Exp(0.5 * Rng.Gauss(mk, 10));
                        double speed = ejectionSpeed * Math.Exp(speedSpread * Rng.Gauss(mk, 12) * 0.5);

                        // Clumps leave through L1, past L2 or off the surface; gas off the surface
                        // biased away from the star; dust off the starward-free hemisphere.
                        double beta;
                        Double3 offset;
                        Double3 dir;
                        if (s == 0)
                        {
                            beta = clumpBeta;
                            double pick = Rng.U(k, 2);
                            if (pick < l1Share)
                            {
                                offset = outward * (l1 * (1.0 + (0.04 * Rng.Gauss(mk, 14))));
                                dir = outward;
                            }
                            else if (pick < l1Share + l2Share)
                            {
                                offset = -outward * (l2 * (1.0 + (0.04 * Rng.Gauss(mk, 14))));
                                dir = -outward;
                            }
                            else
                            {
                                Double3 launch = Rng.Direction(mk, 14);
                                offset = launch * radius;
                                dir = ((launch * 0.35) + -outward).Normalized();
                            }
                        }
                        else if (s == 1)
                        {
                            beta = gasBeta * Math.Max(1.0 + (0.3 * Rng.Gauss(mk, 14)), 0.1);
                            Double3 launch = Rng.Direction(mk, 16);
                            offset = launch * radius * (1.0 + (0.3 * Rng.U(mk, 18)));
                            dir = (launch + (-outward * 0.8)).Normalized();
                        }
                        else
                        {
                            // Dust grains get their radiation-pressure ratio from a log-normal size.
                            double size = grainSize * Math.Exp(0.5 * Rng.Gauss(mk, 14));
                            beta = Evaporation.GrainBeta(luminosity, starMass, grainDensity, size, 1.0);
                            Double3 launch = Rng.Direction(mk, 16);
                            if (Double3.Dot(launch, outward) < 0.0)
                            {
                                // Mirrors any launch with a negative component along outward
                                // through the plane normal to it, keeping its length, so every
                                // dust grain leaves from the hemisphere facing along outward.
                                launch -= outward * (2.0 * Double3.Dot(launch, outward));
                            }

                            offset = launch * radius;
                            dir = launch;
                            speed *= 0.35;
                            clumpSizeFactor = 1.0;
                        }

                        if (spread > 0.0)
                        {
                            // Ejection-velocity spread: a random direction within a cone about dir.
                            Double3 u = Perpendicular(dir, out Double3 v);
                            // The square root of the draw spreads directions roughly evenly over
                            // the cone's area instead of crowding its axis.
                            double theta = spread * Math.Sqrt(Rng.U(mk, 20));
                            double phi = 2.0 * Math.PI * Rng.U(mk, 21);
                            dir = (dir * Math.Cos(theta)) + (((u * Math.Cos(phi)) + (v * Math.Sin(phi))) * Math.Sin(theta));
                            dir = dir.Normalized();
                        }

                        Double3 startPosition = birthPosition + offset;
                        // The launch velocity is the planet's velocity, plus the velocity of the
                        // co-rotating offset, plus the ejection itself.
                        Double3 startVelocity = birthVelocity + Double3.Cross(birthAngularRate, offset) + (dir * speed);

                        // Radiation pressure reduces the star's effective pull by beta.
                        double mu = starMu * (1.0 - beta);
                        UniversalKepler.Propagate(mu, startPosition, startVelocity, age, out Double3 position, out Double3 velocity);
                        Double3 offsetNow = position - bodyFromStar;
                        // Fades in over the first 5% of a life and out over the last 30%; at life
                        // 0.85 the factor is 0.5.
                        double appear = Smooth(0.0, 0.05, life) * (1.0 - Smooth(0.7, 1.0, life));
                        if (s == 0)
                        {
                            double size = (radius * c.N("clumpRadius") * scale) * clumpSizeFactor;
                            set.Add(offsetNow, size, clumpColor * (surfaceAlbedo * appear), Double3.Zero, appear, 0);
                        }
                        else if (s == 1)
                        {
                            double size = (radius * c.N("gasPuffRadius") * scale) * (1.0 + (2.5 * life));
                            // The gas mass shed over one retention span, shared among the gas
                            // parcels and spread over the puff's disc, gives its column.
                            double column = gasLossRate * retention / Math.Max(gasCount, 1) * tailDensity
                                / (Math.PI * size * size);
                            double emission = Math.Min(c.N("gasEmission") * column / 1e-2, emissionCap) * (1.0 - life) * appear;
                            set.Add(offsetNow, size, Double3.Zero, gasColor * emission, 0.05, 1);
                        }
                        else
                        {
                            double size = (radius * c.N("dustPuffRadius") * scale) * (1.0 + (3.0 * life));
                            double column = dustLossRate * retention / Math.Max(dustCount, 1) * tailDensity
                                / ((4.0 / 3.0) * Math.PI * grainSize * grainDensity * size * size);
                            // Optical depth from the column; beyond 50 the factor is already 1 to
                            // double precision.
                            double tau = 1.0 - Math.Exp(-Math.Min(column, 50.0));
                            set.Add(offsetNow, size, dustColor * (surfaceAlbedo * tau * appear), Double3.Zero, tau * appear, 1);
                        }
                    }

                    // The index advances even when no orbit is known and nothing is drawn, so each
                    // particle keeps its keys.
                    particleIndex++;
                }
            }
        }

        /// <summary>
        /// A blast of fast droplets fanned from one point of a body: each follows its Keplerian
        /// orbit from the launch and, under re-accretion, vanishes once it hits the surface. The
        /// droplets cool radiatively from their start temperature.
        /// </summary>
        private static void Impact(StructureConfig c, StructureContext x, ParticleSet set)
        {
            int count = (int)c.N("count");
            double mu = x.BodyMu;
            double radius = x.BodyRadius;
            double past = Age(c, x);
            double vEscape = Math.Sqrt(2.0 * mu / radius);

            ulong key = (ulong)c.N("seed") * 11400714819323198485UL + 777UL;
            double cone = c.N("cloudRadius") * radius;
            double speedSpread = c.N("speedSpread");
            double spin = c.N("impactSpin");
            double blast = c.N("ejectaSpeed");
            double blobRadius = (c.N("blobRadius") * radius) * c.N("sizeScale");
            double sizeSpread = c.N("blobSizeSpread");
            double density = c.N("blobDensity");
            double heat = c.N("heatCapacity");
            double startTemp = c.N("initialTemperature");
            double emissivity = c.N("emissivity");
            double albedo = c.N("albedo");
            double flux = x.LocalFlux;
            double cap = c.N("emissionCap");
            bool reaccrete = c.N("reaccrete") > 0.5;
            Double3 color = c.C("clumpColor");
            Double3 axis = x.Axis.Normalized();

            // One origin for the whole burst, so the spin about it is coherent; droplets are
            // scattered within the vent cone.
            Double3 ventDirection = Rng.Direction(Rng.Key(key, -1, 0), 0);
            Double3 origin = ventDirection * (radius + (0.35 * cone));

            for (int i = 0; i < count; i++)
            {
                ulong k = Rng.Key(key, i, 0L);
                Double3 scatter = Rng.Direction(k, 0) * (cone * Math.Pow(Rng.U(k, 2), 1.0 / 3.0));
                Double3 point = origin + scatter;
                if (point.Length < radius * 1.02)
                {
                    // Lifts buried droplets just above the surface, so HitTime does not report
                    // them as landed at launch.
                    point = point.Normalized() * ((radius * 1.02) + (0.05 * radius * Rng.U(k, 3)));
                }

                // Fan: the launch speed grows with how far off-centre the droplet sits in the cone.
                double kick = blast * vEscape;
                double gamma = 0.30;
                double centreWeight = 0.70;
                // The launch speed runs from 30% of the kick at the vent centre to 100% at the
                // cone edge, times a log-normal spread. A kick of 1000 m/s at half the cone radius
                // gives 650 m/s before the spread.
                double launchSpeed = kick * (gamma + (centreWeight * Math.Min(((point - origin).Length / Math.Max(cone, 1e-9)), 1.0))) * Math.Exp(speedSpread * Rng.Gauss(k, 4));
                // The constant push along ventDirection keeps the vector non-zero for a droplet at the
                // origin itself.
                Double3 head = point - origin + (ventDirection * (0.3 * cone));
                Double3 launchDirection = head.Normalized();
                Double3 around = Double3.Cross(axis, point);
                // A point on the spin axis has no sideways direction, so it falls back to the
                // launch direction.
                Double3 sideways = around.LengthSquared > 0.0 ? around.Normalized() : launchDirection;
                Double3 velocity = (launchDirection * launchSpeed) + (sideways * (spin * Math.Sqrt(mu / point.Length)));
                double dropletSize = blobRadius * Math.Exp(sizeSpread * Rng.Gauss(k, 6));
                double hit = reaccrete ? HitTime(mu, radius, point, velocity) : double.PositiveInfinity;

                // A droplet that has already landed is not drawn.
                if (hit <= past)
                {
                    continue;
                }

                UniversalKepler.Propagate(mu, point, velocity, past, out Double3 position, out _);
                double start = startTemp * (0.8 + (0.4 * Rng.U(k, 8)));
                double dRad = c.N("dropletRadius") * Math.Exp(c.N("dropletSpread") * Rng.Gauss(k, 9));

                // Radiative cooling of a small sphere, capped by the layer's display ceiling.
                double coolingRate = 1.7011123257e-07 * emissivity / (density * heat * dRad);
                // Solves dT/dt = -c T⁴ in closed form. When 3·coolingRate·past equals start⁻³, the
                // temperature falls by 2^(1/3), about 1.26.
                double temperature = Math.Pow(Math.Pow(start, -3.0) + (3.0 * coolingRate * past), -1.0 / 3.0);
                // Without re-accretion the hit time is infinite and the droplet never fades;
                // otherwise it fades over the last 30% of its flight.
                double appear = reaccrete && !double.IsInfinity(hit) ? (1.0 - Smooth(0.7, 1.0, past / hit)) : 1.0;
                Double3 glow = StructureLight.Glow(temperature, emissivity, flux, cap, c.N("glowGain")) * appear;
                set.Add(position, dropletSize * appear, color * albedo, glow, 1.0, 0.35f);
            }
        }

        /// <summary>
        /// The orbital radius whose Keplerian period about a body of gravitational parameter
        /// <paramref name="mu"/> equals <paramref name="spinPeriod"/>.
        /// </summary>
        public static double CorotationRadius(double mu, double spinPeriod)
        {
            // Kepler's third law: a³ = μP² / 4π². For Earth's μ and one day, this gives about
            // 4.2e7 m.
            return Math.Pow(mu * spinPeriod * spinPeriod / (4.0 * Math.PI * Math.PI), 1.0 / 3.0);
        }

        /// <summary>
        /// A vapour body: dots on circular paths across a band from the surface out to the extent,
        /// turning with the spin inside the corotation radius and at the Keplerian rate beyond,
        /// puffed vertically by the vapour's sound speed and cooling over time. An optional moon
        /// condenses from it.
        /// </summary>
        private static void SynestiaOf(StructureConfig c, StructureContext x, ParticleSet set)
        {
            int count = (int)c.N("count");
            double mu = x.BodyMu;
            double radius = x.BodyRadius;
            double past = Age(c, x);
            ulong key = (ulong)c.N("seed") * 11400714819323198485UL + 4242UL;

            double corotation = c.N("corotation") * radius;
            double extent = c.N("extent") * radius;
            double corotationRate = Math.Sqrt(mu / (corotation * corotation * corotation));

            double startTemp = c.N("initialTemperature");
            double emissivity = c.N("emissivity");
            double albedo = c.N("albedo");
            double flux = x.LocalFlux;
            double cap = c.N("emissionCap");
            double cooling = (c.N("coolingYears") * Year) / 0.953;
            // Decays as (1 + t / cooling)^(-1/3); it halves at seven cooling times.
            double fade = Math.Pow(1.0 + (past / cooling), -1.0 / 3.0);
            double flare = c.N("flareBoost");
            double scale = c.N("sizeScale");
            Double3 color = c.C("clumpColor");
            Double3 axis = x.Axis.Normalized();
            Double3 u = Perpendicular(axis, out Double3 v);

            bool moon = c.N("moon") > 0.5;
            int moonDots = moon ? count / 6 : 0;
            int bodyDots = count - moonDots;
            // Sized from the band's extent and the dot count, so the dots stay roughly contiguous.
            double dotSize = 0.55 * extent * Math.Pow(1.0 / Math.Max(bodyDots, 1), 1.0 / 3.0) * scale;

            for (int i = 0; i < bodyDots; i++)
            {
                ulong k = Rng.Key(key, i, 0L);
                double fraction = Rng.U(k, 0);
                // The radius is uniform in its square root between the surface and the extent,
                // biasing dots inward. With an extent of 9 radii, a draw of 0.5 gives stretch 2
                // and a radius of 4 radii.
                double stretch = 1.0 + ((Math.Sqrt(extent / radius) - 1.0) * fraction);
                double orbitRadius = radius * stretch * stretch;
                double temperature = startTemp * Math.Pow(orbitRadius / radius, -0.5) * fade;

                // Scale height from the vapour's sound speed over the local Keplerian rate.
                double soundSpeed = Math.Sqrt(1.5187139000000002e-23 * temperature / 4.98161721e-26);
                double kepler = Math.Sqrt(mu / (orbitRadius * orbitRadius * orbitRadius));
                double alt = Math.Min(soundSpeed / kepler * flare, 0.7 * orbitRadius);
                // Inside corotation the band turns rigidly at the Keplerian rate of the corotation
                // radius.
                double omega = orbitRadius < corotation ? corotationRate : kepler;
                // The angle follows scaled Ut only, so startAgeHours cools the vapour but does not
                // shift orbital phases.
                double theta = (2.0 * Math.PI * Rng.U(k, 1)) + (omega * Math.Max(x.Ut, 0.0) * c.N("ageRate"));
                double elevate = alt * Rng.Gauss(k, 2);
                Double3 position = (u * (orbitRadius * Math.Cos(theta))) + (v * (orbitRadius * Math.Sin(theta))) + (axis * elevate);
                Double3 glow = StructureLight.Glow(temperature, c.N("emissivity"), flux, cap, c.N("glowGain"));
                set.Add(position, dotSize * (0.7 + (0.6 * Rng.U(k, 4))) * Math.Sqrt(orbitRadius / radius) * 0.6, color * (albedo * 0.5), glow, 0.8, 1);
            }

            if (moon)
            {
                // The moon condenses from the vapour, filling in exponentially over its growth time.
                double growthTime = c.N("moonYears") * Year;
                // After one growth time, 63% of the moon has condensed.
                double filled = 1.0 - Math.Exp(-past / growthTime);
                double distance = (c.N("moonDistance") > 0.0 ? c.N("moonDistance") : c.N("corotation")) * radius;
                // The radius goes as the cube root of the filled fraction, so the volume grows
                // linearly with it; the floor keeps the radius above zero at the start.
                double moonRadius = (c.N("moonRadius") * radius) * Math.Pow(Math.Max(filled, 1e-6), 1.0 / 3.0);
                double orbit = Math.Sqrt(mu / (distance * distance * distance));
                double phase = (2.0 * Math.PI * Rng.U(Rng.Key(key, -2, 0L), 0)) + (orbit * Math.Max(x.Ut, 0.0) * c.N("ageRate"));
                Double3 centre = (u * (distance * Math.Cos(phase))) + (v * (distance * Math.Sin(phase)));

                double moonTemp = 1800.0 * fade;
                // Every moon dot has the same temperature, so its glow is worked out once.
                Double3 moonGlow = StructureLight.Glow(moonTemp, emissivity, flux, cap, c.N("glowGain"));
                for (int i = 0; i < moonDots; i++)
                {
                    ulong k = Rng.Key(key, bodyDots + i, 0L);
                    if (Rng.U(k, 0) > filled)
                    {
                        continue;
                    }

                    // An unfilled moon is spread over up to four times its radius and contracts to
                    // one radius once full.
                    double sunken = 1.0 + (3.0 * (1.0 - filled));
                    Double3 position = centre + (Rng.Direction(k, 1) * (moonRadius * sunken * Math.Pow(Rng.U(k, 3), 1.0 / 3.0)));
                    set.Add(position, moonRadius * 0.22 * scale + 1.0, color * albedo, moonGlow, 1.0, 0.1f);
                }
            }
        }

        public static double MeanDensity(double mass, double radius)
        {
            return mass / ((4.0 / 3.0) * Math.PI * radius * radius * radius);
        }

        /// <summary>
        /// The isothermal envelope escape parameter G M μ m_u / (k T R) at the core radius, for
        /// mean molecular weight <paramref name="mu"/>.
        /// </summary>
        public static double EnvelopeLambda(double mass, double coreRadius, double kelvin, double mu)
        {
            return (UniversalKepler.G * mass * mu * 1.66053907e-27)
                / (1.380649e-23 * kelvin * coreRadius);
        }

        /// <summary>
        /// A low-density hydrogen-dominated object: haze particles spread through an isothermal
        /// envelope between the body's radius and the puff radius, sampled by the envelope's mass.
        /// </summary>
        private static void SuperPuffOf(StructureConfig c, StructureContext x, ParticleSet set)
        {
            int count = (int)c.N("count");
            double radius = x.BodyRadius;

            // The envelope that produced the radius in the mass, so the shell is where the gas is.
            double lambda = EnvelopeLambda(x.BodyMass, radius, c.N("atmTemperature"), c.N("envelopeMu"));
            double outer = c.N("puffRadius") * radius;

            ulong key = (ulong)c.N("seed") * 11400714819323198485UL + 99UL;
            double albedo = c.N("albedo");
            double opacity = c.N("hazeOpacity");
            double scale = c.N("sizeScale");
            Double3 color = c.C("hazeColor");

            // Inverse-CDF sampling in mass from a cumulative table over the shell.
            const int bins = 512;
            var mass = new double[bins + 1];
            for (int i = 1; i <= bins; i++)
            {
                double rr = radius + ((outer - radius) * (i - 0.5) / bins);
                // Isothermal hydrostatic density exp(-λ(1 - R/r)) times the shell area r², summed
                // at bin midpoints; mass[0] stays zero.
                mass[i] = mass[i - 1] + (Math.Exp(-lambda * (1.0 - (radius / rr))) * rr * rr);
            }

            for (int i = 0; i < count; i++)
            {
                ulong k = Rng.Key(key, i, 0L);
                double target = Rng.U(k, 0) * mass[bins];
                int lo = 0;
                int hi = bins;
                while (hi - lo > 1)
                {
                    int mid = (lo + hi) / 2;
                    if (mass[mid] < target)
                    {
                        lo = mid;
                    }
                    else
                    {
                        hi = mid;
                    }
                }

                // Linear interpolation inside the bin found above; the tiny floor guards a bin
                // holding no mass.
                double rr = radius + ((outer - radius) * (lo + ((target - mass[lo]) / Math.Max(mass[hi] - mass[lo], 1e-300))) / bins);

                // Larger with height, clamped to a fraction of the radius.
                double grain = Math.Min(((rr * rr) / (lambda * radius)) * c.N("puffRadiusSpread"), 0.4 * rr) * scale;
                Double3 position = Rng.Direction(k, 2) * rr;

                set.Add(position, grain, color * (albedo * 0.5 * opacity), Double3.Zero, Math.Min(opacity, 1.0), 1);
            }
        }

        /// <summary>The Roche limit 2.456 R_p (ρ_p / ρ_m)^(1/3) for a fluid satellite.</summary>
        public static double RocheLimit(double planetRadius, double planetDensity, double moonDensity)
        {
            // Equal densities give 2.456 planet radii.
            return 2.456 * planetRadius * Math.Pow(planetDensity / moonDensity, 1.0 / 3.0);
        }

        /// <summary>
        /// A moon on an eccentric orbit near the Roche limit that comes apart: grains are released
        /// over the disruption span, outermost first, then fly ballistic arcs about the body and,
        /// under re-accretion, vanish where they meet its surface.
        /// </summary>
        private static void RingingMoonOf(StructureConfig c, StructureContext x, ParticleSet set)
        {
            int count = (int)c.N("count");
            double mu = x.BodyMu;
            double radius = x.BodyRadius;
            double age = Age(c, x);

            double bodyDensity = x.BodyMass / ((4.0 / 3.0) * Math.PI * radius * radius * radius);
            double moonRadius = c.N("moonSizeKm") * 1000.0;
            double moonDensity = c.N("moonDensity");
            // Keeps the moon's orbit at least clear of the surface by its own radius plus 5% of
            // the body's.
            double distance = Math.Max(c.N("moonDistanceRoche") * RocheLimit(radius, bodyDensity, moonDensity), (1.05 * radius) + moonRadius);

            double start = c.N("disruptStartHours") * 3600.0;
            double span = c.N("disruptSpanHours") * 3600.0;

            ulong key = (ulong)c.N("seed") * 11400714819323198485UL + 31UL;
            double albedo = c.N("albedo");
            double grain = (c.N("grainRadius") * moonRadius) * c.N("sizeScale");
            double sizeSpread = c.N("blobSizeSpread");
            Double3 color = c.C("clumpColor");
            Double3 axis = x.Axis.Normalized();
            Double3 u = Perpendicular(axis, out Double3 v);

            // The moon's escape speed scales the random kick each released grain gets.
            double speed = Math.Sqrt(1.33486e-10 * ((4.0 / 3.0) * Math.PI * moonRadius * moonRadius * moonRadius * moonDensity) / moonRadius);

            // The moon is at periapsis at t = 0; the cloud about it turns at the mean orbital rate.
            double eccentricity = c.N("moonEccentricity");
            double periapsis = distance * (1.0 - eccentricity);
            // Vis-viva at periapsis: v² = μ(1 + e) / r_p, with the moon on u and moving along v.
            double periapsisSpeed = Math.Sqrt(mu * (1.0 + eccentricity) / periapsis);
            Double3 moonPos = u * periapsis;
            Double3 moonVel = v * periapsisSpeed;
            // The mean motion at the orbit's distance; the grain cloud turns rigidly at this rate
            // until release.
            double meanMotion = Math.Sqrt(mu / (distance * distance * distance));

            bool reaccrete = c.N("reaccrete") > 0.5;
            for (int i = 0; i < count; i++)
            {
                ulong k = Rng.Key(key, i, 0L);

                // Grains are uniform in volume within the moon.
                double s = Math.Pow(Rng.U(k, 0), 1.0 / 3.0);
                Double3 scatter = Rng.Direction(k, 1) * (moonRadius * s);

                // Outer grains are released first.
                double releaseTime = start + (span * (1.0 - s));
                // The size factor runs from 1.0 at the centre to 0.65 at the surface.
                double size = grain * Math.Exp(sizeSpread * Rng.Gauss(k, 3)) * (0.3 + (0.7 * (1.0 - (s * 0.5))));
                Double3 clump;
                if (age < releaseTime)
                {
                    UniversalKepler.Propagate(mu, moonPos, moonVel, age, out Double3 p0, out _);
                    clump = p0 + Rotate(scatter, axis, meanMotion * age);
                }
                else
                {
                    // Flight: a single ballistic arc about the body from the launch conditions, then
                    // — under re-accretion — gone where the arc meets the surface.
                    UniversalKepler.Propagate(mu, moonPos, moonVel, releaseTime, out Double3 p0, out Double3 releaseVelocity);
                    Double3 launch = Rotate(scatter, axis, meanMotion * releaseTime);
                    Double3 fromBody = p0 + launch;
                    // A released grain keeps the rigid-rotation velocity of its spot and gets a
                    // random kick of up to 2% of the moon's escape speed.
                    Double3 kick = Double3.Cross(axis * meanMotion, launch) + (Rng.Direction(k, 5) * (0.02 * speed * Rng.U(k, 7)));
                    if ((reaccrete ? HitTime(mu, radius, fromBody, releaseVelocity + kick) : double.PositiveInfinity) <= age - releaseTime)
                    {
                        continue;
                    }

                    UniversalKepler.Propagate(mu, fromBody, releaseVelocity + kick, age - releaseTime, out clump, out _);
                }

                set.Add(clump, size, color * albedo, Double3.Zero, 1.0, 0.1f);
            }
        }

        /// <summary>
        /// A rubble pile spun up by a spin rate that doubles over a set time. Either a contact binary
        /// that splits into an orbiting pair at a set moment, or a single body whose surface blocks
        /// are flung off on Keplerian arcs once the spin passes their local breakup rate.
        /// </summary>
        private static void RubblePileOf(StructureConfig c, StructureContext x, ParticleSet set)
        {
            int count = (int)c.N("count");
            double mu = x.BodyMu;
            double radius = x.BodyRadius;
            double spinAge = Age(c, x);
            double breakup = Math.Sqrt(mu / (radius * radius * radius));
            double w0 = c.N("spinFraction") * breakup;
            double doubling = c.N("spinUpYears") * Year;

            ulong key = (ulong)c.N("seed") * 11400714819323198485UL + 555UL;
            double albedo = c.N("albedo");
            double blockRadius = c.N("blobRadius") * radius * c.N("sizeScale");
            double spread = c.N("blobSizeSpread");
            Double3 core = c.C("coreColor");
            Double3 axis = x.Axis.Normalized();
            Double3 u = Perpendicular(axis, out Double3 v);

            bool binary = c.N("contactBinary") > 0.5;
            bool reaccrete = c.N("reaccrete") > 0.5;
            double ln2 = Math.Log(2.0);

            // Exponential spin-up, capped so a long age cannot overflow the doubling exponent.
            double Omega(double t)
            {
                return w0 * Math.Pow(2.0, Math.Min(t / doubling, 60.0));
            }

            // The rotation angle is the exact closed-form time integral of the spin — no stepping.
            double Phase(double t)
            {
                // ∫ w0·2^(t/d) dt = w0·d / ln2 · (2^(t/d) - 1), starting at zero at t = 0.
                return w0 * doubling / ln2 * (Math.Pow(2.0, Math.Min(t / doubling, 60.0)) - 1.0);
            }

            // Two lobes with masses in the ratio of their volumes, placed about their common centre
            // of mass.
            double lobeRatio = c.N("lobeRatio");
            double bigRadius = radius;
            double smallRadius = radius * lobeRatio;
            double bigMass = 1.0;
            double smallMass = lobeRatio * lobeRatio * lobeRatio;
            // 0.95 of the summed radii makes the lobes slightly overlap, so they touch.
            double gap = 0.95 * (bigRadius + smallRadius);
            // Mass-weighted offsets put the pair's centre of mass at the origin.
            Double3 bigCentre = u * (-gap * smallMass / (bigMass + smallMass));
            Double3 smallCentre = u * (gap * bigMass / (bigMass + smallMass));
            double splitHours = c.N("splitHours") * 3600.0;
            Double3 sep = u * gap;
            Double3 relative = v * (c.N("splitSpeed") * Math.Sqrt(mu / gap));

            for (int i = 0; i < count; i++)
            {
                ulong k = Rng.Key(key, i, 0L);
                bool onSurface = Rng.U(k, 0) < 0.55;
                double size = blockRadius * Math.Exp(spread * Rng.Gauss(k, 1));

                if (binary)
                {
                    // Each block belongs to one lobe; after the split the lobes orbit their common
                    // centre of mass while each keeps spinning at the split-time rate.
                    bool inSmallLobe = Rng.U(k, 2) < (smallMass / (bigMass + smallMass));
                    double reach = inSmallLobe ? smallRadius : bigRadius;
                    double fromLobeCentre = onSurface ? reach * (0.9 + (0.1 * Rng.U(k, 3))) : reach * Math.Pow(Rng.U(k, 3), 1.0 / 3.0);
                    Double3 jump = Rng.Direction(k, 4) * fromLobeCentre;
                    Double3 centre = inSmallLobe ? smallCentre : bigCentre;
                    double factor = inSmallLobe ? bigMass / (bigMass + smallMass) : -smallMass / (bigMass + smallMass);
                    double phase = Phase(Math.Min(spinAge, splitHours));
                    Double3 point;
                    if (spinAge <= splitHours)
                    {
                        point = Rotate(centre + jump, axis, phase);
                    }
                    else
                    {
                        UniversalKepler.Propagate(mu, sep, relative, spinAge - splitHours, out Double3 c0, out _);
                        double rotation = Omega(splitHours) * (spinAge - splitHours);
                        // The relative orbit is turned to the lobes' orientation at the split,
                        // each lobe takes its barycentric share of it, and each keeps spinning at
                        // the split-time rate.
                        point = (Rotate(c0, axis, Phase(splitHours)) * factor) + Rotate(jump, axis, phase + rotation);
                    }

                    set.Add(point, size, core * albedo, Double3.Zero, 1.0, 0.1f);
                    continue;
                }

                double fromCentre = onSurface ? radius * (0.9 + (0.1 * Rng.U(k, 3))) : radius * 0.85 * Math.Pow(Rng.U(k, 3), 1.0 / 3.0);
                Double3 direction = Rng.Direction(k, 4);
                Double3 p = direction * fromCentre;
                // The block's distance from the axis as a fraction of its radius, floored so polar
                // blocks get a large but finite breakup rate; blocks near the equator fail first.
                double fromAxis = Math.Sqrt(Math.Max(1.0 - (Double3.Dot(direction, axis) * Double3.Dot(direction, axis)), 1e-4));
                double ruggedness = 0.15 * Rng.U(k, 6);
                double failure = double.PositiveInfinity;
                if (onSurface)
                {
                    // Surface blocks shed once the spin passes their local breakup rate.
                    double breakupHere = Math.Sqrt((1.0 + ruggedness) / fromAxis) * breakup;
                    // The time at which the doubling spin reaches this block's own limit: t =
                    // d·log2(breakupHere / w0). A limit twice w0 fails after one doubling, and a
                    // block already below w0 fails at once.
                    failure = breakupHere <= w0 ? 0.0 : doubling * Math.Log(breakupHere / w0) / ln2;
                }

                if (spinAge < failure || double.IsPositiveInfinity(failure))
                {
                    // Still rigid: one rotation angle for the whole span, no stepping.
                    set.Add(Rotate(p, axis, Phase(spinAge)), size, core * albedo, Double3.Zero, 1.0, 0.1f);
                    continue;
                }

                // Past the barrier a shard is launched at the failure instant and flies its Keplerian
                // arc. Under re-accretion a shard meeting the body lands on it instead.
                Double3 at = Rotate(p, axis, Phase(failure));
                double omegaEnd = Omega(failure);
                // Rigid-rotation velocity at failure plus a small outward push of 2% of the
                // surface circular speed.
                Double3 launch = Double3.Cross(axis * omegaEnd, at) + (at.Normalized() * (0.02 * Math.Sqrt(mu / radius)));
                // The shard lands when it falls back to the height it left from; the slightly
                // smaller radius keeps it from counting as already landed at launch.
                if ((reaccrete ? HitTime(mu, fromCentre * 0.999, at, launch) : double.PositiveInfinity) <= spinAge - failure)
                {
                    // A shard that has landed is drawn back at its spot on the spinning body.
                    set.Add(Rotate(p, axis, Phase(spinAge)), size, core * albedo, Double3.Zero, 1.0, 0.1f);
                    continue;
                }

                UniversalKepler.Propagate(mu, at, launch, spinAge - failure, out Double3 position, out _);
                set.Add(position, size, core * albedo, Double3.Zero, 1.0, 0.1f);
            }
        }

        /// <summary>A tube of fixed major/tube radii whose particles rotate about the axis.</summary>
        private static void Torus(StructureConfig c, StructureContext x, ParticleSet set)
        {
            int count = (int)c.N("count");
            double radius = x.BodyRadius;
            double major = c.N("majorRadius") * radius;
            double tube = c.N("tubeRadius") * radius;
            // An angle, not a time: one full turn per torus period of scaled Ut.
            double spinAngle = (2.0 * Math.PI / (c.N("torusPeriodHours") * 3600.0)) * c.N("ageRate") * Math.Max(x.Ut, 0.0);

            ulong key = (ulong)c.N("seed") * 11400714819323198485UL + 7UL;
            Double3 color = c.C("coreColor");
            Double3 axis = x.Axis.Normalized();
            Double3 u = Perpendicular(axis, out Double3 v);
            double albedo = c.N("albedo");

            // Sized from the tube's surface area 4π²·major·tube shared among the dots. With a
            // major radius of 2, a tube of 0.5 and 1000 dots, this gives about 0.16 body radii
            // before the size scale.
            double dot = 1.6 * Math.Sqrt(4.0 * Math.PI * Math.PI * major * tube / Math.Max(count, 1)) * c.N("sizeScale") * 0.5;

            for (int i = 0; i < count; i++)
            {
                ulong k = Rng.Key(key, i, 0L);
                double phi = (2.0 * Math.PI * Rng.U(k, 0)) + spinAngle;   // gyration
                double psi = 2.0 * Math.PI * Rng.U(k, 1);           // position on the tube
                double s = tube * Math.Sqrt(Rng.U(k, 2));           // sqrt for uniform area density
                if (Rng.U(k, 3) < 0.7)
                {
                    s = tube;                                       // particles skew to the outer edge
                }

                double r = major + (s * Math.Cos(psi));
                Double3 p = (u * (r * Math.Cos(phi))) + (v * (r * Math.Sin(phi))) + (axis * (s * Math.Sin(psi)));
                set.Add(p, dot, color * albedo, Double3.Zero, 1.0, 0.1f);
            }
        }
    }
}
