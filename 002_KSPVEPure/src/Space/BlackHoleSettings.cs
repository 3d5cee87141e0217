using System;
using System.Collections.Generic;
using System.Globalization;
using KSPVE.Pure.Config;

namespace KSPVE.Pure.Space
{
    /// <summary>The settings of the objects drawn round celestial bodies (black holes, neutron stars,
    /// dusty disks, belts, nebulae, comets, galaxies) as named <see cref="SettingsSchema"/> settings,
    /// the user's per-body overrides of them, and the helpers the renderer shares.</summary>
    public static class BlackHoleSettings
    {
        /// <summary>Beyond this disk radius, in horizon radii, the ray march takes extra steps.</summary>
        public const double DetailRadius = 20.0;

        /// <summary>Default elevations, in degrees, where the disk's streaks start and are full.</summary>
        public const double StreaksFromDegrees = 10.0;
        /// <summary>
        /// Both equal the defaults of streaksFrom and streaksFull below (10 and 85). The
        /// two-argument StreakView uses these constants, not the settings' values, so changing a
        /// setting's default does not reach it unless the matching constant changes too.
        /// </summary>
        public const double StreaksFullDegrees = 85.0;

        /// <summary>The container node holding the user's own overrides.</summary>
        public const string UserNodeName = "KSPVE_BLACKHOLES";

        /// <summary>Extra length added at a spiral jet's base when bounding it.</summary>
        public const double JetBase = 12.0;

        /// <summary>The schema every setting below is registered in.</summary>
        public static readonly SettingsSchema Schema = new SettingsSchema("KSPVE_BLACKHOLE");

        /// <summary>The body the black hole goes on.</summary>
        public static readonly StringSetting Body = Schema.Add(new StringSetting("body", string.Empty,
            "Name of the celestial body that is the black hole."));

        /// <summary>Find the black hole as the most massive body of at least minMass rather than by
        /// its name.</summary>
        public static readonly BoolSetting FindByMass = Schema.Add(new BoolSetting("findByMass", false,
            "Put the disk on the most massive body (at least minMass) rather than looking it up by "
            + "name, so it survives planet packs renaming bodies."));

        /// <summary>The least a body must weigh, in kilograms, to be a black hole found by mass: 5e30
        /// is 2.5 Suns.</summary>
        public static readonly DoubleSetting MinMass = Schema.Add(new DoubleSetting("minMass", 5e30, 0, 1e40,
            "With findByMass: the least mass (kg) a body needs to count as the black hole; 5e30 is "
            + "2.5 Suns, so no ordinary star qualifies."));

        /// <summary>The event horizon's radius, in metres; 0 takes it from the body's radius, per
        /// bodyIsShadow.</summary>
        public static readonly DoubleSetting HorizonRadius = Schema.Add(new DoubleSetting("horizonRadius", 0.0, 0.0, 1e30,
            "Event horizon radius in metres; 0 takes it from the body's radius (see bodyIsShadow)."));

        /// <summary>How the body's radius is read when horizonRadius is 0: as the shadow's radius
        /// (true) or as the event horizon's (false).</summary>
        public static readonly BoolSetting BodyIsShadow = Schema.Add(new BoolSetting("bodyIsShadow", false,
            "With horizonRadius = 0: True draws the black hole exactly the body's size (the body's "
            + "radius is the shadow's, so the horizon is 1/2.6 of it), as packs that size the body as "
            + "the visible hole intend; False makes the body's radius the event horizon, whose shadow "
            + "looks 2.6x bigger, as a real black hole's does."));

        /// <summary>The disk's inner edge, in event horizon radii.</summary>
        public static readonly DoubleSetting DiskInner = Schema.Add(new DoubleSetting("diskInner", 3.0, 1.0, 1e9,
            "Disk inner edge in horizon radii (3 = innermost stable circular orbit)."));

        /// <summary>The disk's outer edge, in event horizon radii.</summary>
        public static readonly DoubleSetting DiskOuter = Schema.Add(new DoubleSetting("diskOuter", 14.0, 1.0, 1e9,
            "Disk outer edge in horizon radii."));

        /// <summary>Disk half-thickness as a fraction of its radius.</summary>
        public static readonly DoubleSetting DiskThickness = Schema.Add(new DoubleSetting("diskThickness", 0.12, 1e-4, 100.0,
            "Disk half-thickness as a fraction of radius."));

        /// <summary>The disk's hottest temperature, in kelvin, before relativistic shifts.</summary>
        public static readonly DoubleSetting PeakTemperature = Schema.Add(new DoubleSetting("peakTemperature", 6000.0, 1.0, 1e9,
            "Hottest disk temperature in kelvin, before relativistic shifts."));

        /// <summary>Disk brightness.</summary>
        public static readonly DoubleSetting Brightness = Schema.Add(new DoubleSetting("brightness", 0.9, 0.0, 1e9,
            "Disk brightness."));
        
        /// <summary>Spin speed of the disk.</summary>
        public static readonly DoubleSetting RotationSpeed = Schema.Add(new DoubleSetting("rotationSpeed", 1.0, 0.0, 1e9,
            "Spin speed of the disk; 1 turns it once every ~8 s (the whole disk turns together)."));

        /// <summary>How strongly the disk's gas shows as streaks when seen from above.</summary>
        public static readonly DoubleSetting DiskStreaks = Schema.Add(new DoubleSetting("diskStreaks", 0.0, 0.0, 1.0,
            "Seen from above, the disk's gas drawn out along its orbit into long swirling streaks (the "
            + "inner disk orbits faster and shears it): 0 keeps the cloudy disk from every side, 1 gives "
            + "full streaks looking straight down. They fade in from 10 degrees above the disk; from the "
            + "side it is unchanged."));

        /// <summary>How the disk's colours are chosen: 0 is physical (the gas's blackbody colour at its
        /// temperature), 1 paints an inner colour at the inner edge shading to an outer colour at the
        /// outer, keeping the heat's brightness pattern.</summary>
        public static readonly DoubleSetting DiskTint = Schema.Add(new DoubleSetting("diskTint", 0.0, 0.0, 1.0,
            "The disk's colours by hand: 0 = physical (the gas's blackbody colour at its temperature), "
            + "1 = innerColor at the inner edge shading to outerColor at the outer, keeping how "
            + "bright each part is."));

        /// <summary>The inner disk's colour, r, g, b, with diskTint.</summary>
        public static readonly ColorSetting InnerColor = Schema.Add(new ColorSetting("innerColor",
            new KSPVE.Pure.Numerics.Double3(1.0, 0.85, 0.6),
            "With diskTint: the colour of the inner disk (and the glow round the hole), r, g, b."));

        /// <summary>The outer disk's colour, r, g, b, with diskTint.</summary>
        public static readonly ColorSetting OuterColor = Schema.Add(new ColorSetting("outerColor",
            new KSPVE.Pure.Numerics.Double3(1.0, 0.45, 0.15),
            "With diskTint: the colour of the outer disk, r, g, b."));

        /// <summary>Where the disk is bright: innerBrightness at the inner edge shading to
        /// outerBrightness at the outer.</summary>
        public static readonly DoubleSetting InnerBrightness = Schema.Add(new DoubleSetting("innerBrightness", 1.0, 0.0, 1e6,
            "Brightness of the inner disk (it shades to outerBrightness at the outer edge)."));
        
        /// <summary>
        /// With both brightnesses at their default of 1, the disk has no inner-to-outer shading.
        /// Only a difference between the two creates one.
        /// </summary>
        public static readonly DoubleSetting OuterBrightness = Schema.Add(new DoubleSetting("outerBrightness", 1.0, 0.0, 1e6,
            "Brightness of the outer disk."));

        /// <summary>The jets' colour, r, g, b.</summary>
        public static readonly ColorSetting JetColor = Schema.Add(new ColorSetting("jetColor",
            new KSPVE.Pure.Numerics.Double3(0.3, 0.55, 1.0),
            "Colour of the jets (a neutron star's beams too), r, g, b; their brightest parts go white."));

        /// <summary>The photon ring's colour, r, g, b.</summary>
        public static readonly ColorSetting PhotonRingColor = Schema.Add(new ColorSetting("photonRingColor",
            new KSPVE.Pure.Numerics.Double3(0.9, 0.95, 1.0),
            "Colour of the photon ring, r, g, b."));

        /// <summary>Outer-disk glow that displays a big disk as if its far side were exposed.</summary>
        public static readonly DoubleSetting OuterGlow = Schema.Add(new DoubleSetting("outerGlow", 0.0, 0.0, 1e6,
            "Display aid for big disks: beyond 20 horizon radii the disk is shown as if exposed for it, "
            + "lit by the inner disk (warmed by its light, its inverse-square falloff made up, scattering "
            + "light in the inner disk's colour). 0 is physical: "
            + "the far disk is too dim to see."));

        /// <summary>The disk's outer edge as rendered.</summary>
        public static readonly DoubleSetting DiskEdge = Schema.Add(new DoubleSetting("diskEdge", 0.0, 0.0, 1.0,
            "The disk's outer edge: 0 = it thins into translucent wisps, 1 = a crisp edge (a ring fed by "
            + "a companion's stream)."));
        
