/*
 * Plans procedural objects from a flat list of bodies. For each star with a positive radius, Plan
 * collects the star's planets sorted by orbit size and averages their orbit normals. It may then
 * add an asteroid belt in the widest gap between planets and a debris disk beyond the outermost
 * one. Afterwards it adds a comet node for each small eccentric body orbiting a star. Every
 * yes-or-no roll and every varied number comes from Hash over the seed, a body name and a salt, so
 * a given body list and settings always give the same nodes. Belt, OuterDisk and Comet return
 * nodes under BlackHoleSettings' node name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using KSPVE.Pure.Config;
using KSPVE.Pure.Numerics;

namespace KSPVE.Pure.Space
{
    // A flat view of a stock body, enough to decide where rings and debris go and how large they are.
    public sealed class SystemBody
    {
        /// <summary>
        /// Plan matches Parent against Name. When names repeat, the byName lookup keeps the last
        /// body.
        /// </summary>
        public string Name = "";
        public string Parent = "";
        public bool IsStar;
        /// <summary>
        /// Compared with the radius settings in metres; a star's radius is also the unit for the
        /// disk radii written out.
        /// </summary>
        public double Radius;
        /// <summary>
        /// Compared with and divided by the star's Radius, so it must use the same length unit.
        /// </summary>
        public double SemiMajorAxis;
        public double Eccentricity;
        /// <summary>
        /// May be zero-length; MeanNormal skips such normals and normalises the rest.
        /// </summary>
        public Double3 OrbitNormal;
    }

    // The procedural objects: belts, debris disks and comet tails that go round every star by rule, and which rules.
    // They are planned from the bodies every system loads with.
    public static class ProceduralObjects
    {
        /// <summary>
        /// Every setting below registers on this schema through Add, which hands the setting back
        /// for its field.
        /// </summary>
        public static readonly SettingsSchema Schema = new("KSPVE_PROCEDURAL");

        /// <summary>
        /// Off by default; while off, Plan returns an empty list and never reads taken.
        /// </summary>
        public static readonly BoolSetting Enabled = Schema.Add(new BoolSetting("enabled", false,
            "Place objects round every star by these rules."));
        public static readonly IntSetting Seed = Schema.Add(new IntSetting("seed", 1, int.MinValue, int.MaxValue,
            "Varies which systems get what, and every object's look; the same seed gives the same objects."));

        public static readonly BoolSetting Belts = Schema.Add(new BoolSetting("belts", true,
            "An asteroid belt in each star's widest gap between neighbouring planets' orbits."));
        /// <summary>
        /// Used as Hash &lt; chance, and Hash is always below 1, so 1 admits every star and 0
        /// admits none.
        /// </summary>
        public static readonly DoubleSetting BeltChance = Schema.Add(new DoubleSetting("beltChance", 1, 0, 1,
            "Share of the stars with a wide enough gap that get a belt."));
        public static readonly DoubleSetting BeltMinGap = Schema.Add(new DoubleSetting("beltMinGap", 1.8, 1.01, 1e6,
            "The least ratio between neighbouring planets' orbits that holds a belt (Mars to Jupiter is 3.4)."));
        /// <summary>
        /// Planets below this size are left out of the gap search and are never treated as the
        /// outermost planet.
        /// </summary>
        public static readonly DoubleSetting PlanetMinRadius = Schema.Add(new DoubleSetting("planetMinRadius", 100000, 0, 1e12,
            "Bodies at least this big (radius, m) count as planets that clear gaps; smaller ones (dwarf planets, asteroids) can sit in a belt."));

        public static readonly BoolSetting OuterDisks = Schema.Add(new BoolSetting("outerDisks", true,
            "A debris disk (a Kuiper belt) beyond each star's outermost planet."));
        public static readonly DoubleSetting OuterDiskChance = Schema.Add(new DoubleSetting("outerDiskChance", 0.7, 0, 1,
            "Share of the stars with planets that get one."));

        public static readonly BoolSetting Comets = Schema.Add(new BoolSetting("comets", true,
            "Comet tails on small bodies on eccentric orbits round a star."));
        /// <summary>
        /// A body passing both comet tests is also kept out of every star's planet list.
        /// </summary>
        public static readonly DoubleSetting CometMaxRadius = Schema.Add(new DoubleSetting("cometMaxRadius", 25000, 0, 1e12,
            "Bodies up to this radius (m) can be comets."));
        public static readonly DoubleSetting CometMinEccentricity = Schema.Add(new DoubleSetting("cometMinEccentricity", 0.3, 0, 1,
            "...on orbits at least this eccentric."));

        /// <summary>
        /// Multiplies every ±1 hash deviation below, so 0 gives each object its base values.
        /// </summary>
        public static readonly DoubleSetting Variety = Schema.Add(new DoubleSetting("variety", 0.5, 0, 1,
            "How much the objects' colours, thickness and number of rocks vary from system to system."));
        public static readonly DoubleSetting StarTemperature = Schema.Add(new DoubleSetting("starTemperature", 5800, 1, 1e9,
            "Temperature of the stars lighting them (K), as the game does not say."));

        // Deterministic: the same seed, name and salt give the same number.
        public static double Hash(int seed, string name, string salt)
        {
            uint h = unchecked((uint)(-2128831035 ^ seed));
            var text = name + "|" + salt;
            foreach (var c in text) { h ^= c; unchecked { h *= 16777619; } }
            // Extra shift-and-multiply rounds spread the low bits before the top is cut off.
            h ^= h >> 15;
            unchecked { h *= 739982445; }
            h ^= h >> 12;
            // Keeps 24 bits over 2^24, giving [0,1); the largest value is about 0.99999994.
            return (h & 0xFFFFFF) / 16777216.0;
        }

        // The nodes to add to a system, for the bodies it loads. `taken` holds `body|KIND` for each object already present,
        // and each object gets its own salt per candidate below, so what is already there changes nothing.
        public static List<CfgNode> Plan(IReadOnlyList<SystemBody> bodies, SettingsValues rules, ISet<string> taken)
        {
            var nodes = new List<CfgNode>();
            if (!rules.Get(Enabled))
                return nodes;

            var seed = rules.Get(Seed);
            var variety = rules.Get(Variety);
            var kelvin = rules.Get(StarTemperature);
            var byName = new Dictionary<string, SystemBody>();
            // Lets comets find their parent in one lookup.
            foreach (var b in bodies) byName[b.Name] = b;

            foreach (var star in bodies)
            {
                // The star's radius is the divisor for every disk radius, so a zero radius is
                // skipped.
                if (!star.IsStar || star.Radius <= 0) continue;
                var planets = new List<SystemBody>();
                // Direct children outside the star's surface that are big enough and are not
                // comets.
                foreach (var b in bodies)
                    if (b.Parent == star.Name && !b.IsStar && b.SemiMajorAxis > star.Radius
                        && b.Radius >= rules.Get(PlanetMinRadius) && !IsComet(b, rules))
                        planets.Add(b);
                // Ascending order puts neighbours next to each other and the outermost planet
                // last.
                planets.Sort((a, c) => a.SemiMajorAxis.CompareTo(c.SemiMajorAxis));
                // Zero when no planet has a usable normal; the nodes then carry no normal keys.
                var normal = MeanNormal(planets);

                if (rules.Get(Belts) && planets.Count >= 2
                    && !taken.Contains(star.Name + "|" + SpaceObjectKind.AsteroidBelt)
                    && Hash(seed, star.Name, "belt") < rules.Get(BeltChance))
                {
                    var best = -1;
                    var ratio = 0.0;
                    // Finds the largest ratio between consecutive orbits. For orbits 1, 1.5 and
                    // 5.2 the ratios are 1.5 and 3.47, so best is 1. A tie keeps the earlier gap.
                    for (var i = 0; i + 1 < planets.Count; i++)
                    {
                        var r = planets[i + 1].SemiMajorAxis / planets[i].SemiMajorAxis;
                        if (r > ratio) { ratio = r; best = i; }
                    }
                    if (best >= 0 && ratio >= rules.Get(BeltMinGap))
                    {
                        // The belt runs from 1.3 times the inner orbit to 0.75 times the outer
                        // one, in star radii. Orbits of 100 and 400 give 130 to 300.
                        var inner = planets[best].SemiMajorAxis * 1.3 / star.Radius;
                        var outer = planets[best + 1].SemiMajorAxis * 0.75 / star.Radius;
                        // This needs a ratio above 1.3·1.05/0.75 = 1.82, so a gap between the
                        // default 1.8 and 1.82 passes the check above but adds no belt.
                        if (outer > inner * 1.05)
                            nodes.Add(Belt(star, inner, outer, normal, seed, variety, kelvin));
                    }
                }

                if (rules.Get(OuterDisks) && planets.Count >= 1
                    && !taken.Contains(star.Name + "|" + SpaceObjectKind.DebrisDisk)
                    && Hash(seed, star.Name, "disk") < rules.Get(OuterDiskChance))
                {
                    // Orbit of the last, outermost planet in star radii; 500 gives a disk from 700
                    // to 1300.
                    var farthest = planets[planets.Count - 1].SemiMajorAxis / star.Radius;
                    nodes.Add(OuterDisk(star, farthest * 1.4, farthest * 2.6, normal, seed, variety, kelvin));
                }
            }

            // Comets are planned per body, apart from the star loop, and need a parent that is a
            // known star.
            if (rules.Get(Comets))
                foreach (var b in bodies)
                    if (IsComet(b, rules) && !taken.Contains(b.Name + "|" + SpaceObjectKind.Comet)
                        && byName.TryGetValue(b.Parent, out var star) && star.IsStar)
                        nodes.Add(Comet(b, seed, variety));

            return nodes;
        }

        private static bool IsComet(SystemBody b, SettingsValues rules)
            => !b.IsStar && b.Radius > 0 && b.Radius <= rules.Get(CometMaxRadius)
               && b.Eccentricity >= rules.Get(CometMinEccentricity) && b.SemiMajorAxis > 0;

        /// <summary>
        /// Adds the unit normals. When there are none, or they cancel, as two opposite normals do,
        /// it returns zero rather than normalising a near-zero sum.
        /// </summary>
        private static Double3 MeanNormal(List<SystemBody> planets)
        {
            var sum = Double3.Zero;
            foreach (var p in planets)
                if (p.OrbitNormal.LengthSquared > 0) sum += p.OrbitNormal.Normalized();
            return sum.LengthSquared > 1e-12 ? sum.Normalized() : Double3.Zero;
        }

        // The colours are a fixed base colour, varied per system and slot.
        private static CfgNode Belt(SystemBody star, double inner, double outer, Double3 normal, int seed, double variety, double kelvin)
        {
            // Maps each salted hash to [-1, 1).
            double v(string salt) => 2 * Hash(seed, star.Name, "belt " + salt) - 1;
            var dust = new CfgNode(BlackHoleSettings.Schema.NodeName).Add("body", star.Name).Add("kind", SpaceObjectKind.AsteroidBelt.ToString());
            if (normal.LengthSquared > 0) dust.Add("normalX", Num(normal.X)).Add("normalY", Num(normal.Y)).Add("normalZ", Num(normal.Z));
            // dustColor and outerDustColor share the salt "belt colour", so both get the same
            // tint.
            var c = new Double3(1, 0.62, 0.38);
            // Thickness is 0.08 ± 60% of variety; variety 0.5 with v = 1 gives 0.104.
            dust.Add("diskInner", Num(inner)).Add("diskOuter", Num(outer))
                .Add("diskThickness", Num(0.08 * (1 + 0.6 * variety * v("thick"))))
                .Add("rocks", Num(0.2 * (1 + 0.5 * variety * v("rocks"))))
                .Add("dust", Num(0.01 * (1 + 0.8 * variety * v("dust"))))
                .Add("starTemperature", Num(kelvin))
                .Add("dustColor", ColorSetting.Write(Tint(c, variety, seed, star.Name, "belt colour")))
                .Add("outerDustColor", ColorSetting.Write(Tint(c, variety, seed, star.Name, "belt colour")))
                .Add("rockColor", ColorSetting.Write(Tint(new Double3(1, 0.97, 0.87), variety * 0.5, seed, star.Name, "rock colour")));
            return dust;
        }

        // A wide debris disk beyond the planets, thinner than a belt.
        private static CfgNode OuterDisk(SystemBody star, double inner, double outer, Double3 normal, int seed, double variety, double kelvin)
        {
            double v(string salt) => 2 * Hash(seed, star.Name, "disk " + salt) - 1;
            // floor(4·hash·variety) gives 0 to 3 rings, and always 0 when variety is 0.
            var rings = (int)Math.Floor(4 * Hash(seed, star.Name, "disk gaps") * variety);
            var dust = new CfgNode(BlackHoleSettings.Schema.NodeName).Add("body", star.Name).Add("kind", SpaceObjectKind.DebrisDisk.ToString());
            if (normal.LengthSquared > 0) dust.Add("normalX", Num(normal.X)).Add("normalY", Num(normal.Y)).Add("normalZ", Num(normal.Z));
            dust.Add("diskInner", Num(inner)).Add("diskOuter", Num(outer))
                .Add("diskThickness", Num(0.06 * (1 + 0.5 * variety * v("thick"))))
                .Add("dust", Num(0.05 * (1 + 0.6 * variety * v("dust"))))
                .Add("rocks", Num(0.15 * (1 + 0.5 * variety * v("rocks"))))
                .Add("rockSpacing", "0.005")
                .Add("rings", rings.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Add("lightFalloff", "1.5")
                .Add("starTemperature", Num(kelvin))
                .Add("dustColor", ColorSetting.Write(Tint(new Double3(0.9, 0.62, 0.48), variety, seed, star.Name, "disk colour")))
                .Add("outerDustColor", ColorSetting.Write(Tint(new Double3(0.65, 0.55, 0.62), variety, seed, star.Name, "disk outer colour")));
            return dust;
        }

        private static CfgNode Comet(SystemBody b, int seed, double variety)
        {
            double v(string salt) => 2 * Hash(seed, b.Name, "comet " + salt) - 1;
            return new CfgNode(BlackHoleSettings.Schema.NodeName)
                .Add("body", b.Name).Add("kind", SpaceObjectKind.Comet.ToString())
                .Add("horizonRadius", Num(b.SemiMajorAxis / 1500))
                .Add("activity", Num(1 + 0.4 * variety * v("activity")))
                .Add("dustTailCurve", Num(0.5 + 0.4 * variety * v("curve")))
                .Add("dustTailWidth", Num(1 + 0.5 * variety * v("width")))
                .Add("colorA", ColorSetting.Write(Tint(new Double3(0.45, 0.65, 1), variety * 0.5, seed, b.Name, "ion")))
                .Add("comaColor", ColorSetting.Write(Tint(new Double3(0.6, 1, 0.75), variety * 0.5, seed, b.Name, "coma")));
        }

        private static CfgNode Node(string body, SpaceObjectKind kind, Double3 normal)
        {
            var n = new CfgNode(BlackHoleSettings.Schema.NodeName).Add("body", body).Add("kind", kind.ToString());
            if (normal.LengthSquared > 0)
                n.Add("normalX", Num(normal.X)).Add("normalY", Num(normal.Y)).Add("normalZ", Num(normal.Z));
            return n;
        }

        // Each channel scaled by up to a quarter either way, times the variety, never below zero.
        private static Double3 Tint(Double3 c, double variety, int seed, string name, string salt)
        {
            // The factor lies in [1 − 0.25·variety, 1 + 0.25·variety), with one salt per channel.
            double f(string channel) => 1 + 0.25 * variety * (2 * Hash(seed, name, salt + " " + channel) - 1);
            return new Double3(Math.Max(c.X * f("r"), 0), Math.Max(c.Y * f("g"), 0), Math.Max(c.Z * f("b"), 0));
        }

        /// <summary>
        /// Up to five decimals in invariant culture, so the decimal mark is always '.'. Trailing
        /// zeros are dropped: 0.104 stays "0.104", 1/3 becomes "0.33333", and values under 5e-6
        /// become "0".
        /// </summary>
        private static string Num(double v) => v.ToString("0.#####", CultureInfo.InvariantCulture);
    }
}
