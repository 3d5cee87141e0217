/*
 * Defines the catalog of numeric settings and colours that each particle structure kind reads. It
 * also provides the per-structure value holder, and the conversion between that holder and
 * KSPVE_STRUCTURE config nodes. StructureParam and StructureColor describe one catalog entry each:
 * key, default, range and a bitmask of the kinds that use it. StructureConfig stores only the
 * values that were set explicitly and falls back to the catalog defaults for the rest.
 * StructureSettings parses a node by reading a named preset first and then the node's own lines,
 * and clamps the result to each parameter's range. It writes back only the values the structure's
 * kind uses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using KSPVE.Pure.Config;
using KSPVE.Pure.Numerics;

namespace KSPVE.Pure.Space.Particles
{
    /// <summary>
    /// 構造カタログが参照する設定項目。
    /// 設定は「構造 × 項目 × 値」の 3 次元表で、行(構造)は <see cref="StructureKind"/>・
    /// 列(項目)はここ・値は <see cref="StructureConfig"/>。
    /// </summary>
    public sealed class StructureParam
    {
        /// <summary>設定ファイルの項目名。</summary>
        public readonly string Key;
        /// <summary>
        /// Label and Hint are display text only; Hint may be empty, as it is for the axis y and z
        /// entries and a few others.
        /// </summary>
        public readonly string Label;
        public readonly string Hint;
        /// <summary>設定ウィンドウでの区切り。</summary>
        public readonly string Section;
        /// <summary>
        /// Default is what StructureConfig.N returns when a structure has no value of its own; Min
        /// and Max are the bounds StructureConfig.Clamp forces stored values into.
        /// </summary>
        public readonly double Default;
        public readonly double Min;
        public readonly double Max;
        /// <summary>どの構造が参照するか <see cref="StructureKind"/> のビットボード。</summary>
        public readonly int Kinds;
        /// <summary>値を対数目盛りで編集するか(半径・周期のように桁が開くもの)。</summary>
        public readonly bool Log;
        /// <summary>0 / 1 のスイッチとして編集するか。</summary>
        public readonly bool Toggle;

        /// <summary>
        /// The argument order (section, key, label, default, min, max, kinds, hint) differs from
        /// the field order. In the catalog, a bare trailing true sets log, and "false, true" sets
        /// toggle.
        /// </summary>
        public StructureParam(string section, string key, string label, double def,
                              double min, double max, int kinds, string hint,
                              bool log = false, bool toggle = false)
        {
            Section = section; Key = key; Label = label;
            Default = def; Min = min; Max = max; Kinds = kinds; Hint = hint;
            Log = log; Toggle = toggle;
        }

        /// <summary>
        /// Tests bit (int)kind of Kinds. For example, Kinds = Im | Sy = 6 gives true for the kind
        /// whose integer value is 1 (6 &amp; 2) and false for value 0 (6 &amp; 1 = 0).
        /// </summary>
        public bool UsedBy(StructureKind kind)
            => (Kinds & (1 << (int)kind)) != 0;
    }

    /// <summary>構造が参照する色。</summary>
    public sealed class StructureColor
    {
        public readonly string Key;
        public readonly string Label;
        public readonly string Hint;
        /// <summary>
        /// Colour used by StructureConfig.C when the structure has no colour of its own for this
        /// key.
        /// </summary>
        public readonly Double3 Default;
        /// <summary>
        /// Same one-bit-per-kind mask as StructureParam.Kinds; ToNode writes the colour only when
        /// the structure's kind has its bit set.
        /// </summary>
        public readonly int Kinds;

        /// <summary>
        /// Unlike StructureParam there is no section, range or log/toggle flag. Colours are checked
        /// only for being three non-negative numbers when read.
        /// </summary>
        public StructureColor(string key, string label, Double3 def, int kinds, string hint)
        {
            Key = key; Label = label; Default = def; Kinds = kinds; Hint = hint;
        }

        /// <summary>
        /// Same bit test as StructureParam.UsedBy, on this colour's Kinds mask.
        /// </summary>
        public bool UsedBy(StructureKind kind)
            => (Kinds & (1 << (int)kind)) != 0;
    }

    /// <summary>
    /// 1 構造の設定。<see cref="Numbers"/> と <see cref="Colors"/> は
    /// <see cref="StructureSettings"/> のカタログに定義したキーを持つ。欠けているキーは
    /// カタログの既定値で読む。
    /// </summary>
    public sealed class StructureConfig
    {
        /// <summary>対象の天体名。</summary>
        public string Body = string.Empty;
        /// <summary>
        /// Decides which parameters and colours ToNode writes back. Parse sets it before any values
        /// are read, and Apply overwrites it with the preset's kind.
        /// </summary>
        public StructureKind Kind;
        /// <summary>名前カタログでの添字。</summary>
        public int Slot;
        /// <summary>
        /// Stays true unless a node's enabled line parses as a bool.
        /// </summary>
        public bool Enabled = true;
        /// <summary>
        /// An empty source is left out of the node ToNode writes.
        /// </summary>
        public string LightSource = string.Empty;
        /// <summary>
        /// Holds only values that were read, applied or set. A key absent here reads its catalog
        /// default through N, and ToNode does not write it.
        /// </summary>
        public readonly Dictionary<string, double> Numbers = new Dictionary<string, double>();
        public readonly Dictionary<string, Double3> Colors = new Dictionary<string, Double3>();

        /// <summary>
        /// A stored value wins, otherwise the catalog default: with no "count" entry this returns
        /// 8000. A key that is in neither table throws KeyNotFoundException from
        /// StructureSettings.Param.
        /// </summary>
        public double N(string key)
            => Numbers.TryGetValue(key, out var v) ? v : StructureSettings.Param(key).Default;

        /// <summary>
        /// Same fallback for colours. With no "hazeColor" entry the result is (0.86, 0.82, 0.72),
        /// and an unknown key throws from StructureSettings.Color.
        /// </summary>
        public Double3 C(string key)
            => Colors.TryGetValue(key, out var v) ? v : StructureSettings.Color(key).Default;

        /// <summary>
        /// Neither overload checks the key against the catalog or clamps the value; call Clamp
        /// afterwards to bring numbers back into range.
        /// </summary>
        public void Set(string key, double value) => Numbers[key] = value;
        public void Set(string key, Double3 value) => Colors[key] = value;

        /// <summary>
        /// Fills fresh Numbers and Colors dictionaries, so adding or removing keys on the copy
        /// leaves this instance's tables unchanged.
        /// </summary>
        public StructureConfig Clone()
        {
            // Copies every scalar field, including Slot and LightSource, so the clone round-trips
            // through ToNode the same way.
            var copy = new StructureConfig
            {
                Body = Body, Kind = Kind, Enabled = Enabled, Slot = Slot,
                LightSource = LightSource,
            };
            foreach (var kv in Numbers) copy.Numbers[kv.Key] = kv.Value;
            foreach (var kv in Colors) copy.Colors[kv.Key] = kv.Value;
            return copy;
        }

        /// <summary>値を <see cref="StructureSettings.Params"/> の範囲に収める。</summary>
        public void Clamp()
        {
            // Walks the catalog, not Numbers, so only catalog keys are clamped and keys that were
            // never set stay absent. For example, count 200000 becomes 60000, seed -5 becomes 0
            // and a toggle of 5 becomes 1.
            foreach (var p in StructureSettings.Params)
                if (Numbers.TryGetValue(p.Key, out var v))
                    Numbers[p.Key] = Math.Min(Math.Max(v, p.Min), p.Max);
        }
    }

    // ----- configuration -----

    /// <summary>Reads a KSPVE_STRUCTURE node.</summary>
    public static class StructureSettings
    {
        /// <summary>
        /// The node name that ToNode and the preset builder P give their nodes.
        /// </summary>
        public const string NodeName = "KSPVE_STRUCTURE";
        public const string UserNodeName = "KSPVE_STRUCTURES";

        /// <summary>
        /// Indexed by the kind's integer value in KindName, so the entries must stay in the same
        /// order as the StructureKind members.
        /// </summary>
        public static readonly string[] KindNames =
        {
            "Evaporating planet", "Impact debris cloud", "Synestia", "Super-puff planet",
            "Moon torn into a ring", "Rubble pile breaking apart", "Toroidal planet (speculative)"
        };

        /// <summary>Which kinds a setting applies to, one bit per kind.</summary>
        const int
            Ev = 1,
            Im = 2,
            Sy = 4,
            Sp = 8,
            Rm = 16,
            Rp = 32,
            To = 64,
            All = 127;

        /// <summary>
        /// Looks up the display name by array index; a kind value outside 0 to 6 has no entry.
        /// </summary>
        public static string KindName(StructureKind kind)
        {
            return KindNames[(int)kind];
        }

        // Every setting a structure reads, grouped by section.
        public static readonly StructureParam[] Params =
        {
            // ---- how it is drawn ----
            new StructureParam("Look", "count", "Particles", 8000, 100, 60000, All,
                "How many separate particles make the structure (the drawn clumps, puffs and grains).", true),
            new StructureParam("Look", "seed", "Random seed", 1, 0, 100000, All,
                "Varies the particles' places and sizes; the same seed always gives the same cloud."),
            new StructureParam("Look", "brightness", "Brightness", 1, 0, 1000, All,
                "Overall brightness.", true),
            new StructureParam("Look", "visibilityBoost", "Visibility boost (display)", 1, 0.01, 1e6, All,
                "Display aid, not physics: multiplies how bright every particle is so it can be seen from far away; 1 is the real brightness.", true),
            new StructureParam("Look", "minPixels", "Smallest particle (pixels)", 1, 0, 8, All,
                "Display: no particle is drawn smaller than this; a smaller one is dimmed in proportion, so the light is conserved."),
            new StructureParam("Look", "sizeScale", "Particle size", 1, 0.01, 1000, All,
                "Scales every particle's radius.", true),
            new StructureParam("Look", "albedo", "Albedo of the grains", 0.3, 0, 1, All,
                "Share of the starlight the particles reflect."),
            new StructureParam("Look", "scatterAsymmetry", "Forward scattering", 0.3, -0.9, 0.95, All,
                "Henyey-Greenstein g of the grains: 0 scatters evenly, above 0 brightens them looking towards the star (dust near the star glows forward)."),
            new StructureParam("Look", "selfShadow", "Self-shadowing", 0.8, 0, 1, All,
                "How much particles on the star's side shade the ones behind them (the dark side of a cloud)."),
            new StructureParam("Look", "starTemperature", "Star temperature (K)", 5800, 1000, 50000, All,
                "Colour and heat of the star lighting it.", true),
            new StructureParam("Look", "starLuminosity", "Star luminosity (W; 0 = from the star's size and temperature)", 0, 0, 1e32, All,
                "The star's total power; 0 works it out from the star's radius and the temperature above."),
            new StructureParam("Look", "emissionCap", "Glow cap (display)", 10000, 1, 1e8, All,
                "Display: the brightest a glowing particle may be, relative to a sunlit white surface; hot material really is thousands of times brighter, which blooms to white.", true),
            new StructureParam("Look", "glowGain", "Glow of hot material (display)", 1, 0.00000001, 1e6, Im | Sy,
                "Display aid, not physics: multiplies how bright incandescent material is. 1 is real: 2600 K rock is 1700 times brighter than sunlit white rock and drowns the picture.", true),
            new StructureParam("Look", "ageRate", "Evolution speed (display)", 1, 0, 1e9, All,
                "How fast stripping, cooling, break-up and condensing go compared with the game's clock; 1 is real. 0 freezes it at its starting age.", true),
            new StructureParam("Look", "startAgeHours", "Age at game time 0 (hours)", 0, 0, 1e9, All,
                "How long since the event (the impact, the break-up, the start of the stripping) at the start of the game."),
            new StructureParam("Look", "normalX", "Axis x", 0, -1, 1, Im | Sy | Sp | Rm | Rp | To,
                "The axis it turns about (inertial frame); all 0 = the body's pole."),
            new StructureParam("Look", "normalY", "Axis y", 1, -1, 1, Im | Sy | Sp | Rm | Rp | To, ""),
            new StructureParam("Look", "normalZ", "Axis z", 0, -1, 1, Im | Sy | Sp | Rm | Rp | To, ""),

            // ---- the planet and what it loses ----
            new StructureParam("Atmosphere and loss", "atmosphereLeft", "Atmosphere left (1 = gas giant, 0 = bare core)", 1, 0, 1, Ev,
                "How much of the gas envelope remains. It sets the planet's mass and size, and with 0 the bare chthonian core loses dust only."),
            new StructureParam("Atmosphere and loss", "coreMassFraction", "Core's share of the planet's mass", 0.1, 0.005, 1, Ev,
                "The rocky core's mass over the full planet's: what remains when the envelope is gone."),
            new StructureParam("Atmosphere and loss", "coreDensity", "Core density (kg/m^3)", 5500, 500, 20000, Ev,
                "Sets the bare core's radius.", true),
            new StructureParam("Atmosphere and loss", "evolve", "Let the atmosphere evolve with game time", 0, 0, 1, Ev,
                "Strips the envelope over the game's time at the real rate times the evolution speed; off keeps it at 'atmosphere left'.", false, true),
            new StructureParam("Atmosphere and loss", "starAgeGyr", "Star's age (Gyr)", 4, 0.01, 14, Ev,
                "Sets the X-ray and ultraviolet share of the star's light (a young star is much more active)."),
            new StructureParam("Atmosphere and loss", "xuvFraction", "XUV share of the star's light (0 = from its age)", 0, 0, 0.01, Ev,
                "Fraction of the luminosity emitted as X-rays and extreme ultraviolet."),
            new StructureParam("Atmosphere and loss", "escapeEfficiency", "Escape efficiency", 0.15, 0.01, 1, Ev,
                "Share of the absorbed XUV energy that lifts gas away (heating efficiency; 0.1 to 0.3 is typical)."),
            new StructureParam("Atmosphere and loss", "tailDensity", "Tail density (display)", 1, 0.001, 1e9, Ev | Im | Sy,
                "Display aid, not physics: multiplies the mass in the tails so thin real tails can be seen; 1 is the real loss.", true),
            new StructureParam("Atmosphere and loss", "envelopeMu", "Envelope's mean molecular weight (amu)", 2.3, 1, 50, Ev | Sp,
                "2.3 for hydrogen and helium."),
            new StructureParam("Atmosphere and loss", "bondAlbedo", "Bond albedo", 0.3, 0, 0.95, Ev,
                "Share of the star's light the planet reflects: cools the dayside."),

            // ---- where the stuff goes ----
            new StructureParam("Tails", "ejectionSpeed", "Ejection speed (m/s)", 8000, 100, 1e6, Ev,
                "How fast the gas and clumps leave the planet or its Lagrange points.", true),
            new StructureParam("Tails", "speedSpread", "Speed spread", 0.5, 0, 3, Ev | Im,
                "How much the ejection speeds vary (log-normal width for debris): a tail widens downstream in proportion."),
            new StructureParam("Tails", "spreadAngle", "Spread of directions (deg)", 25, 0, 180, Ev,
                "Half-angle of the cone the particles leave in."),
            new StructureParam("Tails", "streamHours", "Streams' length (hours of flight)", 120, 0.1, 1e6, Ev,
                "How long the clumps from L1, L2 and the surface fly before they fade: the length of the stream, which follows the orbit.", true),
            new StructureParam("Tails", "gasTailHours", "Gas tail length (hours of flight)", 150, 0.1, 1e6, Ev,
                "How long the gas flies: the length of the straight, ion-like tail.", true),
            new StructureParam("Tails", "dustTailHours", "Dust tail length (hours of flight)", 100, 0.1, 1e6, Ev,
                "How long the dust flies: the length of the curved tail.", true),
            new StructureParam("Tails", "clumpShare", "Clumps (share of the particles)", 0.5, 0, 1, Ev,
                "Discrete bright clumps launched from L1, L2 and the surface."),
            new StructureParam("Tails", "gasShare", "Gas (share of the particles)", 0.3, 0, 1, Ev,
                "Soft glowing gas puffs; the rest, after the clumps and gas, is dust."),
            new StructureParam("Tails", "haloShare", "Bound atmosphere (share of the particles)", 0.08, 0, 1, Ev,
                "Gas still held round the planet inside its Roche lobe, drawn out towards L1 and L2."),
            new StructureParam("Tails", "l1Share", "Clumps from L1 (towards the star)", 0.45, 0, 1, Ev,
                "Share of the clumps leaving through L1: they run ahead of the planet along its orbit."),
            new StructureParam("Tails", "l2Share", "Clumps from L2 (away from the star)", 0.2, 0, 1, Ev,
                "Share leaving through L2: they trail behind. The rest leave the surface."),
            new StructureParam("Tails", "clumpRadius", "Clump radius (planet radii)", 0.01, 0.0001, 10, Ev,
                "Radius of a clump in planet radii (times particle size).", true),
            new StructureParam("Tails", "clumpBeta", "Clumps' radiation pressure (beta)", 0.02, 0, 10, Ev,
                "Radiation force over gravity on a clump; above 1 the star repels it."),
            new StructureParam("Tails", "gasBeta", "Gas's radiation pressure (beta)", 2, 0, 200, Ev,
                "Force on the gas (Lyman-alpha pressure on hydrogen, stellar wind) over gravity: it pushes the tail straight away from the star. Comet ion tails see 10 to 1000."),
            new StructureParam("Tails", "grainSizeUm", "Dust grain radius (micrometres)", 0.3, 0.01, 1000, Ev,
                "Typical grain radius; beta = 3 L Q / (16 pi G M c rho s), so smaller grains are pushed harder and curve more.", true),
            new StructureParam("Tails", "grainDensity", "Grain density (kg/m^3)", 3000, 500, 8000, Ev,
                "Silicate grains: 3000."),
            new StructureParam("Tails", "gasPuffRadius", "Gas puff radius (planet radii)", 0.35, 0.001, 100, Ev,
                "Size of one gas puff.", true),
            new StructureParam("Tails", "dustPuffRadius", "Dust puff radius (planet radii)", 0.25, 0.001, 100, Ev,
                "Size of one dust puff.", true),
            new StructureParam("Tails", "gasEmission", "Gas glow", 1, 0, 1e6, Ev,
                "How brightly the gas shines in its lines (hydrogen-alpha, sodium D, helium) lit by the star's emission, scaled by the mass lost.", true),

            // ---- impact debris ----
            new StructureParam("Impact", "impactMass", "Debris mass (share of the body's mass)", 0.02, 0.00001, 2, Im | Sy,
                "Mass thrown out by the impact, over the body's mass; it sets the blobs' size and how hot they stay."),
            new StructureParam("Impact", "cloudRadius", "Starting cloud radius (body radii)", 0.6, 0.01, 50, Im,
                "Radius of the cloud at the moment of the impact."),
            new StructureParam("Impact", "ejectaSpeed", "Ejecta speed (escape speed units)", 0.7, 0.05, 5, Im,
                "Typical blob speed over the body's escape speed: below 1 most fall back or orbit, above 1 they escape.", true),
            new StructureParam("Impact", "impactSpin", "Spin of the debris (share of circular speed)", 0.35, 0, 1.5, Im,
                "Sideways speed from the impact's angular momentum: the cloud swirls and orbits instead of falling straight back."),
            new StructureParam("Impact", "blobRadius", "Blob radius (body radii)", 0.03, 0.0001, 5, Im | Rm | Rp,
                "Radius of one blob.", true),
            new StructureParam("Impact", "blobSizeSpread", "Blob size spread", 0.6, 0, 3, Im | Rm | Rp,
                "How much blob sizes vary (log-normal)."),
            new StructureParam("Impact", "initialTemperature", "Starting temperature (K)", 3500, 300, 20000, Im | Sy,
                "Temperature of the molten and vaporised rock at the impact. It cools radiatively: T^-3 = T0^-3 + 3 a t, a = 3 sigma eps / (rho c s).", true),
            new StructureParam("Impact", "dropletRadius", "Droplet radius (m)", 1, 0.001, 1000, Im | Sy,
                "A blob is a swarm of molten droplets of about this radius, which cool by radiating (T^-3 = T0^-3 + 3 a t, a = 3 sigma eps / (rho c s)): small ones cool in minutes, metre-sized ones in hours.", true),
            new StructureParam("Impact", "dropletSpread", "Droplet size spread", 1, 0, 4, Im | Sy,
                "How much the droplet sizes (and so the cooling) vary from blob to blob (log-normal): some blobs stay hot while others go dark."),
            new StructureParam("Impact", "blobDensity", "Blob density (kg/m^3)", 2800, 200, 12000, Im,
                "Rock: 2800."),
            new StructureParam("Impact", "heatCapacity", "Heat capacity (J/kg/K)", 1200, 200, 5000, Im | Sy,
                "Silicate melt: about 1200."),
            new StructureParam("Impact", "emissivity", "Emissivity", 0.9, 0.05, 1, Im | Sy,
                "How well the blobs radiate."),
            new StructureParam("Impact", "reaccrete", "Blobs that hit the body are absorbed", 1, 0, 1, Im | Rm | Rp,
                "Re-accretion: a blob whose orbit meets the surface falls in and vanishes.", false, true),

            // ---- synestia ----
            new StructureParam("Synestia", "extent", "Outer edge (body radii)", 6, 1.5, 100, Sy,
                "Radius of the vapour structure."),
            new StructureParam("Synestia", "corotation", "Corotation limit (body radii)", 2.5, 1.05, 50, Sy,
                "Inside this the vapour turns rigidly with the body (the spin is the Kepler rate there, a few hours: Lock and Stewart 2017); outside it orbits at Kepler speeds."),
            new StructureParam("Synestia", "coolingYears", "Cooling time (years)", 50, 0.01, 100000, Sy,
                "Time for the vapour to fall to 0.8 of its temperature; synestias cool over decades to centuries.", true),
            new StructureParam("Synestia", "moon", "A moon condenses", 0, 0, 1, Sy,
                "A moon forms from the vapour beyond the corotation limit and gathers over the condensing time.", false, true),
            new StructureParam("Synestia", "moonDistance", "Moon's distance (body radii; 0 = at the corotation limit)", 0, 0, 100, Sy,
                "Where the moon condenses."),
            new StructureParam("Synestia", "moonYears", "Moon's condensing time (years)", 20, 0.01, 10000, Sy,
                "How long the moon takes to gather.", true),
            new StructureParam("Synestia", "moonRadius", "Moon radius (body radii)", 0.27, 0.01, 2, Sy,
                "Radius of the moon when done (0.27 is the Moon's over the Earth's)."),
            new StructureParam("Synestia", "flareBoost", "Flare of the vapour (display)", 1, 0.1, 5, Sy,
                "Display aid: scales the structure's thickness; 1 is the real scale height c_s / v_K."),

            // ---- super-puff ----
            new StructureParam("Envelope", "puffRadius", "Visible radius (body radii)", 6, 1.2, 60, Sp,
                "Radius of the haze's top (the transit radius), over the core's. Kepler-51 d: 9 Earth radii round a core of 2 to 3."),
            new StructureParam("Envelope", "atmTemperature", "Envelope temperature (K)", 3500, 50, 20000, Sp,
                "Temperature of the deep envelope, which sets how far it extends (isothermal and hydrostatic: rho ~ exp(-lambda (1 - R/r)), lambda = G M m / k T R). A super-puff has a hot, high-entropy interior.", true),
            new StructureParam("Envelope", "hazeOpacity", "Haze", 1, 0, 100, Sp,
                "How much of the starlight the haze scatters.", true),
            new StructureParam("Envelope", "puffRadiusSpread", "Puff size (envelope scale heights)", 1.5, 0.05, 20, Sp,
                "Radius of one haze puff in the local scale height."),

            // ---- rings from a moon ----
            new StructureParam("Moon", "moonDistanceRoche", "Moon's orbit (Roche limits)", 0.75, 0.3, 3, Rm,
                "The moon's distance over the fluid Roche limit 2.456 R (rho_planet / rho_moon)^(1/3): below 1 it comes apart."),
            new StructureParam("Moon", "moonSizeKm", "Moon radius (km)", 120, 1, 5000, Rm,
                "Radius of the moon.", true),
            new StructureParam("Moon", "moonDensity", "Moon density (kg/m^3)", 1200, 300, 8000, Rm,
                "Icy moon: 1200; rocky: 3000."),
            new StructureParam("Moon", "disruptStartHours", "Break-up begins (hours after the start)", 12, 0, 1e6, Rm,
                "When the outer layers start to be pulled off."),
            new StructureParam("Moon", "disruptSpanHours", "Break-up takes (hours)", 400, 0.1, 1e7, Rm,
                "How long all of the moon takes to come apart; the outer layers go first.", true),
            new StructureParam("Moon", "grainRadius", "Particle radius (moon radii)", 0.05, 0.001, 2, Rm,
                "Radius of one piece of the moon.", true),
            new StructureParam("Moon", "moonEccentricity", "Moon's orbit eccentricity", 0.05, 0, 0.9, Rm, ""),

            // ---- rubble pile / contact binary ----
            new StructureParam("Rubble pile", "spinFraction", "Spin (share of the break-up spin)", 0.92, 0.1, 1.5, Rp,
                "Rotation rate over the rate at which the equator orbits: at 1, loose rocks on the equator float away."),
            new StructureParam("Rubble pile", "spinUpYears", "Spin-up time (years to double the spin rate)", 100000, 0.0001, 1e9, Rp,
                "YORP: sunlight's torque speeds the spin; real timescales are millions of years (see evolution speed).", true),
            new StructureParam("Rubble pile", "contactBinary", "Two lobes (contact binary)", 0, 0, 1, Rp,
                "Two lumps in contact instead of one.", false, true),
            new StructureParam("Rubble pile", "lobeRatio", "Smaller lobe (share of the larger's radius)", 0.7, 0.1, 1, Rp, ""),
            new StructureParam("Rubble pile", "splitHours", "Lobes part (hours after the start)", 48, 0, 1e7, Rp,
                "When the contact binary splits."),
            new StructureParam("Rubble pile", "splitSpeed", "Parting speed (share of circular)", 0.7, 0.05, 1.5, Rp,
                "Relative speed at the split over the circular speed there: below 1.41 they stay bound as a binary."),

            // ---- toroidal planet ----
            new StructureParam("Torus", "speculative", "Allow speculative structures", 0, 0, 1, To,
                "A toroidal planet is not known to exist and is unstable; it is drawn only with this on.", false, true),
            new StructureParam("Torus", "majorRadius", "Ring radius (body radii)", 1.2, 0.2, 20, To,
                "Distance from the centre to the middle of the tube."),
            new StructureParam("Torus", "tubeRadius", "Tube radius (body radii)", 0.45, 0.05, 10, To, ""),
            new StructureParam("Torus", "torusPeriodHours", "Turning period (hours)", 3, 0.1, 1000, To,
                "The torus must spin to hold itself up (Liu 2012).")
        };

        /// <summary>
        /// Built after Params by textual order. Each default is an r, g, b triple, and only
        /// clumpColor applies to every kind except the super-puff. The Ev to To constants are bits
        /// 0 to 6, so a mask lines up with the kinds whose integer values are 0 to 6.
        /// </summary>
        public static readonly StructureColor[] Colors =
        {
            new StructureColor("clumpColor", "Clump colour",
                new Double3(1, 1, 1), Ev | Im | Sy | Rm | Rp | To,
                "Tint of the reflecting grains (clumps, blobs, boulders)."),
            new StructureColor("gasColor", "Gas glow colour",
                new Double3(1, 0.32, 0.28), Ev,
                "Hydrogen-alpha 656 nm is red-pink; sodium D 589 nm yellow; helium 1083 nm is invisible."),
            new StructureColor("dustColor", "Dust colour",
                new Double3(1, 0.78, 0.6), Ev,
                "Silicate dust reddens the light it scatters."),
            new StructureColor("hazeColor", "Haze colour",
                new Double3(0.86, 0.82, 0.72), Sp,
                "Colour of the haze."),
            new StructureColor("coreColor", "Surface colour",
                new Double3(0.55, 0.5, 0.46), Rm | Rp | To,
                "Colour of the rocky surface.")
        };

        /// <summary>The parameters by name, built from Params.</summary>
        static readonly Dictionary<string, StructureParam> ParamByKey =
            BuildParams();

        /// <summary>The colours by name, built from Colors.</summary>
        static readonly Dictionary<string, StructureColor> ColorByKey =
            BuildColors();

        /// <summary>Indexes the parameters by name; a name given twice is an error.</summary>
        static Dictionary<string, StructureParam> BuildParams()
        {
            // Runs as a static field initializer. Params is declared earlier in the class and so
            // is already filled when this runs; moving ParamByKey above Params would make the loop
            // see null.
            Dictionary<string, StructureParam> map = new Dictionary<string, StructureParam>();
            foreach (StructureParam param in Params)
            {
                // A repeated key throws during static initialization, so the first use of
                // StructureSettings fails with a TypeInitializationException rather than one entry
                // silently hiding another.
                if (map.ContainsKey(param.Key))
                {
                    throw new InvalidOperationException("Duplicate structure setting " + param.Key);
                }
                map[param.Key] = param;
            }
            return map;
        }

        static Dictionary<string, StructureColor> BuildColors()
        {
            // No duplicate check here: if two colours shared a key, the later one in Colors would
            // replace the earlier one in the map.
            Dictionary<string, StructureColor> map = new Dictionary<string, StructureColor>();
            foreach (StructureColor color in Colors)
            {
                map[color.Key] = color;
            }
            return map;
        }

        /// <summary>One of the parameters, by name.</summary>
        public static StructureParam Param(string key)
        {
            // Used by StructureConfig.N for its default. An unknown key throws
            // KeyNotFoundException instead of returning null.
            StructureParam param;
            if (!ParamByKey.TryGetValue(key, out param))
            {
                throw new KeyNotFoundException("No structure setting " + key);
            }
            return param;
        }

        /// <summary>One of the tinted colours.</summary>
        public static StructureColor Color(string key)
        {
            // Used by StructureConfig.C; an unknown key throws KeyNotFoundException.
            StructureColor color;
            if (!ColorByKey.TryGetValue(key, out color))
            {
                throw new KeyNotFoundException("No structure colour " + key);
            }
            return color;
        }

        /// <summary>Whether a parameter by that name exists.</summary>
        public static bool HasParam(string key)
        {
            // Lets a caller test a key before calling Param or StructureConfig.N, both of which
            // throw on unknown keys.
            return ParamByKey.ContainsKey(key);
        }

        /// <summary>The kind a node names, evaporating planet when it names none or a
        /// wrong one.</summary>
        public static StructureKind KindOf(CfgNode node)
        {
            // A null node and a node without a kind line both leave name null.
            string name = node == null ? null : node.GetLast("kind");
            StructureKind kind;
            // Case-insensitive name match after trimming. Enum.TryParse also accepts integer text
            // such as "3", and IsDefined then rejects numbers such as "99" that parse but name no
            // member.
            if (!Enum.TryParse(name == null ? null : name.Trim(), true, out kind)
                || !Enum.IsDefined(typeof(StructureKind), kind))
            {
                // Fallback for a null, missing, misspelled or undefined kind.
                return StructureKind.EvaporatingPlanet;
            }
            return kind;
        }

        /// <summary>Reads a settings node, on top of its preset.</summary>
        public static StructureConfig Parse(CfgNode node, List<ConfigIssue> issues = null)
        {
            // Starts from an empty config, so anything the node and its preset leave out reads its
            // catalog default later through N and C.
            StructureConfig config = new StructureConfig();
            // The kind comes from this node's own kind line, else from its preset's (below). Read
            // skips every key that is not a parameter or a colour, so it never reads a kind.
            config.Kind = KindOf(node);
            // A null node gives an enabled structure of the evaporating-planet kind with an empty
            // body, slot 0 and no stored values.
            if (node == null)
            {
                return config;
            }
            // Body and light source are trimmed and fall back to empty strings when their lines
            // are missing.
            string value = node.GetLast("body");
            config.Body = value == null ? string.Empty : value.Trim();
            value = node.GetLast("lightSource");
            config.LightSource = value == null ? string.Empty : value.Trim();
            bool enabled;
            // bool.TryParse accepts True or False in any case, which matches what ToNode writes.
            // Anything else leaves the default true.
            if (bool.TryParse(node.GetLast("enabled") == null ? null : node.GetLast("enabled").Trim(), out enabled))
            {
                config.Enabled = enabled;
            }
            int slot;
            // The slot is parsed in the invariant culture; a negative or unparsable slot keeps 0.
            if (int.TryParse(node.GetLast("slot") == null ? null : node.GetLast("slot").Trim(),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out slot) && slot >= 0)
            {
                config.Slot = slot;
            }

            // The preset's values are read first; the node's own lines then override
            // the ones they mention.
            string presetName = node.GetLast("preset");
            // A blank or whitespace-only preset line counts as no preset.
            presetName = presetName == null ? null : presetName.Trim();
            if (!string.IsNullOrEmpty(presetName))
            {
                // PresetNode matches names case-insensitively and returns null when nothing
                // matches.
                CfgNode preset = PresetNode(presetName);
                if (preset != null)
                {
                    // A node without a kind line takes its preset's kind, as Apply does.
                    if (node.GetLast("kind") == null) config.Kind = KindOf(preset);
                    // When the node has no kind line of its own, the structure takes the preset's
                    // kind, read from the kind line P put in the preset. Warnings for bad preset
                    // values go into the same issues list as the node's own warnings.
                    Read(preset, config, issues);
                }
                else if (issues != null)
                {
                    // An unknown preset only warns; the node's own values are still read over the
                    // catalog defaults below.
                    issues.Add(new ConfigIssue(IssueSeverity.Warning, "KSPVE_STRUCTURE/preset",
                        "No preset called '" + presetName + "'; using the defaults"));
                }
            }
            // Read after the preset so each key the node mentions replaces the preset's value,
            // while keys it omits keep the preset's value.
            Read(node, config, issues);
            // Clamping happens once, after both reads, so preset and node values alike end within
            // each parameter's range. An out-of-range value is pulled in silently, without a
            // warning.
            config.Clamp();
            return config;
        }

        /// <summary>
        /// Copies every catalog parameter and colour found in the node into config, overwriting
        /// earlier values. Keys such as kind, body, slot, enabled and preset match neither table
        /// and are skipped, as are any unknown keys.
        /// </summary>
        static void Read(CfgNode node, StructureConfig config, List<ConfigIssue> issues)
        {
            foreach (KeyValuePair<string, string> pair in node.Values)
            {
                // Keys are trimmed but compared case-sensitively, so "Count" does not match
                // "count".
                string key = pair.Key.Trim();
                StructureParam param;
                if (ParamByKey.TryGetValue(key, out param))
                {
                    string text = pair.Value.Trim();
                    double number;
                    // Numbers are read in the invariant culture, so "0.5" works and "0,5" does
                    // not. A parsed NaN or infinity is rejected here and then falls through to the
                    // bool and warning steps.
                    if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)
                        && !double.IsNaN(number) && !double.IsInfinity(number))
                    {
                        config.Numbers[key] = number;
                        continue;
                    }
                    bool flag;
                    // Lets toggles be written as true or false: "True" stores 1 and "false" stores
                    // 0.
                    if (bool.TryParse(text, out flag))
                    {
                        config.Numbers[key] = flag ? 1 : 0;
                        continue;
                    }
                    // An unreadable value leaves whatever the preset or an earlier line stored, or
                    // the catalog default when nothing did.
                    if (issues != null)
                    {
                        issues.Add(new ConfigIssue(IssueSeverity.Warning, "KSPVE_STRUCTURE/" + key,
                            "'" + pair.Value + "' is not a number"));
                    }
                    continue;
                }
                // Colour keys take three components and are checked separately from the numeric
                // keys above.
                if (ColorByKey.ContainsKey(key))
                {
                    // Commas, spaces and tabs all separate components, and empty pieces are
                    // dropped. So "0.72, 0.74, 1.0" gives three parts, and "1,,1 1" gives three as
                    // well.
                    string[] parts = pair.Value.Split(new[] { ',', ' ', '\t' },
                        StringSplitOptions.RemoveEmptyEntries);
                    double[] values = new double[3];
                    // Exactly three components are required: "1 1" or "1 1 1 1" fail before any
                    // parsing.
                    bool ok = parts.Length == 3;
                    for (int i = 0; ok && i < 3; i++)
                    {
                        // The loop stops at the first part that fails to parse or is negative.
                        // Components above 1 are accepted, because there is no upper bound.
                        ok = double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture,
                                 out values[i]) && values[i] >= 0;
                    }
                    if (!ok)
                    {
                        if (issues != null)
                        {
                            issues.Add(new ConfigIssue(IssueSeverity.Warning, "KSPVE_STRUCTURE/" + key,
                                "'" + pair.Value + "' is not three numbers r, g, b"));
                        }
                    }
                    else
                    {
                        // Only a fully valid triple replaces the stored colour; a rejected one
                        // leaves the previous colour in place.
                        config.Colors[key] = new Double3(values[0], values[1], values[2]);
                    }
                }
            }
        }

        /// <summary>Writes the current values back, only the ones this kind uses.</summary>
        public static CfgNode ToNode(StructureConfig config)
        {
            // The result carries body, slot, kind and enabled every time. It does not carry the
            // preset name, because the preset's values are already merged into Numbers and Colors
            // and are written out as plain values.
            CfgNode node = new CfgNode(NodeName);
            node.Add("body", config.Body);
            // The invariant culture keeps the slot in the form Parse reads back.
            node.Add("slot", config.Slot.ToString(CultureInfo.InvariantCulture));
            // The enum member name, which KindOf parses back.
            node.Add("kind", config.Kind.ToString());
            // Written as True or False so that bool.TryParse in Parse reads it back.
            node.Add("enabled", config.Enabled ? "True" : "False");
            if (!string.IsNullOrEmpty(config.LightSource))
            {
                node.Add("lightSource", config.LightSource);
            }
            // Goes in catalog order. A value is written only if it was stored and the current kind
            // uses it, so values left over from another kind after a kind change are dropped.
            foreach (StructureParam param in Params)
            {
                double number;
                if (config.Numbers.TryGetValue(param.Key, out number) && param.UsedBy(config.Kind))
                {
                    // The "R" format writes a double that parses back to the same value in Read.
                    node.Add(param.Key, number.ToString("R", CultureInfo.InvariantCulture));
                }
            }
            foreach (StructureColor color in Colors)
            {
                Double3 value;
                if (config.Colors.TryGetValue(color.Key, out value) && color.UsedBy(config.Kind))
                {
                    // ColorSetting.Write formats the stored triple; it is written only for kinds
                    // whose bit is set in the colour's mask.
                    node.Add(color.Key, ColorSetting.Write(value));
                }
            }
            return node;
        }

        // ----- presets -----

        /// <summary>One named structure, as a filled node.</summary>
        public sealed class Preset
        {
            /// <summary>
            /// Kind is what Apply assigns; Node holds the preset's values as text, which Read
            /// parses exactly as if they came from a user's file.
            /// </summary>
            public readonly string Name;
            public readonly StructureKind Kind;
            public readonly string Description;
            public readonly CfgNode Node;

            public Preset(string name, StructureKind kind, string description, CfgNode node)
            {
                Name = name;
                Kind = kind;
                Description = description;
                Node = node;
            }
        }

        /// <summary>A settings node of the given kind holding the given name and value pairs.</summary>
        static CfgNode P(StructureKind kind, params string[] pairs)
        {
            // Uses the same node name as ToNode, so a preset node looks like any other structure
            // node.
            CfgNode node = new CfgNode(NodeName);
            // Read skips this line. Parse takes the kind from the user's node, or from this line
            // when the node has none; Apply takes it from Preset.Kind.
            node.Add("kind", kind.ToString());
            // Takes the strings two at a time as key and value. An odd trailing string has no
            // partner and is ignored: five strings give two lines.
            for (int i = 0; i + 1 < pairs.Length; i += 2)
            {
                node.Add(pairs[i], pairs[i + 1]);
            }
            return node;
        }

        /// <summary>
        /// E only shortens the evaporating-planet entries. Every value is a string, so a preset
        /// entry that is out of range or unparsable is handled by Read and Clamp when the preset is
        /// used, not here.
        /// </summary>
        static Preset[] BuildPresets()
        {
            StructureKind E = StructureKind.EvaporatingPlanet;
            // Kinds must agree between each Preset's second argument and its P call. Apply uses
            // the former and Parse the latter, through the node's kind line. Colours are added to
            // the node afterwards with Add.
            return new[]
            {
                new Preset("Hot Jupiter evaporating", E,
                    "A gas giant shedding its upper atmosphere (HD 209458 b, WASP-69 b): a long " +
                        "straight gas tail, a bound halo, a faint stream through L1 and L2.",
                    P(E, "atmosphereLeft", "1", "clumpShare", "0.06", "gasShare", "0.82", "haloShare", "0.1",
                        "gasBeta", "4", "ejectionSpeed", "12000", "gasTailHours", "180",
                        "streamHours", "90", "tailDensity", "3000", "gasEmission", "3",
                        "clumpRadius", "0.02", "count", "9000")),
                new Preset("Disintegrating rocky planet (KIC 12557548 b)", E,
                    "A small rocky planet sublimating on its star-facing side: a comet-like tail " +
                        "of dust curved by radiation pressure (Rappaport et al. 2012; K2-22 b is the same).",
                    P(E, "atmosphereLeft", "0", "coreMassFraction", "1", "coreDensity", "4000",
                        "gasShare", "0", "clumpShare", "0.0", "haloShare", "0", "grainSizeUm", "0.4",
                        "dustTailHours", "12", "ejectionSpeed", "3000", "spreadAngle", "50",
                        "bondAlbedo", "0.9", "tailDensity", "4000", "count", "9000")),
                new Preset("Chthonian core", E,
                    "The bare core of a gas giant whose envelope the star stripped: a hot rocky " +
                        "world with a thin dust and vapour tail.",
                    P(E, "atmosphereLeft", "0", "coreMassFraction", "0.3", "coreDensity", "6000",
                        "gasShare", "0.1", "clumpShare", "0.15", "haloShare", "0", "dustTailHours", "90",
                        "streamHours", "60", "ejectionSpeed", "5000", "tailDensity", "2000",
                        "count", "9000")),
                new Preset("Like the reference", E,
                    "A body shedding a long stream of separate bright white clumps: narrow and " +
                        "dense at the body, a few trailing the other way, widening downstream into a " +
                        "broad cloud of thousands of points. The particle size and smallest-pixel " +
                        "display settings keep the clumps visible from a distance.",
                    P(E, "atmosphereLeft", "0.6", "clumpShare", "0.96", "gasShare", "0.02",
                        "haloShare", "0.02", "l1Share", "0.06", "l2Share", "0.3",
                        "clumpRadius", "0.05", "clumpBeta", "0.0", "ejectionSpeed", "30000",
                        "speedSpread", "0.8", "spreadAngle", "14", "streamHours", "10",
                        "gasTailHours", "10", "dustTailHours", "10",
                        "count", "14000", "visibilityBoost", "1", "minPixels", "1.6",
                        "albedo", "1", "scatterAsymmetry", "0", "selfShadow", "0",
                        "sizeScale", "2", "emissionCap", "6")
                        .Add("clumpColor", "1, 1, 1")),
                new Preset("Impact debris ball (like the reference)", StructureKind.ImpactDebris,
                    "A lumpy cotton-candy cloud of thousands of soft overlapping blobs: pale " +
                        "lavender-blue on the lit side, shadowed on the other where orange and pink " +
                        "hot specks glow through, ragged edges with blobs flying off.",
                    P(StructureKind.ImpactDebris, "count", "16000", "cloudRadius", "0.9",
                        "ejectaSpeed", "1.0", "speedSpread", "0.5", "impactSpin", "0.3",
                        "blobRadius", "0.06", "blobSizeSpread", "0.7", "initialTemperature", "2600",
                        "dropletRadius", "0.5", "dropletSpread", "1.5", "startAgeHours", "0.7",
                        "brightness", "1.5", "ageRate", "1", "visibilityBoost", "1", "minPixels", "2",
                        "selfShadow", "0.95", "albedo", "0.55", "scatterAsymmetry", "0.1", "emissionCap", "2",
                        "glowGain", "0.0004", "tailDensity", "1", "starTemperature", "9000")
                        .Add("clumpColor", "0.72, 0.74, 1.0")),
                new Preset("Giant-impact debris cloud", StructureKind.ImpactDebris,
                    "The debris of a Moon-forming impact: expanding, cooling over days, falling back.",
                    P(StructureKind.ImpactDebris, "count", "12000", "ejectaSpeed", "0.8",
                        "initialTemperature", "3500", "impactMass", "0.1", "startAgeHours", "1",
                        "glowGain", "0.0003", "emissionCap", "3", "blobRadius", "0.12")),
                new Preset("Synestia (Lock and Stewart)", StructureKind.Synestia,
                    "A hot corotating vapour structure after a giant impact: glowing silicate " +
                        "vapour at 2000 to 4000 K, cooling over decades.",
                    P(StructureKind.Synestia, "count", "20000", "initialTemperature", "3400",
                        "extent", "6", "corotation", "2.5", "coolingYears", "50", "glowGain", "0.0003",
                        "emissionCap", "3", "dropletRadius", "0.2")),
                new Preset("Synestia with a moon condensing", StructureKind.Synestia,
                    "As above with a moon gathering in the vapour beyond the corotation limit.",
                    P(StructureKind.Synestia, "count", "22000", "initialTemperature", "3000",
                        "moon", "1", "moonYears", "20", "startAgeHours", "8760", "glowGain", "0.0003",
                        "emissionCap", "3", "dropletRadius", "0.2")),
                new Preset("Super-puff (Kepler-51 d)", StructureKind.SuperPuff,
                    "A planet of a few Earth masses with a hazy envelope 9 Earth radii across: " +
                        "density about 0.04 g/cm^3.",
                    P(StructureKind.SuperPuff, "count", "14000", "puffRadius", "7",
                        "atmTemperature", "3500", "hazeOpacity", "1.5", "visibilityBoost", "2",
                        "scatterAsymmetry", "0.5")),
                new Preset("Moon torn into a ring", StructureKind.RingingMoon,
                    "An icy moon inside the Roche limit coming apart into a ring, outer layers first.",
                    P(StructureKind.RingingMoon, "count", "14000", "moonDistanceRoche", "0.7",
                        "moonSizeKm", "150", "disruptStartHours", "10", "disruptSpanHours", "300",
                        "startAgeHours", "120", "sizeScale", "4", "visibilityBoost", "4").Add(
                        "clumpColor", "0.9, 0.86, 0.8")),
                new Preset("Rubble pile shedding", StructureKind.RubblePile,
                    "A fast-spinning asteroid flinging boulders into orbit from its equator.",
                    P(StructureKind.RubblePile, "count", "9000", "spinFraction", "0.97",
                        "spinUpYears", "0.0005", "visibilityBoost", "4")),
                new Preset("Contact binary splitting", StructureKind.RubblePile,
                    "Two lobes in contact spinning up until they part into a binary.",
                    P(StructureKind.RubblePile, "count", "9000", "contactBinary", "1",
                        "spinFraction", "0.6", "splitHours", "20", "splitSpeed", "0.8",
                        "visibilityBoost", "4")),
                new Preset("Toroidal planet (speculative)", StructureKind.ToroidalPlanet,
                    "SPECULATIVE: a planet shaped like a doughnut, spinning to hold itself up. " +
                        "Nothing like it is known.",
                    P(StructureKind.ToroidalPlanet, "count", "12000", "speculative", "1",
                        "visibilityBoost", "4"))
            };
        }

        /// <summary>
        /// Declared after Params, Colors and the two maps, so static initialization has finished
        /// those before the presets are built.
        /// </summary>
        public static readonly Preset[] Presets = BuildPresets();

        /// <summary>A preset's node, by name.</summary>
        public static CfgNode PresetNode(string name)
        {
            // A linear, case-insensitive scan; the first preset whose name matches is returned.
            foreach (Preset preset in Presets)
            {
                if (string.Equals(preset.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return preset.Node;
                }
            }
            return null;
        }

        /// <summary>Presets add their values over what is set, and take their kind.</summary>
        public static void Apply(Preset preset, StructureConfig config)
        {
            // The structure takes the preset's kind even if its current values belong to another
            // kind.
            config.Kind = preset.Kind;
            // Reads over the existing values. Keys the preset sets are replaced, and keys it
            // leaves out keep their current values rather than returning to defaults. No issue
            // list is passed, so a bad preset value is skipped without a warning.
            Read(preset.Node, config, null);
            // Brings every stored value, old or new, back into its catalog range, as Parse does.
            config.Clamp();
        }
    }
}