        /// <summary>How far above the plane the disk's gas streaks show.</summary>
        public static readonly DoubleSetting StreaksFrom = Schema.Add(new DoubleSetting("streaksFrom", 10.0, 0.0, 89.0,
            "The disk's streaks start to show this many degrees above its plane..."));

        /// <summary>
        /// The ranges of streaksFrom (0..89) and streaksFull (1..90) still allow full to sit at or
        /// below from. StreakView then divides by 1e-6 instead, so the streaks switch on almost at
        /// once at streaksFrom rather than fading in.
        /// </summary>
        public static readonly DoubleSetting StreaksFull = Schema.Add(new DoubleSetting("streaksFull", 85.0, 1.0, 90.0,
            "...and are all there by this many (degrees)."));
        
        /// <summary>Display-only evenness of the disk across its radii.</summary>
        public static readonly DoubleSetting DiskEvenness = Schema.Add(new DoubleSetting("diskEvenness", 0.0, 0.0, 1.0,
            "Display: 0 = the disk dims outward as it cools (physical); 1 = evenly bright out to its edge, "
            + "the way artists draw it."));
        
        /// <summary>Disk turbulence, controlling the clumpy, streaky structure.</summary>
        public static readonly DoubleSetting Turbulence = Schema.Add(new DoubleSetting("turbulence", 0.8, 0.0, 100.0,
            "Clumpy, streaky structure in the disk."));

        /// <summary>Orbit direction about the normal: positive prograde, negative retrograde.</summary>
        public static readonly DoubleSetting Spin = Schema.Add(new DoubleSetting("spin", 1.0, -1.0, 1.0,
            "Orbit direction about the normal: positive prograde, negative retrograde."));

        /// <summary>Disk normal, x component.</summary>
        public static readonly DoubleSetting NormalX = Schema.Add(new DoubleSetting("normalX", 0.0, -1e6, 1e6,
            "Disk normal, X (inertial frame)."));
        
        /// <summary>
        /// The default normal is +Y, the same direction PulsarBeamAxis falls back to for a zero
        /// spin axis. These ranges do not keep the components at unit length. PulsarBeamAxis
        /// normalizes the axis it is given, so only the direction counts there.
        /// </summary>
        public static readonly DoubleSetting NormalY = Schema.Add(new DoubleSetting("normalY", 1.0, -1e6, 1e6,
            "Disk normal, Y (inertial frame)."));

        /// <summary>
        /// With all three components at 0 there is no direction, and PulsarBeamAxis answers +Y.
        /// </summary>
        public static readonly DoubleSetting NormalZ = Schema.Add(new DoubleSetting("normalZ", 0.0, -1e6, 1e6,
            "Disk normal, Z (inertial frame)."));

        /// <summary>Colour saturation, with 1 being the plain blackbody colour.</summary>
        public static readonly DoubleSetting ColorSaturation = Schema.Add(new DoubleSetting("colorSaturation", 2.2, 0.0, 1e6,
            "Colour vividness; 1 is the plain blackbody colour."));

        /// <summary>Glow strength (volumetric emission).</summary>
        public static readonly DoubleSetting Glow = Schema.Add(new DoubleSetting("glow", 1.0, 0.0, 1e9,
            "Glow of hot plasma around the hole."));

        /// <summary>Photon ring brightness.</summary>
        public static readonly DoubleSetting PhotonRing = Schema.Add(new DoubleSetting("photonRing", 1.0, 0.0, 1e9,
            "Brightness of the thin photon ring at the edge of the shadow."));

        /// <summary>Inner disk particle visibility.</summary>
        public static readonly DoubleSetting Particles = Schema.Add(new DoubleSetting("particles", 1.0, 0.0, 1e6,
            "Sparks of white-hot matter riding in the disk."));

        /// <summary>Inner disk debris visibility.</summary>
        public static readonly DoubleSetting Debris = Schema.Add(new DoubleSetting("debris", 1.0, 0.0, 1e6,
            "Dark chunks of debris riding in the disk."));

        /// <summary>Jet brightness (0 disables the jets).</summary>
        public static readonly DoubleSetting Jets = Schema.Add(new DoubleSetting("jets", 1.3, 0.0, 1e9,
            "Relativistic jets along the spin axis; 0 turns them off."));

        /// <summary>Length of a jet in event-horizon radii.</summary>
        public static readonly DoubleSetting JetLength = Schema.Add(new DoubleSetting("jetLength", 60.0, 0.1, 1e9,
            "Length of each jet in horizon radii."));

        /// <summary>Jet width factor: radius = jetWidth * (distance along the axis)^0.55.</summary>
        public static readonly DoubleSetting JetWidth = Schema.Add(new DoubleSetting("jetWidth", 0.9, 0.0001, 1e6,
            "Jet width: radius = jetWidth * (distance along the axis)^0.55, in horizon radii."));

        /// <summary>Plasma speed in the jet beam as a fraction of light speed, for its relativistic
        /// beaming.</summary>
        public static readonly DoubleSetting JetSpeed = Schema.Add(new DoubleSetting("jetSpeed", 0.85, 0.0, 0.999999,
            "Speed of the jet gas as a fraction of light speed; faster beams the approaching jet brighter."));

        /// <summary>Whether the jet is a solid spiral core rather than a plain column (0 reverts).</summary>
        public static readonly DoubleSetting JetSpiral = Schema.Add(new DoubleSetting("jetSpiral", 1.0, 0.0, 1.0,
            "Make each jet a solid spiral core, its surface swirled with streaks of brighter gas; 0 is a "
            + "plain column."));

        /// <summary>Turns the swirl makes along the jet's length.</summary>
        public static readonly DoubleSetting JetTurns = Schema.Add(new DoubleSetting("jetTurns", 4.0, 0.0, 1e6,
            "Turns the swirl makes along each jet's length."));
        
        /// <summary>How fast the jet's internal pattern streams outward, in horizon radii per second.</summary>
        public static readonly DoubleSetting JetFlow = Schema.Add(new DoubleSetting("jetFlow", 30.0, 0.0, 1e9,
            "How fast the jet's pattern streams outward, in horizon radii per second at mid-length "
            + "(it speeds up further out)."));

        /// <summary>A companion star body that spills gas through L1 onto the disk; empty = none.</summary>
        public static readonly StringSetting Companion = Schema.Add(new StringSetting("companion", string.Empty,
            "Black hole or neutron star: a companion star (a body orbiting with it) that spills gas "
            + "through the inner Lagrange point L1 onto its disk, in a stream that curves with the orbit "
            + "and strikes the disk's edge at a hot spot; empty = none. The settings window says how full "
            + "of its Roche lobe the companion is (a real stream needs it full)."));

        /// <summary>The distance, in horizon radii for a black hole (else in length units), of the
        /// companion drawn by the shader when there is no companion body: 0 draws none.</summary>
        public static readonly DoubleSetting CompanionDistance = Schema.Add(new DoubleSetting("companionDistance", 0.0, 0.0, 1e12,
            "With no companion body: a companion star drawn by the shader this far from the hole (length "
            + "units, horizon radii for a black hole), feeding its disk; 0 = none."));
        /// <summary>
        /// The ±360 range lets the angle be given either way round, so -90 and 270 name the same
        /// place.
        /// </summary>
        public static readonly DoubleSetting CompanionAngle = Schema.Add(new DoubleSetting("companionAngle", 0.0, -360.0, 360.0,
            "Where round the disk the drawn companion is (degrees)."));
        /// <summary>
        /// ±90 spans from straight below the disk's plane to straight above it.
        /// </summary>
        public static readonly DoubleSetting CompanionHeight = Schema.Add(new DoubleSetting("companionHeight", 0.0, -90.0, 90.0,
            "How far above (or below) the disk's plane the drawn companion is (degrees)."));
        public static readonly DoubleSetting CompanionRadius = Schema.Add(new DoubleSetting("companionRadius", 0.0, 0.0, 1e12,
            "Radius of the drawn companion (length units); 0 = it just fills its Roche lobe, as a star "
            + "feeding a disk does."));
        public static readonly DoubleSetting CompanionTemperature = Schema.Add(new DoubleSetting("companionTemperature", 9000.0, 1.0, 1e9,
            "Surface temperature of the drawn companion (K)."));
        public static readonly DoubleSetting CompanionBrightness = Schema.Add(new DoubleSetting("companionBrightness", 1.0, 0.0, 1e6,
            "Brightness of the drawn companion."));
        public static readonly DoubleSetting CompanionSpots = Schema.Add(new DoubleSetting("companionSpots", 0.5, 0.0, 1.0,
            "Dark starspots on the drawn companion."));
        public static readonly DoubleSetting CompanionGlare = Schema.Add(new DoubleSetting("companionGlare", 1.0, 0.0, 1e6,
            "The glare round the drawn companion."));
        /// <summary>
        /// The range starts at 1e-6 rather than 0, so it allows no zero mass ratio for the Roche
        /// geometry.
        /// </summary>
        public static readonly DoubleSetting CompanionMassRatio = Schema.Add(new DoubleSetting("companionMassRatio", 0.5, 1e-6, 1e6,
            "The drawn companion's mass over the hole's: sets the Roche geometry (where L1 is, how the "
            + "stream curves)."));
        public static readonly DoubleSetting CompanionPeriod = Schema.Add(new DoubleSetting("companionPeriod", 0.0, 0.0, 1e12,
            "Seconds (real time) for the drawn companion to go round once, the way the disk turns; "
            + "0 = it stays put."));
        public static readonly DoubleSetting StreamTurns = Schema.Add(new DoubleSetting("streamTurns", 0.0, 0.0, 16.0,
            "After striking the disk the stream carries on round it this many turns, one continuous "
            + "stream, winding in (streamSpiralTo); 0 = it stops at the hot spot."));
        public static readonly DoubleSetting StreamRing = Schema.Add(new DoubleSetting("streamRing", 0.0, 0.0, 1e9,
            "Where the stream strikes and starts winding round the hole (horizon radii; 0 = the disk's "
            + "outer edge). Further out than the disk, the stream is building it: its windings are "
            + "the rings."));
        public static readonly DoubleSetting StreamCurve = Schema.Add(new DoubleSetting("streamCurve", 1.0, 0.0, 8.0,
            "How its windings close in: 1 = steadily; more = fast at first, then settling; 0 = at first "
            + "as fast as the gas was falling, so it runs on without a kink."));
        /// <summary>
        /// Points are separated by semicolons, and each point's x and y by a space, as in the
        /// example. The unit is the strike radius: streamRing, or diskOuter when streamRing is 0.
        /// </summary>
        public static readonly StringSetting StreamShape = Schema.Add(new StringSetting("streamShape", string.Empty,
            "Its winding drawn by hand, on from where it strikes: points seen from above in units of "
            + "that radius, x towards the companion, y the way it orbits (\"1 0; 0.6 0.7; ...\"); "
            + "empty = the computed winding."));
        public static readonly DoubleSetting StreamFlatness = Schema.Add(new DoubleSetting("streamFlatness", 2.5, 1.0, 20.0,
            "Falling and winding round, the stream spreads into a flat band this many times wider than "
            + "it is thick."));
        public static readonly DoubleSetting StreamOpacity = Schema.Add(new DoubleSetting("streamOpacity", 2.0, 0.0, 50.0,
            "How opaque the stream is: optical depth through its middle per unit of its half-width."));
        public static readonly DoubleSetting StreamFlowLines = Schema.Add(new DoubleSetting("streamFlowLines", 1.0, 0.0, 1.0,
            "Flow lines drawn out along the stream: 0 = smooth gas, 1 = strong streaks."));
        public static readonly DoubleSetting StreamFlowScale = Schema.Add(new DoubleSetting("streamFlowScale", 1.0, 0.05, 20.0,
            "How fine the flow lines are (more = finer)."));
        public static readonly DoubleSetting StreamFray = Schema.Add(new DoubleSetting("streamFray", 0.35, 0.0, 2.0,
            "How ragged the stream's edge is."));
        public static readonly DoubleSetting StreamTaper = Schema.Add(new DoubleSetting("streamTaper", 0.6, 0.05, 3.0,
            "Its width at the end of its winding, as a fraction of its width where it struck."));
        public static readonly DoubleSetting StreamBridge = Schema.Add(new DoubleSetting("streamBridge", 0.3, 0.0, 2.0,
            "How wide the gas leaves the star, as a fraction of the star's radius "
            + "(tapering as it falls)."));
        public static readonly DoubleSetting StreamHeat = Schema.Add(new DoubleSetting("streamHeat", 0.6, 0.0, 10.0,
            "How much brighter (hotter) the gas grows as it falls."));
        public static readonly DoubleSetting CompanionPull = Schema.Add(new DoubleSetting("companionPull", 1.0, 0.0, 1.0,
            "How much the drawn star's surface is pulled into flow lines converging on the point its "
            + "gas leaves from."));
        /// <summary>
        /// With this default and the default streamRing of 0, the windings close to 0.85 of
        /// diskOuter, which is 11.9 horizon radii for the default disk of 14.
        /// </summary>
        public static readonly DoubleSetting StreamSpiralTo = Schema.Add(new DoubleSetting("streamSpiralTo", 0.85, 0.0, 1.0,
            "How far in its windings close, as a fraction of where it struck: 0.85 = a ring round the "
            + "disk's edge; less = spiralling in towards the hole, a disk forming."));
        public static readonly DoubleSetting StreamBrightness = Schema.Add(new DoubleSetting("streamBrightness", 1.0, 0.0, 1e6,
            "Brightness of the mass-transfer stream."));
        /// <summary>
        /// The range starts at 1e-4 of the separation, so a zero-width stream is not allowed.
        /// </summary>
        public static readonly DoubleSetting StreamWidth = Schema.Add(new DoubleSetting("streamWidth", 0.05, 0.0001, 1.0,
            "Width of the stream, as a fraction of the separation (it widens a little as it falls)."));
        public static readonly ColorSetting StreamColor = Schema.Add(new ColorSetting("streamColor",
            new KSPVE.Pure.Numerics.Double3(0.8, 0.9, 1.0),
            "Colour of the stream, r, g, b."));
        public static readonly DoubleSetting HotSpot = Schema.Add(new DoubleSetting("hotSpot", 1.0, 0.0, 1e6,
            "Brightness of the hot spot where the stream strikes the disk."));

        /// <summary>How many strands of brighter gas wind round the jets when they are spiral.</summary>
        public static readonly DoubleSetting JetStrands = Schema.Add(new DoubleSetting("jetStrands", 12.0, 1.0, 200.0,
            "Spiral jets: how many strands of brighter gas wind round them."));
        public static readonly DoubleSetting JetStrandSharpness = Schema.Add(new DoubleSetting("jetStrandSharpness", 1.0, 0.1, 100.0,
            "Spiral jets: how thin the strands are (1 = soft bands on a solid column; 6 and up = separate "
            + "fine threads with dark gaps between, wispy at the edge)."));

        /// <summary>How much the jet also breaks up into a chain of blobs further out.</summary>
        public static readonly DoubleSetting JetKnots = Schema.Add(new DoubleSetting("jetKnots", 0.0, 0.0, 1.0,
            "Past jetKnotStart the jets come apart into a chain of blobs (plasmoids) streaming outward, "
            + "each a turbulent puff with a bright bow-shaped front: 0 = a continuous jet, 1 = all blobs."));
        
        /// <summary>Where along the jets the blobs begin, as a fraction of their length.</summary>
        public static readonly DoubleSetting JetKnotStart = Schema.Add(new DoubleSetting("jetKnotStart", 0.3, 0.0, 1.0,
            "Where along the jets they break into blobs, as a fraction of their length."));
        
        /// <summary>Spacing of the blobs, as a fraction of the jet.</summary>
        public static readonly DoubleSetting JetKnotSpacing = Schema.Add(new DoubleSetting("jetKnotSpacing", 0.1, 0.001, 10.0,
            "Spacing of the blobs (fraction of the jet; they are further apart further out)."));
        
        /// <summary>How much the blobs swell as they travel out.</summary>
        public static readonly DoubleSetting JetKnotGrowth = Schema.Add(new DoubleSetting("jetKnotGrowth", 1.0, 0.0, 100.0,
            "How much the blobs swell as they travel out."));
        
        /// <summary>How much the jet gas absorbs light behind it: near filaments hide far ones.</summary>
        public static readonly DoubleSetting JetAbsorb = Schema.Add(new DoubleSetting("jetAbsorb", 0.6, 0.0, 1e6,
            "How much the jet gas absorbs light behind it, so near filaments hide far ones; 0 is a pure glow."));

        /// <summary>Whether passing vessels are dragged toward co-rotating with the disk gas.</summary>
        public static readonly BoolSetting DiskDrag = Schema.Add(new BoolSetting("diskDrag", true,
            "Gas in the disk drags vessels toward co-rotating with it."));

        /// <summary>Timescale for a vessel to match the gas, at full disk density.</summary>
        public static readonly DoubleSetting DiskDragTimescale = Schema.Add(new DoubleSetting("diskDragTimescale", 0.5, 0.0001, 1e12,
            "Seconds for a vessel to match the gas speed at full disk density."));

        /// <summary>Strongest pull at the disk's outer edge, in m/s^2 (2000 = 2 km/s every second).</summary>
        public static readonly DoubleSetting DiskDragMaxAccel = Schema.Add(new DoubleSetting("diskDragMaxAccel", 2000.0, 0.0, 1e15,
            "Strongest pull at the disk's outer edge in m/s^2 (2000 = 2 km/s every second); it rises inward with the gas density."));

        /// <summary>Turbulent shaking of vessels inside the disk; 0 disables it.</summary>
        public static readonly DoubleSetting DiskBuffeting = Schema.Add(new DoubleSetting("diskBuffeting", 1.0, 0.0, 1e6,
            "Turbulent shaking of vessels inside the disk; 0 turns it off."));

        /// <summary>How strongly the disk's glow lights nearby vessels; 0 disables it.</summary>
        public static readonly DoubleSetting DiskLight = Schema.Add(new DoubleSetting("diskLight", 1.0, 0.0, 1e6,
            "How strongly the disk's glow lights nearby vessels; 0 turns it off."));

        /// <summary>Maximum ray-march steps per pixel.</summary>
        public static readonly IntSetting Steps = Schema.Add(new IntSetting("steps", 300, 1, 1000000,
            "Maximum ray-march steps per pixel."));

        /// <summary>Radius, in event-horizon radii, where rays start bending; 0 picks it automatically.</summary>
        public static readonly DoubleSetting BoundRadius = Schema.Add(new DoubleSetting("boundRadius", 0.0, 0.0, 1e12,
            "Radius (horizon radii) where rays start bending; 0 = automatic."));

        /// <summary>Whether the body is a pulsar rather than a black hole (no shadow, lensing or
        /// disk): the body's own star shows, with its jets as the beams, swept round the spin axis.</summary>
        public static readonly BoolSetting Pulsar = Schema.Add(new BoolSetting("pulsar", false,
            "A pulsar, not a black hole: no shadow, lensing or disk, the body's own star shows; the "
            + "jets are its beams, swept round the spin axis (the normal)."));

        /// <summary>How long, in seconds, the beams take to go round when they are sweeping.</summary>
        public static readonly DoubleSetting BeamPeriod = Schema.Add(new DoubleSetting("beamPeriod", 0.0, 0.0, 1e9,
            "Seconds (real time) for the jets to sweep once round the spin axis, like a pulsar's beams; "
            + "0 keeps them along the axis."));

        /// <summary>How far off the spin axis the sweeping beams lean, in degrees.</summary>
        public static readonly DoubleSetting BeamTilt = Schema.Add(new DoubleSetting("beamTilt", 30.0, 0.0, 180.0,
            "Angle between the sweeping jets and the spin axis, in degrees."));

        /// <summary>What this node draws: a black hole, a neutron star, or one of the other objects,
        /// round a body (see SpaceObjectKind for what each is).</summary>
        public static readonly EnumSetting<SpaceObjectKind> Kind = Schema.Add(new EnumSetting<SpaceObjectKind>("kind",
            SpaceObjectKind.BlackHole,
            "What this draws: BlackHole, NeutronStar, ProtoplanetaryDisk, DebrisDisk, AsteroidBelt, "
            + "Nebula or Comet. Sizes are in horizon radii for a black hole or neutron star, in length "
            + "units (horizonRadius metres; 0 = the body's radius) for the rest."));

        /// <summary>Whether the object is drawn at all; switching it off keeps the node.</summary>
        public static readonly BoolSetting Enabled = Schema.Add(new BoolSetting("enabled", true,
            "Draw it at all; False switches it off without removing the node."));

        /// <summary>Which of the body's objects this is, in the order they come from the configs; the
        /// settings window writes it, a config file need not.</summary>
        public static readonly IntSetting Slot = Schema.Add(new IntSetting("slot", 0, 0, 1000,
            "Which of the body's objects this is, in config order (0 = the first); the settings "
            + "window writes it, configs need not."));
        
        /// <summary>A neutron star's radius, in horizon radii.</summary>
        public static readonly DoubleSetting StarRadius = Schema.Add(new DoubleSetting("starRadius", 3.0, 1.01, 1e9,
            "Neutron star: its radius in horizon radii (a 1.4 Sun, 12 km neutron star is 2.9); the "
            + "body's radius is this many horizon radii."));

        /// <summary>A neutron star's surface temperature, in kelvin: at the poles, where the columns
        /// land, it is three times this.</summary>
        public static readonly DoubleSetting SurfaceTemperature = Schema.Add(new DoubleSetting("surfaceTemperature", 1.0e6, 1.0, 1e12,
            "Neutron star: surface temperature in kelvin (its magnetic poles, where the columns land, "
            + "three times hotter)."));
        
        /// <summary>The temperature, in kelvin, of the star at the centre, whose light the dust, gas
        /// and rocks scatter.</summary>
        public static readonly DoubleSetting StarTemperature = Schema.Add(new DoubleSetting("starTemperature", 5800.0, 1.0, 1e9,
            "Temperature (kelvin) of the star at the centre, whose light the dust, gas and rocks scatter."));

        /// <summary>Brightness of the central star's dipole magnetic field lines; 0 hides them.</summary>
        public static readonly DoubleSetting FieldLines = Schema.Add(new DoubleSetting("fieldLines", 0.0, 0.0, 1e9,
            "Glow of the central star's dipole magnetic field lines, looping out to 27 star radii round "
            + "the magnetic axis (the normal, or swept like a pulsar's beams by beamPeriod and beamTilt); "
            + "0 hides them. Any kind but a black hole."));

        /// <summary>Whose light and wind a comet's tails point away from, by name (empty = the star it
        /// orbits).</summary>
        public static readonly StringSetting LightSource = Schema.Add(new StringSetting("lightSource", string.Empty,
            "Comet: the body whose light and wind push its tails away (a star); empty = the nearest "
            + "star it orbits."));

        /// <summary>The glow of the gas lifted off the disk's inner edge along the field lines onto
        /// the poles, and of the beams; 0 hides them.</summary>
        public static readonly DoubleSetting AccretionColumns = Schema.Add(new DoubleSetting("accretionColumns", 1.0, 0.0, 1e9,
            "Neutron star: gas lifted off the disk's inner edge along the field lines and onto the "
            + "magnetic poles; 0 = none."));
        public static readonly DoubleSetting Beams = Schema.Add(new DoubleSetting("beams", 1.0, 0.0, 1e9,
            "Neutron star: its two beams along the magnetic axis (beamTilt from the spin axis, sweeping "
            + "once every beamPeriod s), jetLength long; 0 = none."));

        /// <summary>How the disk swells with distance from its star.</summary>
        public static readonly DoubleSetting Flaring = Schema.Add(new DoubleSetting("flaring", 0.0, 0.0, 100.0,
            "Dusty disk: how much thicker it grows outward: half-thickness = "
            + "diskThickness * r * (r / diskOuter)^flaring."));

        /// <summary>The disk's gaps: the number cleared, how empty each is, how wide.</summary>
        public static readonly DoubleSetting Rings = Schema.Add(new DoubleSetting("rings", 0.0, 0.0, 16.0,
            "Dusty disk: gaps cleared by planets, spread over the disk (up to 16)."));
        /// <summary>
        /// This is also the depth taken by each hand-placed gap that gapDepths leaves out.
        /// </summary>
        public static readonly DoubleSetting RingDepth = Schema.Add(new DoubleSetting("ringDepth", 0.97, 0.0, 1.0,
            "How empty the gaps are: 1 = no dust at all."));
        /// <summary>
        /// This is also the width taken by each hand-placed gap that gapWidths leaves out. The
        /// range starts at 1e-4, so a zero-width gap is not allowed.
        /// </summary>
        public static readonly DoubleSetting RingWidth = Schema.Add(new DoubleSetting("ringWidth", 0.02, 0.0001, 10.0,
            "Width of the gaps, as a fraction of the outer radius."));

        /// <summary>Gaps placed by hand, as fractions of the outer radius ("0.25, 0.4, 0.7", up to 16);
        /// empty spreads rings of them over the disk.</summary>
        public static readonly StringSetting Gaps = Schema.Add(new StringSetting("gaps", string.Empty,
            "Dusty disk: gaps placed by hand, as fractions of the outer radius ("
            + "\"0.25, 0.4, 0.7\"; up to 16); empty spreads rings of them over the disk."));
        
        /// <summary>Each gap's width, in its own order (missing ones take ringWidth).</summary>
        public static readonly StringSetting GapWidths = Schema.Add(new StringSetting("gapWidths", string.Empty,
            "With gaps: each gap's width, as a fraction of the outer radius, in the same order "
            + "(missing ones take ringWidth)."));
        
        /// <summary>And how empty each is, 0..1, in its own order (missing ones take ringDepth).</summary>
        public static readonly StringSetting GapDepths = Schema.Add(new StringSetting("gapDepths", string.Empty,
            "With gaps: how empty each gap is, 0..1, in the same order (missing ones take ringDepth)."));

        /// <summary>The central star's light around it, as a fraction of the disk's outer edge; 0 off.</summary>
        public static readonly DoubleSetting StarGlow = Schema.Add(new DoubleSetting("starGlow", 0.0, 0.0, 1e6,
            "The star's light glowing in the gas round it, out to this fraction of the outer radius; "
            + "0 = none."));
        /// <summary>
        /// Shared by dusty disks, belts and nebulae; for a nebula it is the amount of gas.
        /// </summary>
        public static readonly DoubleSetting Dust = Schema.Add(new DoubleSetting("dust", 0.2, 0.0, 1e9,
            "How much dust (or, in a nebula, gas): it scatters the starlight and hides what is behind it."));
        /// <summary>
        /// The physical value 2 is the inverse square: at twice the distance the dust gets a
        /// quarter of the light. At 1 it would get half.
        /// </summary>
        public static readonly DoubleSetting LightFalloff = Schema.Add(new DoubleSetting("lightFalloff", 2.0, 0.0, 100.0,
            "How the starlight on the dust and rocks fades with distance from the star: 2 is physical "
            + "(inverse square); lower is a display aid that keeps the outer parts bright."));
        public static readonly ColorSetting DustColor = Schema.Add(new ColorSetting("dustColor",
            new KSPVE.Pure.Numerics.Double3(1.0, 0.55, 0.28),
            "Colour of the dust (it scatters the starlight in this colour), r, g, b."));
        /// <summary>
        /// The default equals dustColor's, so the dust shows no colour change from inner to outer
        /// edge until this is set.
        /// </summary>
        public static readonly ColorSetting OuterDustColor = Schema.Add(new ColorSetting("outerDustColor",
            new KSPVE.Pure.Numerics.Double3(1.0, 0.55, 0.28),
            "Colour of the dust at the outer edge (it shades from dustColor at the inner), r, g, b."));
        public static readonly ColorSetting RockColor = Schema.Add(new ColorSetting("rockColor",
            new KSPVE.Pure.Numerics.Double3(1.0, 0.97, 0.87),
            "Colour of the rocks, r, g, b (each varies a little)."));
        /// <summary>
        /// A share in 0..1, taken at the middle of the belt. The default of 0 draws no rocks.
        /// </summary>
        public static readonly DoubleSetting Rocks = Schema.Add(new DoubleSetting("rocks", 0.0, 0.0, 1.0,
            "Rocks drawn by the shader (no vessels, nothing for KSP to track): the share of places, at "
            + "the middle of the belt, that hold one."));

        /// <summary>Their size, relative to their spacing: 1 reaches 0.43 of it; they are never drawn
        /// smaller than a pixel.</summary>
        public static readonly DoubleSetting RockSize = Schema.Add(new DoubleSetting("rockSize", 1.0, 0.0, 1e6,
            "Size of the rocks, relative to their spacing (1: up to 0.43 of it). Never drawn smaller "
            + "than a pixel: distant ones become a fine glitter."));
        /// <summary>
        /// The range starts at 1e-7, never zero. With the default 0.009, the outer radius is about
        /// 111 rock spacings.
        /// </summary>
        public static readonly DoubleSetting RockSpacing = Schema.Add(new DoubleSetting("rockSpacing", 0.009, 1e-7, 10.0,
            "Spacing of the rocks, as a fraction of the outer radius."));
        
        /// <summary>Display aid: the widest a rock may look, in degrees, however close the camera is;
        /// 0 turns it off.</summary>
        public static readonly DoubleSetting RockMaxAngle = Schema.Add(new DoubleSetting("rockMaxAngle", 0.5, 0.0, 180.0,
            "Display aid: no rock looks wider than this (degrees) however close the camera is, so "
            + "flying through a belt shows rocks, not planet-sized boulders (rocks are sized to the belt "
            + "to be seen from afar); 0 = no limit."));
        
        public static readonly DoubleSetting RockAlbedo = Schema.Add(new DoubleSetting("rockAlbedo", 0.3, 0.0, 1000.0,
            "How much of the starlight the rocks reflect."));

        /// <summary>The nebula's dark dust lanes across the glowing gas.</summary>
        public static readonly DoubleSetting DustLanes = Schema.Add(new DoubleSetting("dustLanes", 1.0, 0.0, 1e6,
            "Nebula: dark lanes of dust across the glowing gas."));
        
        /// <summary>How big the nebula's billows are (more = smaller, more of them), and how swirled
        /// and torn its gas is.</summary>
        public static readonly DoubleSetting CloudScale = Schema.Add(new DoubleSetting("cloudScale", 1.0, 0.0001, 10000.0,
            "Nebula: size of its billows (more = smaller, more of them)."));
        
        public static readonly DoubleSetting CloudWarp = Schema.Add(new DoubleSetting("cloudWarp", 1.0, 0.0, 100.0,
            "Nebula: how swirled and torn its gas is."));
        
        public static readonly DoubleSetting Filaments = Schema.Add(new DoubleSetting("filaments", 1.5, 0.0, 1e6,
            "Nebula: bright thin filaments in the gas."));

        /// <summary>1 draws the gas only in a hollow, ragged shell (a planetary nebula, round a dying
        /// star).</summary>
        public static readonly DoubleSetting Shell = Schema.Add(new DoubleSetting("shell", 0.0, 0.0, 1.0,
            "Nebula: how much of its gas lies in a hollow, ragged shell, as a planetary nebula's "
            + "round a dying star: 0 = a cloud, 1 = a shell."));
        
        public static readonly DoubleSetting DensityFalloff = Schema.Add(new DoubleSetting("densityFalloff", 0.6, 0.0, 10.0,
            "Dusty disk: how fast the dust thins outward (surface density ~ r^-densityFalloff)."));
        
        public static readonly DoubleSetting EdgeSoftness = Schema.Add(new DoubleSetting("edgeSoftness", 1.0, 0.01, 100.0,
            "Dusty disk: how soft its inner and outer edges are (1 = as tuned; more = more gradual)."));
        
        public static readonly DoubleSetting Clumps = Schema.Add(new DoubleSetting("clumps", 0.6, 0.0, 10.0,
            "Dusty disk: how clumpy the dust is (0 = smooth)."));
        public static readonly DoubleSetting ClumpSize = Schema.Add(new DoubleSetting("clumpSize", 1.0, 0.001, 1000.0,
            "Dusty disk: size of the clumps (more = smaller, more of them)."));
        /// <summary>
        /// The range stops short of ±1. In the Henyey-Greenstein phase function the denominator 1 +
        /// g² − 2g·cosθ would reach zero there, straight forward (g = 1) or straight back (g = -1).
        /// </summary>
        public static readonly DoubleSetting ScatterAsymmetry = Schema.Add(new DoubleSetting("scatterAsymmetry", 0.45, -0.99, 0.99,
            "Dusty disk: how much the grains scatter light forward (Henyey-Greenstein g: 0 = evenly, "
            + "0.45 = typical dust, negative = back)."));
        public static readonly DoubleSetting RimGlow = Schema.Add(new DoubleSetting("rimGlow", 2.0, 0.0, 1e6,
            "Dusty disk: glow of its inner rim, heated by the star."));
        public static readonly DoubleSetting RimTemperature = Schema.Add(new DoubleSetting("rimTemperature", 1500.0, 1.0, 1e9,
            "Dusty disk: temperature of the inner rim (kelvin; dust sublimates at ~1500 K)."));
        public static readonly DoubleSetting SpiralArms = Schema.Add(new DoubleSetting("spiralArms", 0.0, 0.0, 16.0,
            "Dusty disk: spiral arms in the dust (0 = none), as in Elias 2-27's disk."));
        public static readonly DoubleSetting SpiralStrength = Schema.Add(new DoubleSetting("spiralStrength", 0.5, 0.0, 1.0,
            "Dusty disk: how much denser the arms are than between them."));
        /// <summary>
        /// The sign chooses the direction of winding. At 0 the arms make no turns as the radius
        /// grows, so they run straight out.
        /// </summary>
        public static readonly DoubleSetting SpiralWinding = Schema.Add(new DoubleSetting("spiralWinding", 3.0, -100.0, 100.0,
            "Dusty disk: how tightly the arms wind (turns per e-fold of radius; negative winds the "
            + "other way)."));

        /// <summary>Rocks: how far above and below the disk they spread, relative to diskThickness,
        /// and how much their sizes vary.</summary>
        public static readonly DoubleSetting RockSpread = Schema.Add(new DoubleSetting("rockSpread", 1.0, 0.0, 100.0,
            "Rocks: how far above and below the disk they spread, relative to diskThickness."));
        
        public static readonly DoubleSetting RockSizeSpread = Schema.Add(new DoubleSetting("rockSizeSpread", 1.0, 0.0, 100.0,
            "Rocks: how much their sizes vary (0 = all alike)."));

        /// <summary>Which rocks a craft can hit: none (Off), those drawn, or a realistic belt's.</summary>
        public static readonly EnumSetting<RockCollisions> RockCollisionMode = Schema.Add(new EnumSetting<RockCollisions>(
            "rockCollisions", RockCollisions.Off,
            "Rocks a craft can hit: Off (drawn only, as before); AsDrawn (a field of solid rocks round "
            + "the craft, drawn as they are, spaced and sized by solidRockSpacing and solidRockSize: "
            + "what you see you can hit); Realistic (as many as a real belt holds, about 1.2 million "
            + "over 1 km across in the main belt, millions of km apart: collisions as rare as in "
            + "reality). The rocks orbit at their true speeds; none are solid in on-rails time warp."));

        /// <summary>AsDrawn: how far apart the solid rocks are where the belt is fullest, and the
        /// largest solid rock's radius.</summary>
        public static readonly DoubleSetting SolidRockSpacing = Schema.Add(new DoubleSetting("solidRockSpacing", 2000.0, 10.0, 1e9,
            "As drawn: how far apart the solid rocks round a craft are (m), where the belt is fullest "
            + "(rocks thins them)."));
        /// <summary>
        /// With the default spacing of 2000 m, the largest rock's 150 m radius is 0.075 of the
        /// distance between rocks.
        /// </summary>
        public static readonly DoubleSetting SolidRockSize = Schema.Add(new DoubleSetting("solidRockSize", 150.0, 1.0, 1e6,
            "As drawn: the largest solid rock's radius (m); rockSizeSpread varies them."));

        /// <summary>How far round a craft rocks are made solid and drawn, in metres.</summary>
        public static readonly DoubleSetting SolidRockRange = Schema.Add(new DoubleSetting("solidRockRange", 10000.0, 1000.0, 200000.0,
            "How far round a craft rocks are made solid and drawn (m)."));

        /// <summary>How the nebula's gas glows: emission, reflection, a dark absorbing cloud, a
        /// supernova remnant's filaments, or pillars.</summary>
        public static readonly EnumSetting<NebulaGas> GasType = Schema.Add(new EnumSetting<NebulaGas>("gasType",
            NebulaGas.Emission,
            "Nebula: Emission (glowing gas, colorA and colorB), Reflection (dust lit blue by the star at "
            + "its centre), Dark (an absorbing cloud, black against what is behind), SupernovaRemnant (a "
            + "web of filaments in an expanding shell) or Pillars (glowing gas carved into dark pillars "
            + "with bright rims)."));

        /// <summary>An image in GameData laid over the object: a disk's, belt's or nebula's colour (and
        /// shape, by textureShape). Empty is no texture.</summary>
        public static readonly StringSetting Texture = Schema.Add(new StringSetting("texture", string.Empty,
            "An image in GameData (path without the extension, e.g. MyMod/Textures/galaxy) laid over "
            + "the object: a disk's, belt's, galaxy's or nebula's colour (and shape, by textureShape); "
            + "empty = none."));

        /// <summary>How the image lies over the object: seen from above, or with its colours laid from
        /// the inner edge to the outer.</summary>
        public static readonly EnumSetting<TextureMode> TextureMapping = Schema.Add(new EnumSetting<TextureMode>(
            "textureMode", TextureMode.TopDown,
            "How the texture is laid on: TopDown (the image seen from above, across the outer diameter; "
            + "a galaxy or nebula photo becomes a volumetric one) or Ramp (its left-to-right colours "
            + "from the inner edge to the outer, or for a nebula from one gas to the other)."));

        /// <summary>How much the texture's colours replace the object's own, keeping how bright each
        /// part is.</summary>
        public static readonly DoubleSetting TextureStrength = Schema.Add(new DoubleSetting("textureStrength", 1.0, 0.0, 1.0,
            "How much the texture's colours replace the object's own (keeping how bright each part "
            + "is)."));

        /// <summary>How much the texture's brightness and alpha shape the object: dark or clear parts
        /// of the image become empty.</summary>
        public static readonly DoubleSetting TextureShape = Schema.Add(new DoubleSetting("textureShape", 0.5, 0.0, 1.0,
            "How much the texture's brightness and alpha shape the object: dark or clear parts of the "
            + "image become empty."));

        /// <summary>The nebula's shape: how much longer it is along its normal than across, how ragged
        /// its outline is, and how much of it is empty between the clouds.</summary>
        public static readonly DoubleSetting CloudStretch = Schema.Add(new DoubleSetting("cloudStretch", 1.8, 0.01, 100.0,
            "Nebula: how much longer it is along its normal than across (1 = round)."));
       
        public static readonly DoubleSetting CloudRagged = Schema.Add(new DoubleSetting("cloudRagged", 1.9, 0.0, 100.0,
            "Nebula: how ragged and lobed its outline is."));
        
        /// <summary>
        /// This range, unlike most here, goes below zero, down to -10.
        /// </summary>
        public static readonly DoubleSetting CloudFill = Schema.Add(new DoubleSetting("cloudFill", 0.9, -10.0, 10.0,
            "Nebula: how much of it is empty between the clouds (lower fills it in)."));

        /// <summary>The comet's brightness per part (coma, false nucleus, ion and dust tails) and the
        /// look of its tails.</summary>
        public static readonly DoubleSetting ComaBrightness = Schema.Add(new DoubleSetting("comaBrightness", 1.0, 0.0, 1e6,
            "Comet: brightness of the coma."));
        
        public static readonly DoubleSetting NucleusBrightness = Schema.Add(new DoubleSetting("nucleusBrightness", 1.0, 0.0, 1e6,
            "Comet: brightness of the false nucleus at its heart."));

        public static readonly DoubleSetting IonBrightness = Schema.Add(new DoubleSetting("ionBrightness", 1.0, 0.0, 1e6,
            "Comet: brightness of the ion tail."));

        public static readonly DoubleSetting DustBrightness = Schema.Add(new DoubleSetting("dustBrightness", 1.0, 0.0, 1e6,
            "Comet: brightness of the dust tail."));

        public static readonly DoubleSetting IonTailWidth = Schema.Add(new DoubleSetting("ionTailWidth", 1.0, 0.0, 100.0,
            "Comet: width of the ion tail (1 = as tuned)."));
        public static readonly DoubleSetting Streamers = Schema.Add(new DoubleSetting("streamers", 1.0, 0.0, 100.0,
            "Comet: how streaked the ion tail is with streamers and knots (0 = smooth)."));
        public static readonly DoubleSetting Striae = Schema.Add(new DoubleSetting("striae", 1.0, 0.0, 100.0,
            "Comet: the faint bands (striae) across the dust tail (0 = none)."));

        /// <summary>The dipole magnetic field lines: how many loops go round the axis, on how many
        /// shells nested one inside the next, and how thick they are.</summary>
        public static readonly DoubleSetting FieldLineCount = Schema.Add(new DoubleSetting("fieldLineCount", 8.0, 1.0, 64.0,
            "Field lines: how many loops go round the magnetic axis."));
        public static readonly DoubleSetting FieldShells = Schema.Add(new DoubleSetting("fieldShells", 7.0, 1.0, 16.0,
            "Field lines: how many nested shells of loops."));
        
        /// <summary>
        /// The lower bound 1.01 keeps each shell strictly larger than the one inside it. With the
        /// defaults, the seventh and outermost shell reaches 1.6^7 ≈ 26.8 star radii, the 27 that
        /// the fieldLines text gives.
        /// </summary>
        public static readonly DoubleSetting FieldShellRatio = Schema.Add(new DoubleSetting("fieldShellRatio", 1.6, 1.01, 10.0,
            "Field lines: how much bigger each shell is than the one inside it (the first reaches 1.6 "
            + "star radii)."));
        public static readonly DoubleSetting FieldLineWidth = Schema.Add(new DoubleSetting("fieldLineWidth", 0.015, 0.0001, 1.0,
            "Field lines: their thickness, as a fraction of the distance from the star."));

        /// <summary>How wide a gas column lifted off the disk's inner edge is, as a fraction of the
        /// disk's inner radius.</summary>
        public static readonly DoubleSetting ColumnWidth = Schema.Add(new DoubleSetting("columnWidth", 0.1, 0.001, 10.0,
            "Neutron star: width of the accretion columns, as a fraction of the disk's inner radius."));

        /// <summary>How fast a neutron star's beams widen along their length.</summary>
        public static readonly DoubleSetting BeamWidth = Schema.Add(new DoubleSetting("beamWidth", 0.06, 0.0, 10.0,
            "Neutron star: how fast its beams widen (radius grows by this per unit along them)."));

        /// <summary>The bright spots at the magnetic poles, where the columns land.</summary>
        public static readonly DoubleSetting Hotspots = Schema.Add(new DoubleSetting("hotspots", 4.0, 0.0, 1e6,
            "Neutron star: brightness of the hot spots at its magnetic poles, where the columns land."));

        /// <summary>The look of the black hole's disk itself: how dense the gas is, how much it hides
        /// what is behind it, its own glow, how big its puffy lumps are, how much they shade each
        /// other, and how the inner disk lights them.</summary>
        public static readonly DoubleSetting DiskDensity = Schema.Add(new DoubleSetting("diskDensity", 45.0, 0.0, 1e9,
            "Black hole disk (advanced): how dense the gas is (it is divided by the radius)."));

        public static readonly DoubleSetting DiskOpacity = Schema.Add(new DoubleSetting("diskOpacity", 0.35, 0.0, 1e6,
            "Black hole disk (advanced): how much the gas hides what is behind it (low: a bit translucent)."));

        public static readonly DoubleSetting Emission = Schema.Add(new DoubleSetting("emission", 3.6, 0.0, 1e9,
            "Black hole disk (advanced): the hot gas's own glow."));

        /// <summary>
        /// The default of 0.45 lumps per horizon radius is about one lump every 2.2 horizon radii.
        /// </summary>
        public static readonly DoubleSetting CloudSize = Schema.Add(new DoubleSetting("cloudSize", 0.45, 0.0001, 10000.0,
            "Black hole disk (advanced): puffy lumps per horizon radius (more = smaller lumps)."));
        
        public static readonly DoubleSetting SelfShadow = Schema.Add(new DoubleSetting("selfShadow", 0.9, 0.0, 1e6,
            "Black hole disk (advanced): how deeply its lumps shade each other from the inner disk's "
            + "light."));

        public static readonly DoubleSetting InnerLight = Schema.Add(new DoubleSetting("innerLight", 3.0, 0.0, 1e9,
            "Black hole disk (advanced): light from the inner disk lighting the bulges further out."));

        /// <summary>The streaks the disk's gas makes seen from above (see DiskStreaks): how tightly they
        /// wind into a spiral, how drawn out along the orbit they are, and how dark the lanes between them are.</summary>
        public static readonly DoubleSetting StreakWinding = Schema.Add(new DoubleSetting("streakWinding", 5.0, -1000.0, 1000.0,
            "Black hole disk (advanced): how tightly the streaks seen from above wind into a spiral."));
        
        public static readonly DoubleSetting StreakStretch = Schema.Add(new DoubleSetting("streakStretch", 30.0, 0.0, 1e6,
            "Black hole disk (advanced): how drawn out along the orbit the streaks are."));

        public static readonly DoubleSetting StreakLanes = Schema.Add(new DoubleSetting("streakLanes", 0.85, 0.0, 1.0,
            "Black hole disk (advanced): how dark the lanes between the streaks are."));

        /// <summary>Spacing of the disk's sparks and debris, in horizon radii.</summary>
        public static readonly DoubleSetting ParticleSpacing = Schema.Add(new DoubleSetting("particleSpacing", 0.5, 0.01, 1000.0,
            "Black hole disk (advanced): spacing of the sparks and debris (horizon radii; less = more of them)."));

        /// <summary>The galaxy's look: how big and bright its central bulge of old stars is, how long its
        /// central bar is, and how bright the knots of new stars along its arms are.</summary>
        public static readonly DoubleSetting BulgeSize = Schema.Add(new DoubleSetting("bulgeSize", 0.12, 0.0001, 10.0,
            "Galaxy: radius of its central bulge of old stars, as a fraction of its radius (large with no "
            + "arms: an elliptical galaxy)."));
        public static readonly DoubleSetting BulgeBrightness = Schema.Add(new DoubleSetting("bulgeBrightness", 1.0, 0.0, 1e6,
            "Galaxy: brightness of the bulge (its colour is innerColor)."));
        
        /// <summary>
        /// 0 gives a galaxy with no bar, its arms starting from the bulge.
        /// </summary>
        public static readonly DoubleSetting BarLength = Schema.Add(new DoubleSetting("barLength", 0.15, 0.0, 10.0,
            "Galaxy: length of the central bar the arms start from, as a fraction of its radius; 0 = none."));

        // The knots' colour is colorB; their brightness is here.
        public static readonly DoubleSetting StarClusters = Schema.Add(new DoubleSetting("starClusters", 1.0, 0.0, 1e6,
            "Galaxy: pink star-forming knots along the arms (colorB)."));

        /// <summary>The nebula's gas colours, r, g, b; for a comet, its ion tail's and dust tail's
        /// colours; for a neutron star, its field lines'.</summary>
        public static readonly ColorSetting ColorA = Schema.Add(new ColorSetting("colorA",
            new KSPVE.Pure.Numerics.Double3(1.0, 0.25, 0.45),
            "Nebula: the glow of its gas (hydrogen-alpha red-pink); comet: its ion tail (blue); "
            + "neutron star: its field lines. r, g, b."));
        /// <summary>
        /// colorB also colours the galaxy's star-forming knots (see starClusters).
        /// </summary>
        public static readonly ColorSetting ColorB = Schema.Add(new ColorSetting("colorB",
            new KSPVE.Pure.Numerics.Double3(0.2, 0.75, 0.85),
            "Nebula: the glow of its other gas (oxygen teal); comet: its dust tail. r, g, b."));

        /// <summary>How the comet outgasses: its overall activity, its coma, and its tails.</summary>
        public static readonly DoubleSetting Activity = Schema.Add(new DoubleSetting("activity", 1.0, 0.0, 1e6,
            "Comet: how strongly it outgasses: the coma and tails together; 0 = a dormant nucleus."));
        public static readonly DoubleSetting ComaSize = Schema.Add(new DoubleSetting("comaSize", 2.0, 0.0001, 1e9,
            "Comet: size of the glowing coma round the nucleus, in length units."));
        public static readonly ColorSetting ComaColor = Schema.Add(new ColorSetting("comaColor",
            new KSPVE.Pure.Numerics.Double3(0.6, 1.0, 0.75),
            "Comet: colour of the coma (C2 green), r, g, b."));
        
        public static readonly DoubleSetting IonTailLength = Schema.Add(new DoubleSetting("ionTailLength", 60.0, 0.0001, 1e9,
            "Comet: length of the straight ion tail (it fades over this many length units), pointing "
            + "straight away from the star."));
        
        public static readonly DoubleSetting DustTailLength = Schema.Add(new DoubleSetting("dustTailLength", 35.0, 0.0001, 1e9,
            "Comet: length of the curved dust tail, in length units."));
        
        public static readonly DoubleSetting DustTailCurve = Schema.Add(new DoubleSetting("dustTailCurve", 0.5, 0.0, 100.0,
            "Comet: how far the dust tail curves back along the orbit (the grains keep the comet's "
            + "motion as the starlight pushes them out)."));
        
        public static readonly DoubleSetting DustTailWidth = Schema.Add(new DoubleSetting("dustTailWidth", 1.0, 0.0, 100.0,
            "Comet: how broad the dust tail fans out behind."));

        /// <summary>The shadow's radius over the event horizon's: sqrt(27)/2, about 2.6.</summary>
        public static readonly double ShadowToHorizon = Math.Sqrt(27.0) / 2.0;

        /// <summary>Named colour and temperature presets, offered by the window.</summary>
        public static readonly ColorPreset[] ColorPresets =
        {
            new ColorPreset("Gold", 6000, 2.2, 0.9),
            new ColorPreset("Blue", 40000, 3.4, 3.5),
            new ColorPreset("White-hot", 12000, 1.2, 1.2),
            new ColorPreset("Ember", 3000, 2.6, 2.0),
        };

        /// <summary>The event horizon's radius in metres: the configured one, else taken from the
        /// body's radius, which is the shadow's when bodyIsShadow is on.</summary>
        public static double HorizonMeters(double configured, double bodyRadius, bool bodyIsShadow)
        {
            // Any configured value above 0 is taken as it stands. The default of 0, a negative
            // value or NaN falls through to the body's radius.
            if (configured > 0) return configured;
            // ShadowToHorizon is √27/2 ≈ 2.598. With bodyIsShadow, a body of radius 2.598e6 m
            // gives a horizon of 1.0e6 m; without it, the horizon is the full 2.598e6 m.
            return bodyIsShadow ? bodyRadius / ShadowToHorizon : bodyRadius;
        }

        /// <summary>Extra ray-march steps for a disk reaching beyond DetailRadius.</summary>
        public static int ExtraSteps(double diskOuter)
        {
            // Written as !(x > limit), this returns 0 for a NaN diskOuter as well as for any disk
            // up to and including 20 horizon radii.
            if (!(diskOuter > DetailRadius)) return 0;
            // Grows with the log of the excess and truncates toward zero. diskOuter 40 gives
            // 100·ln 2 ≈ 69 steps, and 200 gives 100·ln 10 ≈ 230. Even the setting's ceiling of
            // 1e9 gives only about 1772.
            return (int)(100.0 * Math.Log(diskOuter / DetailRadius));
        }

        /// <summary>How much of the streaks shows at an elevation above the disk, with the default
        /// fade-in angles.</summary>
        public static double StreakView(double streaks, double elevationDegrees)
        {
            // Uses the StreaksFromDegrees and StreaksFullDegrees constants, not the resolved
            // streaksFrom and streaksFull values.
            return StreakView(streaks, elevationDegrees, StreaksFromDegrees, StreaksFullDegrees);
        }

        /// <summary>How much of the streaks shows at an elevation above the disk, fading in smoothly
        /// from fromDegrees to fullDegrees.</summary>
        public static double StreakView(double streaks, double elevationDegrees, double fromDegrees, double fullDegrees)
        {
            // The Max keeps the divisor positive when fullDegrees is at or below fromDegrees. The
            // fade then becomes a near-step at fromDegrees instead of a division by zero or a
            // reversed ramp.
            double t = (elevationDegrees - fromDegrees) / Math.Max(fullDegrees - fromDegrees, 1e-6);
            // Clamps to 0..1, so below fromDegrees nothing shows and above fullDegrees the full
            // amount shows.
            t = t < 0.0 ? 0.0 : t > 1.0 ? 1.0 : t;
            // Smoothstep, 3t² − 2t³, has zero slope at both ends, so the fade starts and finishes
            // without a visible crease. At the defaults, an elevation of 47.5° gives t = 0.5 and
            // half of streaks; 28.75° gives t = 0.25 and 0.156 of it.
            return streaks * t * t * (3.0 - 2.0 * t);
        }

        /// <summary>The index of the heaviest mass of at least minMass, or -1 if there is none.</summary>
        public static int HeaviestAbove(IReadOnlyList<double> masses, double minMass)
        {
            // -1 stands for "none qualifies", and is also the answer for an empty list.
            int best = -1;
            for (int i = 0; i < masses.Count; i++)
            {
                // A mass exactly equal to minMass counts; only lighter ones are skipped.
                if (masses[i] < minMass) continue;
                // Strict > means the first of equal heaviest masses keeps the place. For [1e30,
                // 6e30, 6e30, 3e30] with minMass 5e30, the answer is 1.
                if (best < 0 || masses[i] > masses[best]) best = i;
            }
            // Callers must check for -1 before indexing with the result.
            return best;
        }

        /// <summary>The base node overlaid with the user's override for its body's first object, if any.</summary>
        public static CfgNode ApplyUserOverrides(CfgNode baseNode, CfgNode userContainer)
        {
            // Slot 0 is the body's first object in config order, as SlotOf reads a node with no
            // slot.
            return ApplyUserOverrides(baseNode, 0, userContainer);
        }

        /// <summary>The base node overlaid with the user's override for its body and slot, if any.</summary>
        public static CfgNode ApplyUserOverrides(CfgNode baseNode, int slot, CfgNode userContainer)
        {
            // A null base node or a missing body value gives a null body, which UserNodeFor turns
            // down, so the base node is returned unchanged.
            CfgNode user = UserNodeFor(baseNode?.GetLast(Body.Key)?.Trim(), slot, userContainer);
            // With no matching override, the same base node instance is returned, not an overlaid
            // copy.
            if (user == null) return baseNode;
            // The user node is passed second, the same order ResolveWithKind uses to lay a node
            // over its kind's defaults.
            return CfgNode.Overlay(baseNode, user);
        }

        /// <summary>The user's node for a body and slot, or null.</summary>
        public static CfgNode UserNodeFor(string body, int slot, CfgNode userContainer)
        {
            // An empty or missing body name never matches, so an override without a body is never
            // applied.
            if (userContainer == null || string.IsNullOrEmpty(body)) return null;
            foreach (CfgNode child in userContainer.Children)
            {
                // Only children named as the schema's node (KSPVE_BLACKHOLE) are considered. The
                // container itself is KSPVE_BLACKHOLES, and any other child is skipped.
                if (child.Name != Schema.NodeName) continue;
                // The body names are compared exactly and case-sensitively after trimming the
                // child's side; ApplyUserOverrides trims the caller's side. The first child
                // matching both body and slot wins, and later duplicates are ignored. A child with
                // no slot counts as slot 0.
                if (child.GetLast(Body.Key)?.Trim() == body && SlotOf(child) == slot) return child;
            }
            return null;
        }

        /// <summary>The node's slot; 0 when missing, unreadable or negative.</summary>
        public static int SlotOf(CfgNode node)
        {
            int slot;
            // NumberStyles.Integer allows surrounding whitespace and a leading sign, and the
            // invariant culture makes the parse independent of the player's locale. Text that does
            // not parse, or overflows int, gives 0. So do negative numbers: "-3" is slot 0. There
            // is no upper cap here, so 5000 stays 5000.
            if (!int.TryParse(node?.GetLast(Slot.Key)?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out slot)
                || slot < 0)
                return 0;
            return slot;
        }

        /// <summary>The node's kind; a black hole when missing or unknown.</summary>
        public static SpaceObjectKind KindOf(CfgNode node)
        {
            SpaceObjectKind kind;
            // The parse ignores case, so "nebula" works. It also accepts plain numbers, which can
            // name a value outside the enum; IsDefined turns those away, so "99" falls back to
            // BlackHole like a missing or misspelt kind.
            if (!Enum.TryParse(node?.GetLast(Kind.Key)?.Trim(), true, out kind)
                || !Enum.IsDefined(typeof(SpaceObjectKind), kind))
                return SpaceObjectKind.BlackHole;
            return kind;
        }

        /// <summary>Resolves the node over the defaults of its kind.</summary>
        public static SettingsValues ResolveWithKind(CfgNode node, List<ConfigIssue> issues)
        {
            // A null node is replaced by an empty node of the schema's name, which KindOf reads as
            // a black hole. The kind's defaults go first and the node is laid over them; Resolve
            // records any problems in issues.
            return Schema.Resolve(CfgNode.Overlay(SpaceObjects.KindDefaults(KindOf(node)), node ?? new CfgNode(Schema.NodeName)), issues);
        }

        /// <summary>How fast a spiral jet's swirl turns along its length, in radians per unit.</summary>
        public static double JetTwistRate(double turns, double length)
        {
            // The divisor is length^0.45 − 1.1^0.45. Clamping length to at least 1.2 keeps it
            // positive, so a short jet (jetLength allows 0.1) neither divides by zero nor reverses
            // the swirl. For turns 4 and length 60: 25.13 / (6.311 − 1.044) ≈ 4.77. At the clamped
            // 1.2: 25.13 / (1.0855 − 1.0438) ≈ 603.
            return 2.0 * Math.PI * turns / (Math.Pow(Math.Max(length, 1.2), 0.45) - Math.Pow(1.1, 0.45));
        }

        /// <summary>How fast the jet's pattern streams outward, scaled to mid-length.</summary>
        public static double JetFlowRate(double flow, double length)
        {
            // 0.45 / d^0.55 is the slope of d^0.45 at d = length/2. This turns jetFlow, a speed at
            // mid-length, into a rate in the d^0.45 measure that JetTwistRate also divides by. For
            // flow 30 and length 60: 13.5 / 30^0.55 ≈ 13.5 / 6.49 ≈ 2.08. A length of 0 would
            // divide by zero; jetLength's lower bound of 0.1 keeps it above that.
            return flow * 0.45 / Math.Pow(0.5 * length, 0.55);
        }

        /// <summary>The radius of a sphere holding a jet of this length, width and spiral.</summary>
        public static double JetBound(double length, double width, double spiral)
        {
            // The radius is three times the width law radius = width · d^0.55, taken at the tip. A
            // spiral jet has JetBase · spiral added to its length first. With length 60, width 0.9
            // and spiral 1: 2.7 · 72^0.55 ≈ 2.7 · 10.51 ≈ 28.4.
            double radius = 3.0 * width * Math.Pow(length + JetBase * spiral, 0.55);
            // This is the distance from the base to the rim of the tip, plus a margin of 4. For
            // the example above: √(3600 + 805) + 4 ≈ 70.4.
            return Math.Sqrt(length * length + radius * radius) + 4.0;
        }

        /// <summary>A pulsar beam's direction: tilted tiltDegrees off the spin axis and turned
        /// phaseRadians round it.</summary>
        public static KSPVE.Pure.Numerics.Double3 PulsarBeamAxis(KSPVE.Pure.Numerics.Double3 spinAxis, double tiltDegrees, double phaseRadians)
        {
            KSPVE.Pure.Numerics.Double3 axis = spinAxis.Normalized();
            // A spin axis that normalizes to zero length has no direction, so +Y, the default
            // normal's direction, is used instead.
            if (axis.LengthSquared == 0.0) return KSPVE.Pure.Numerics.Double3.UnitY;
            // X serves as the helper direction unless the axis lies within about 26° of it (|x| ≥
            // 0.9). In that case the cross product would come out tiny and poorly conditioned, so
            // Y is taken instead.
            KSPVE.Pure.Numerics.Double3 reference = Math.Abs(axis.X) < 0.9
                ? KSPVE.Pure.Numerics.Double3.UnitX
                : KSPVE.Pure.Numerics.Double3.UnitY;
            KSPVE.Pure.Numerics.Double3 u = KSPVE.Pure.Numerics.Double3.Cross(axis, reference).Normalized();
            // axis and u are unit length and at right angles, so v is unit length too. u and v
            // span the plane round the axis without a second normalize.
            KSPVE.Pure.Numerics.Double3 v = KSPVE.Pure.Numerics.Double3.Cross(axis, u);
            double tilt = tiltDegrees * Math.PI / 180.0;
            // Phase 0 points the beam toward u. It turns round the axis as the phase grows, a full
            // sweep every 2π.
            KSPVE.Pure.Numerics.Double3 around = u * Math.Cos(phaseRadians) + v * Math.Sin(phaseRadians);
            // The result is unit length. Tilt 0 gives the spin axis itself, 90 a beam lying in the
            // plane, and 180 the reversed axis. For spin axis +Y, tilt 30 and phase 0, u is (0, 0,
            // -1) and the beam is (0, 0.866, -0.5).
            return axis * Math.Cos(tilt) + around * Math.Sin(tilt);
        }
    }
}
