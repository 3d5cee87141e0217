/*
 * Holds every tunable value of one space object (a black hole or another kind) that sits on a game
 * body, and moves those values between settings, a config node and the running game. From copies
 * each typed setting into a field without checking ranges, and KeepPhysical is the separate step
 * that clamps the fields in place. ToUserCfg writes the fields back through Values as
 * culture-invariant text, adding the free-text fields only when they are non-empty. Body finds the
 * CelestialBody only once the game's body list exists, then caches it; HorizonMeters and Title
 * derive a size and a label from the same fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using KSPVE.Core;
using KSPVE.Pure.Config;
using KSPVE.Pure.Numerics;
using KSPVE.Pure.Space;
using KSP.Localization;

using CfgNode = KSPVE.Pure.Config.CfgNode;

namespace KSPVE.Space
{
    // Usually user choice through options, but space objects can be added without UI and added in game to do mods.
    internal sealed class BlackHoleDefinition
    {
        /// <summary>
        /// Configured body name. Body matches it first against each body's bodyName and then
        /// against the localized display name, and Title starts with it.
        /// </summary>
        public string BodyName;
            /// <summary>
            /// Chooses what kind of object this is. IsBlackHole, Title and HorizonMeters branch on
            /// it, and Values writes it as the enum member's name.
            /// </summary>
            public SpaceObjectKind Kind;
            /// <summary>
            /// Zero-based slot. Title adds " #" + (Slot + 1) only when Slot &gt; 0, so slot 0 gets
            /// no suffix and slot 1 shows "#2". Values writes it with the invariant culture.
            /// </summary>
            public int Slot;
            /// <summary>
            /// Written by Values as the literal text "True" or "False".
            /// </summary>
            public bool Enabled;
            /// <summary>
            /// Neither From nor ToUserCfg reads or writes this flag, so it is not carried through
            /// the user config node.
            /// </summary>
            public bool AddedInGame;
            /// <summary>
            /// Like AddedInGame, this flag is not set by From and not written by ToUserCfg.
            /// </summary>
            public bool Procedural;
            // The body body name should be read it just as hint and not depend on it, after an update the
            // black hole may be at a different body, due to variable mass black holes, or a new heavier
            // black hole from a mod, or something else. It will prefer the configured body, unless another
            // body has the defined minimum mass.
            public bool FindByMass;
            // Any kind of space object can set it.
            public double MinMass;
            // Black hole size
            public double HorizonRadiusMeters;
            // Body acting as the shadow
            public bool BodyIsShadow;
            // Multiples of horizon radius
            public double DiskInner;
            /// <summary>
            /// KeepPhysical keeps this at least DiskInner + 0.1, and it clamps DiskInner to at
            /// least 1 first, so the disk always has positive width. For example, DiskInner 3 and
            /// DiskOuter 2 become 3 and 3.1.
            /// </summary>
            public double DiskOuter;
            /// <summary>
            /// KeepPhysical floors this at 0.0001, so it never reaches zero.
            /// </summary>
            public double DiskThickness;
            /// <summary>
            /// Floored at 1 by KeepPhysical; it is written with at most four decimals.
            /// </summary>
            public double PeakTemperature;
            public double Brightness;
            public double RotationSpeed;
            public double Turbulence;
            /// <summary>
            /// KeepPhysical does not clamp this value; it is only written out through Num.
            /// </summary>
            public double Spin;
            // Wide dark streak bands in the disk: 1 = maximum. ~10 deg gaps at 45 deg, ~5 deg at 90 deg.
            public double DiskStreaks;
            // Band street range
            public double StreaksFrom;
            /// <summary>
            /// KeepPhysical clamps StreaksFrom to 0..89 first, then clamps this to StreaksFrom +
            /// 1..90, so the full-streak angle is always at least one unit past the start. For
            /// example, From 30 and Full 20 become 30 and 31, and From 95 becomes 89 with Full 90.
            /// </summary>
            public double StreaksFull;
            // Brightness of the faint halo just outside the inner edge.
            public double OuterGlow;
            // Inner disk edge, 1 defines density as linear, lower values tend to sharper band, higher values
            // create more gas in the center. 1 is always the edge, and 0 is at the event horizon.
            public double DiskEdge;
            // Even out the core 0 = normal, 1 very even. 0.6 is very similar to 1 but still can look weird.
            public double DiskEvenness;
            /// <summary>
            /// Floored at 0 with no upper bound.
            /// </summary>
            public double ColorSaturation;
            public double Glow;
            public double PhotonRing;
            // Drifting light blips through the disk, 0 = none.
            public double Particles;
            /// <summary>
            /// Floored at 0 by KeepPhysical.
            /// </summary>
            public double Debris;
            /// <summary>
            /// Floored at 0. There is no upper bound, unlike JetKnots, which is capped at 1.
            /// </summary>
            public double Jets;
            /// <summary>
            /// Floored at 0.1 so a jet always keeps some length.
            /// </summary>
            public double JetLength;
            // Width of jets (at the base)
            public double JetWidth;
            // Fraction of the speed of light
            public double JetSpeed;
            /// <summary>
            /// Clamped to 0..1 by KeepPhysical.
            /// </summary>
            public double JetSpiral;
            // Jet turns
            public double JetTurns;
            /// <summary>
            /// JetFlow and JetAbsorb are both floored at 0 with no upper bound.
            /// </summary>
            public double JetFlow;
            public double JetAbsorb;
            // Creates visible flashes
            public double JetKnots;
            /// <summary>
            /// Stored as a double but clamped to 1..200 by KeepPhysical, so there is always at
            /// least one strand.
            /// </summary>
            public double JetStrands;
            // 1= sinewave, higher = narrower strand
            public double JetStrandSharpness;
            /// <summary>
            /// Clamped to 0..1. JetKnotSpacing is floored at 0.001 so it stays positive, and
            /// JetKnotGrowth is floored at 0.
            /// </summary>
            public double JetKnotStart;
            public double JetKnotSpacing;
            public double JetKnotGrowth;
            // Another body (KSP name, contains-matched) to pose as the companion star. Looked up every
            // frame, so a body added by another mod at runtime is picked up. Blank = none found yet.
            public string Companion;
            // Max Brightness (not physical lightness)
            public double StreamBrightness;
            /// <summary>
            /// ToUserCfg writes this only when it is non-null and non-empty; otherwise the key is
            /// left out of the node.
            /// </summary>
            public string Texture;
            /// <summary>
            /// Clamped to 0..1. CompanionGlare below it is only floored at 0.
            /// </summary>
            public double CompanionSpots;
            public double CompanionGlare;
            public double CompanionDistance;
            /// <summary>
            /// CompanionAngle is never clamped. CompanionHeight on the next line is clamped to
            /// -90..90.
            /// </summary>
            public double CompanionAngle;
            public double CompanionHeight;
            public double CompanionRadius;
            /// <summary>
            /// Floored at 1, like the other temperatures in this class.
            /// </summary>
            public double CompanionTemperature;
            public double CompanionBrightness;
            /// <summary>
            /// Floored at 0.000001 so the ratio stays strictly positive. Num prints such a value as
            /// "0", because it keeps only four decimals.
            /// </summary>
            public double CompanionMassRatio;
            /// <summary>
            /// Floored at 0.
            /// </summary>
            public double CompanionPeriod;
            /// <summary>
            /// Floored at 0.
            /// </summary>
            public double HotSpot;
            /// <summary>
            /// Written by Values as the enum member's name rather than a number.
            /// </summary>
            public TextureMode TextureMapping;
            /// <summary>
            /// TextureStrength and TextureShape are both clamped to 0..1.
            /// </summary>
            public double TextureStrength;
            // 1 = normal emission, 0.5=half emission at sides (plate to sphere)
            public double TextureShape;
            /// <summary>
            /// Written as "True"/"False". DiskDragTimescale below it is floored at 0.0001 so it
            /// stays strictly positive, while DiskDragMaxAccel and DiskBuffeting are floored at 0.
            /// </summary>
            public bool DiskDrag;
            public double DiskDragTimescale;
            public double DiskDragMaxAccel;
            public double DiskBuffeting;
            /// <summary>
            /// Written as "True"/"False". BeamPeriod is floored at 0 and BeamTilt is clamped to
            /// 0..180.
            /// </summary>
            public bool Pulsar;
            public double BeamPeriod;
            public double BeamTilt; 
        /// <summary>
        /// Floored at 1.01 by KeepPhysical and passed to SpaceObjects.UnitMeters by HorizonMeters.
        /// </summary>
        public double StarRadius;
        /// <summary>
        /// SurfaceTemperature and StarTemperature are each floored at 1. FieldLines is floored at
        /// 0.
        /// </summary>
        public double SurfaceTemperature;
        public double StarTemperature;
        public double FieldLines;
        // Glow along a line from the star's visible pole to the black hole (0 = none).
        public double AccretionColumns;
        /// <summary>
        /// Beams and Flaring are floored at 0 with no upper bound.
        /// </summary>
        public double Beams;
        public double Flaring;
        /// <summary>
        /// Stored as a double and clamped by KeepPhysical to 0..DiskGaps.Max. The Gaps strings
        /// carry one entry per ring.
        /// </summary>
        public double Rings;
        /// <summary>
        /// RingDepth is clamped to 0..1. RingWidth is floored at 0.0001 so it stays positive.
        /// </summary>
        public double RingDepth;
        public double RingWidth;
        /// <summary>
        /// StarGlow, Dust and LightFalloff are each floored at 0.
        /// </summary>
        public double StarGlow;
        public double Dust;
        public double LightFalloff;
        /// <summary>
        /// Rocks is clamped to 0..1. RockSize and RockAlbedo are floored at 0, and RockSpacing is
        /// floored at 0.0000001 so it stays strictly positive.
        /// </summary>
        public double Rocks;
        public double RockSize;
        public double RockSpacing;
        public double RockAlbedo;
        // 0 = max. area (thin sheet), 90 = minimum area (edge-on), 180 = max. area (concave sheet)
        public double RockMaxAngle;
        /// <summary>
        /// The field is RockCollisions, but both From and Values use the settings key
        /// RockCollisionMode for it. Values writes the enum name.
        /// </summary>
        public RockCollisions RockCollisions;
        /// <summary>
        /// KeepPhysical clamps the three solid-rock values to fixed windows: spacing 10..1e9, size
        /// 1..1e6, range 1000..200000.
        /// </summary>
        public double SolidRockSpacing;
        public double SolidRockSize;
        public double SolidRockRange;
        /// <summary>
        /// BulgeSize is floored at 0.0001. BulgeBrightness, BarLength, StarClusters and DustLanes
        /// are floored at 0.
        /// </summary>
        public double BulgeSize;
        public double BulgeBrightness;
        public double BarLength;
        public double StarClusters;
        public double DustLanes;
        /// <summary>
        /// CloudScale is floored at 0.0001. CloudWarp and Filaments are floored at 0, and Shell is
        /// clamped to 0..1.
        /// </summary>
        public double CloudScale;
        public double CloudWarp;
        public double Filaments;
        public double Shell;
        /// <summary>
        /// Activity is floored at 0. ComaSize, IonTailLength and DustTailLength are floored at
        /// 0.0001, and the dust-tail curve and width are floored at 0.
        /// </summary>
        public double Activity;
        public double ComaSize;
        public double IonTailLength;
        public double DustTailLength;
        public double DustTailCurve;
        public double DustTailWidth;
        /// <summary>
        /// Each Double3 color field goes through NonNegative in KeepPhysical and is written with
        /// ColorSetting.Write instead of Num.
        /// </summary>
        public Double3 DustColor;
        public Double3 ColorA;  
        public Double3 ColorB; 
        public Double3 ComaColor;       
        /// <summary>
        /// Written by ToUserCfg only when non-empty. KeepPhysical leaves this and the other string
        /// fields unchanged.
        /// </summary>
        public string LightSource;
        /// <summary>
        /// Clamped to 0..1. InnerBrightness and OuterBrightness below it are only floored at 0.
        /// </summary>
        public double DiskTint;
        public double InnerBrightness;
        public double OuterBrightness;
        /// <summary>
        /// Inner, outer, jet, photon-ring, outer-dust and rock colors are all floored per channel
        /// at 0. No channel is capped.
        /// </summary>
        public Double3 InnerColor;
        public Double3 OuterColor;
        public Double3 JetColor;
        public Double3 PhotonRingColor;
        public Double3 OuterDustColor;
        public Double3 RockColor;
        // Gap positions, widths and depths: space separated fractions, one per ring.
        public string Gaps;
        /// <summary>
        /// GapWidths and GapDepths, like Gaps, are each added to the node only when non-empty,
        /// after all numeric keys.
        /// </summary>
        public string GapWidths;
        public string GapDepths;
        /// <summary>
        /// DensityFalloff is floored at 0, and EdgeSoftness is floored at 0.01.
        /// </summary>
        public double DensityFalloff;
        public double EdgeSoftness;
        /// <summary>
        /// Clumps is floored at 0. ClumpSize is floored at 0.001.
        /// </summary>
        public double Clumps;
        public double ClumpSize;
        /// <summary>
        /// Clamped to -0.99..0.99, so its magnitude never reaches 1.
        /// </summary>
        public double ScatterAsymmetry;
        /// <summary>
        /// RimGlow is floored at 0, and RimTemperature is floored at 1.
        /// </summary>
        public double RimGlow;
        public double RimTemperature;
        /// <summary>
        /// Ends in 0..16: the floor is applied first and the cap of 16 near the end of
        /// KeepPhysical.
        /// </summary>
        public double SpiralArms;
        /// <summary>
        /// Ends in 0..1 through the same two steps. SpiralWinding is clamped to -100..100 in one
        /// step.
        /// </summary>
        public double SpiralStrength;
        public double SpiralWinding;
        /// <summary>
        /// RockSpread and RockSizeSpread are floored at 0.
        /// </summary>
        public double RockSpread;
        public double RockSizeSpread;
        /// <summary>
        /// CloudStretch is floored at 0.01, CloudRagged at 0, and CloudFill is clamped to -10..10.
        /// </summary>
        public double CloudStretch;
        public double CloudRagged;
        public double CloudFill;
        /// <summary>
        /// The coma, nucleus, ion and dust brightnesses and IonTailWidth are each floored at 0.
        /// </summary>
        public double ComaBrightness;
        public double NucleusBrightness;
        public double IonBrightness;
        public double DustBrightness;
        public double IonTailWidth;
            // Wind
        public double Streamers;
        /// <summary>
        /// Striae is floored at 0, like Streamers.
        /// </summary>
        public double Striae;
        /// <summary>
        /// Ends in 1..64: floored at 1 and capped at 64 in the last block of KeepPhysical.
        /// </summary>
        public double FieldLineCount;
        /// <summary>
        /// Ends in 1..16 through the same two steps. FieldShellRatio is floored at 1.01 so it stays
        /// above 1.
        /// </summary>
        public double FieldShells;
        public double FieldShellRatio;
        /// <summary>
        /// Floored at 0.0001. ColumnWidth is floored at 0.001 and BeamWidth at 0.
        /// </summary>
        public double FieldLineWidth;
        public double ColumnWidth;
        public double BeamWidth;
        /// <summary>
        /// Hotspots, DiskDensity, DiskOpacity and Emission are each floored at 0.
        /// </summary>
        public double Hotspots;
        public double DiskDensity;
        public double DiskOpacity;
        public double Emission;
        /// <summary>
        /// CloudSize is floored at 0.0001. SelfShadow, InnerLight and DiskLight are floored at 0.
        /// </summary>
        public double CloudSize;
        public double SelfShadow;
        public double InnerLight;
        public double DiskLight;
        /// <summary>
        /// Clamped to -1000..1000. StreakStretch is floored at 0, and StreakLanes ends in 0..1
        /// after its late cap.
        /// </summary>
        public double StreakWinding;
        public double StreakStretch;
        public double StreakLanes;
        /// <summary>
        /// Floored at 0.01.
        /// </summary>
        public double ParticleSpacing;
        // Twist of each spiral strand from the controlling star toward its spiral tip (literally turns).
        public double StreamTurns;
        // How quickly a strand collapses toward the body after it leaves its ring.
        public double StreamRing;
        // Where along its path a strand spirals toward the body.
        public double StreamSpiralTo;
        // 0 = ring/disk for the curved tube, 1 = disk/ring for the straight by path length
        public double StreamCurve;
        // Across the path perpendicular to the ring-to-disk axis. 1 = circular tube
        public double StreamFlatness;
        /// <summary>
        /// Clamped to 0..50. StreamFlowLines is clamped to 0..1.
        /// </summary>
        public double StreamOpacity;
        public double StreamFlowLines;
            // Scales the -1..1 x across the plot; >1 spans more (faster variation), <1 less.
        public double StreamFlowScale;
            // Per-strand geometric distortions (0 = none), each jittered per strand by Spread.
        public double StreamFray;
        /// <summary>
        /// StreamTaper is clamped to 0.05..3, so it never reaches zero. StreamBridge is clamped to
        /// 0..2, and StreamHeat to 0..10.
        /// </summary>
        public double StreamTaper;
        public double StreamBridge;
        public double StreamHeat;
    /// <summary>
    /// Clamped to 0..1.
    /// </summary>
    public double CompanionPull;
        /// <summary>
        /// Clamped to 0.0001..1.
        /// </summary>
        public double StreamWidth;
        /// <summary>
        /// Written by ToUserCfg only when non-empty.
        /// </summary>
        public string StreamShape;
        /// <summary>
        /// Floored per channel at 0 by NonNegative.
        /// </summary>
        public Double3 StreamColor;
        /// <summary>
        /// Written as the enum member's name.
        /// </summary>
        public NebulaGas GasType;
        /// <summary>
        /// Read from three separate settings (NormalX, NormalY, NormalZ) and written back as three
        /// numbers. KeepPhysical neither normalizes nor clamps it.
        /// </summary>
        public Vector3d Normal;
        /// <summary>
        /// Clamped to 1..1000000 and written with the invariant culture as the last key in Values.
        /// </summary>
        public int Steps;
        /// <summary>
        /// Floored at 0.
        /// </summary>
        public double BoundRadius;

        /// <summary>
        /// No member of this class reads or writes this field or Edited.
        /// </summary>
        public CfgNode ConfigNode;
        public bool Edited;

        /// <summary>
        /// Builds a definition by reading each typed setting from the given values. Nothing is
        /// clamped here, so out-of-range values stay until KeepPhysical runs. AddedInGame,
        /// Procedural, ConfigNode and Edited are not read from the settings and keep their
        /// defaults.
        /// </summary>
        public static BlackHoleDefinition From(SettingsValues v)
        {
            // The object initializer assigns fields in its own order. Only each field's key
            // matters, not its position here.
            return new BlackHoleDefinition
            {
                BodyName = v.Get(BlackHoleSettings.Body),
                Kind = v.Get(BlackHoleSettings.Kind),
                Slot = v.Get(BlackHoleSettings.Slot),
                Enabled = v.Get(BlackHoleSettings.Enabled),
                StarRadius = v.Get(BlackHoleSettings.StarRadius),
                SurfaceTemperature = v.Get(BlackHoleSettings.SurfaceTemperature),
                StarTemperature = v.Get(BlackHoleSettings.StarTemperature),
                FieldLines = v.Get(BlackHoleSettings.FieldLines),
                AccretionColumns = v.Get(BlackHoleSettings.AccretionColumns),
                Beams = v.Get(BlackHoleSettings.Beams),
                Flaring = v.Get(BlackHoleSettings.Flaring),
                Rings = v.Get(BlackHoleSettings.Rings),
                RingDepth = v.Get(BlackHoleSettings.RingDepth),
                RingWidth = v.Get(BlackHoleSettings.RingWidth),
                StarGlow = v.Get(BlackHoleSettings.StarGlow),
                Dust = v.Get(BlackHoleSettings.Dust),
                LightFalloff = v.Get(BlackHoleSettings.LightFalloff),
                DustColor = v.Get(BlackHoleSettings.DustColor),
                Rocks = v.Get(BlackHoleSettings.Rocks),
                RockSize = v.Get(BlackHoleSettings.RockSize),
                RockSpacing = v.Get(BlackHoleSettings.RockSpacing),
                RockAlbedo = v.Get(BlackHoleSettings.RockAlbedo),
                RockMaxAngle = v.Get(BlackHoleSettings.RockMaxAngle),
                BulgeSize = v.Get(BlackHoleSettings.BulgeSize),
                BulgeBrightness = v.Get(BlackHoleSettings.BulgeBrightness),
                BarLength = v.Get(BlackHoleSettings.BarLength),
                StarClusters = v.Get(BlackHoleSettings.StarClusters),
                DustLanes = v.Get(BlackHoleSettings.DustLanes),
                CloudScale = v.Get(BlackHoleSettings.CloudScale),
                CloudWarp = v.Get(BlackHoleSettings.CloudWarp),
                Filaments = v.Get(BlackHoleSettings.Filaments),
                Shell = v.Get(BlackHoleSettings.Shell),
                ColorA = v.Get(BlackHoleSettings.ColorA),
                ColorB = v.Get(BlackHoleSettings.ColorB),
                Activity = v.Get(BlackHoleSettings.Activity),
                ComaSize = v.Get(BlackHoleSettings.ComaSize),
                ComaColor = v.Get(BlackHoleSettings.ComaColor),
                IonTailLength = v.Get(BlackHoleSettings.IonTailLength),
                DustTailLength = v.Get(BlackHoleSettings.DustTailLength),
                DustTailCurve = v.Get(BlackHoleSettings.DustTailCurve),
                DustTailWidth = v.Get(BlackHoleSettings.DustTailWidth),
                LightSource = v.Get(BlackHoleSettings.LightSource),
                DiskTint = v.Get(BlackHoleSettings.DiskTint),
                InnerColor = v.Get(BlackHoleSettings.InnerColor),
                OuterColor = v.Get(BlackHoleSettings.OuterColor),
                InnerBrightness = v.Get(BlackHoleSettings.InnerBrightness),
                OuterBrightness = v.Get(BlackHoleSettings.OuterBrightness),
                JetColor = v.Get(BlackHoleSettings.JetColor),
                PhotonRingColor = v.Get(BlackHoleSettings.PhotonRingColor),
                OuterDustColor = v.Get(BlackHoleSettings.OuterDustColor),
                RockColor = v.Get(BlackHoleSettings.RockColor),
                Gaps = v.Get(BlackHoleSettings.Gaps),
                GapWidths = v.Get(BlackHoleSettings.GapWidths),
                GapDepths = v.Get(BlackHoleSettings.GapDepths),
                DensityFalloff = v.Get(BlackHoleSettings.DensityFalloff),
                EdgeSoftness = v.Get(BlackHoleSettings.EdgeSoftness),
                Clumps = v.Get(BlackHoleSettings.Clumps),
                ClumpSize = v.Get(BlackHoleSettings.ClumpSize),
                ScatterAsymmetry = v.Get(BlackHoleSettings.ScatterAsymmetry),
                RimGlow = v.Get(BlackHoleSettings.RimGlow),
                RimTemperature = v.Get(BlackHoleSettings.RimTemperature),
                SpiralArms = v.Get(BlackHoleSettings.SpiralArms),
                SpiralStrength = v.Get(BlackHoleSettings.SpiralStrength),
                SpiralWinding = v.Get(BlackHoleSettings.SpiralWinding),
                RockSpread = v.Get(BlackHoleSettings.RockSpread),
                RockSizeSpread = v.Get(BlackHoleSettings.RockSizeSpread),
                RockCollisions = v.Get(BlackHoleSettings.RockCollisionMode),
                SolidRockSpacing = v.Get(BlackHoleSettings.SolidRockSpacing),
                SolidRockSize = v.Get(BlackHoleSettings.SolidRockSize),
                SolidRockRange = v.Get(BlackHoleSettings.SolidRockRange),
                CloudStretch = v.Get(BlackHoleSettings.CloudStretch),
                CloudRagged = v.Get(BlackHoleSettings.CloudRagged),
                CloudFill = v.Get(BlackHoleSettings.CloudFill),
                ComaBrightness = v.Get(BlackHoleSettings.ComaBrightness),
                NucleusBrightness = v.Get(BlackHoleSettings.NucleusBrightness),
                IonBrightness = v.Get(BlackHoleSettings.IonBrightness),
                DustBrightness = v.Get(BlackHoleSettings.DustBrightness),
                IonTailWidth = v.Get(BlackHoleSettings.IonTailWidth),
                Streamers = v.Get(BlackHoleSettings.Streamers),
                Striae = v.Get(BlackHoleSettings.Striae),
                FieldLineCount = v.Get(BlackHoleSettings.FieldLineCount),
                FieldShells = v.Get(BlackHoleSettings.FieldShells),
                FieldShellRatio = v.Get(BlackHoleSettings.FieldShellRatio),
                FieldLineWidth = v.Get(BlackHoleSettings.FieldLineWidth),
                ColumnWidth = v.Get(BlackHoleSettings.ColumnWidth),
                BeamWidth = v.Get(BlackHoleSettings.BeamWidth),
                Hotspots = v.Get(BlackHoleSettings.Hotspots),
                DiskDensity = v.Get(BlackHoleSettings.DiskDensity),
                DiskOpacity = v.Get(BlackHoleSettings.DiskOpacity),
                Emission = v.Get(BlackHoleSettings.Emission),
                CloudSize = v.Get(BlackHoleSettings.CloudSize),
                SelfShadow = v.Get(BlackHoleSettings.SelfShadow),
                InnerLight = v.Get(BlackHoleSettings.InnerLight),
                StreakWinding = v.Get(BlackHoleSettings.StreakWinding),
                StreakStretch = v.Get(BlackHoleSettings.StreakStretch),
                StreakLanes = v.Get(BlackHoleSettings.StreakLanes),
                ParticleSpacing = v.Get(BlackHoleSettings.ParticleSpacing),
                FindByMass = v.Get(BlackHoleSettings.FindByMass),
                MinMass = v.Get(BlackHoleSettings.MinMass),
                HorizonRadiusMeters = v.Get(BlackHoleSettings.HorizonRadius),
                BodyIsShadow = v.Get(BlackHoleSettings.BodyIsShadow),
                DiskInner = v.Get(BlackHoleSettings.DiskInner),
                DiskOuter = v.Get(BlackHoleSettings.DiskOuter),
                DiskThickness = v.Get(BlackHoleSettings.DiskThickness),
                PeakTemperature = v.Get(BlackHoleSettings.PeakTemperature),
                Brightness = v.Get(BlackHoleSettings.Brightness),
                RotationSpeed = v.Get(BlackHoleSettings.RotationSpeed),
                Turbulence = v.Get(BlackHoleSettings.Turbulence),
                DiskStreaks = v.Get(BlackHoleSettings.DiskStreaks),
                StreaksFrom = v.Get(BlackHoleSettings.StreaksFrom),
                StreaksFull = v.Get(BlackHoleSettings.StreaksFull),
                OuterGlow = v.Get(BlackHoleSettings.OuterGlow),
                DiskEdge = v.Get(BlackHoleSettings.DiskEdge),
                DiskEvenness = v.Get(BlackHoleSettings.DiskEvenness),
                Spin = v.Get(BlackHoleSettings.Spin),
                ColorSaturation = v.Get(BlackHoleSettings.ColorSaturation),
                Glow = v.Get(BlackHoleSettings.Glow),
                PhotonRing = v.Get(BlackHoleSettings.PhotonRing),
                Normal = new Vector3d(v.Get(BlackHoleSettings.NormalX), v.Get(BlackHoleSettings.NormalY), v.Get(BlackHoleSettings.NormalZ)),
                Steps = v.Get(BlackHoleSettings.Steps),
                BoundRadius = v.Get(BlackHoleSettings.BoundRadius),
                Particles = v.Get(BlackHoleSettings.Particles),
                Jets = v.Get(BlackHoleSettings.Jets),
                JetLength = v.Get(BlackHoleSettings.JetLength),
                JetWidth = v.Get(BlackHoleSettings.JetWidth),
                JetSpeed = v.Get(BlackHoleSettings.JetSpeed),
                JetSpiral = v.Get(BlackHoleSettings.JetSpiral),
                JetTurns = v.Get(BlackHoleSettings.JetTurns),
                JetFlow = v.Get(BlackHoleSettings.JetFlow),
                JetAbsorb = v.Get(BlackHoleSettings.JetAbsorb),
                JetKnots = v.Get(BlackHoleSettings.JetKnots),
                JetStrands = v.Get(BlackHoleSettings.JetStrands),
                JetStrandSharpness = v.Get(BlackHoleSettings.JetStrandSharpness),
                JetKnotStart = v.Get(BlackHoleSettings.JetKnotStart),
                JetKnotSpacing = v.Get(BlackHoleSettings.JetKnotSpacing),
                JetKnotGrowth = v.Get(BlackHoleSettings.JetKnotGrowth),
                Companion = v.Get(BlackHoleSettings.Companion),
                StreamBrightness = v.Get(BlackHoleSettings.StreamBrightness),
                CompanionDistance = v.Get(BlackHoleSettings.CompanionDistance),
                CompanionSpots = v.Get(BlackHoleSettings.CompanionSpots),
                CompanionGlare = v.Get(BlackHoleSettings.CompanionGlare),
                CompanionAngle = v.Get(BlackHoleSettings.CompanionAngle),
                CompanionHeight = v.Get(BlackHoleSettings.CompanionHeight),
                CompanionRadius = v.Get(BlackHoleSettings.CompanionRadius),
                CompanionTemperature = v.Get(BlackHoleSettings.CompanionTemperature),
                CompanionBrightness = v.Get(BlackHoleSettings.CompanionBrightness),
                CompanionMassRatio = v.Get(BlackHoleSettings.CompanionMassRatio),
                CompanionPeriod = v.Get(BlackHoleSettings.CompanionPeriod),
                StreamTurns = v.Get(BlackHoleSettings.StreamTurns),
                StreamRing = v.Get(BlackHoleSettings.StreamRing),
                StreamSpiralTo = v.Get(BlackHoleSettings.StreamSpiralTo),
                StreamCurve = v.Get(BlackHoleSettings.StreamCurve),
                StreamShape = v.Get(BlackHoleSettings.StreamShape),
                StreamFlatness = v.Get(BlackHoleSettings.StreamFlatness),
                StreamOpacity = v.Get(BlackHoleSettings.StreamOpacity),
                StreamFlowLines = v.Get(BlackHoleSettings.StreamFlowLines),
                StreamFlowScale = v.Get(BlackHoleSettings.StreamFlowScale),
                StreamFray = v.Get(BlackHoleSettings.StreamFray),
                StreamTaper = v.Get(BlackHoleSettings.StreamTaper),
                StreamBridge = v.Get(BlackHoleSettings.StreamBridge),
                StreamHeat = v.Get(BlackHoleSettings.StreamHeat),
                CompanionPull = v.Get(BlackHoleSettings.CompanionPull),
                StreamWidth = v.Get(BlackHoleSettings.StreamWidth),
                StreamColor = v.Get(BlackHoleSettings.StreamColor),
                HotSpot = v.Get(BlackHoleSettings.HotSpot),
                GasType = v.Get(BlackHoleSettings.GasType),
                Texture = v.Get(BlackHoleSettings.Texture),
                TextureMapping = v.Get(BlackHoleSettings.TextureMapping),
                TextureStrength = v.Get(BlackHoleSettings.TextureStrength),
                TextureShape = v.Get(BlackHoleSettings.TextureShape),
                Debris = v.Get(BlackHoleSettings.Debris),
                DiskDrag = v.Get(BlackHoleSettings.DiskDrag),
                DiskDragTimescale = v.Get(BlackHoleSettings.DiskDragTimescale),
                DiskDragMaxAccel = v.Get(BlackHoleSettings.DiskDragMaxAccel),
                DiskBuffeting = v.Get(BlackHoleSettings.DiskBuffeting),
                DiskLight = v.Get(BlackHoleSettings.DiskLight),
                Pulsar = v.Get(BlackHoleSettings.Pulsar),
                BeamPeriod = v.Get(BlackHoleSettings.BeamPeriod),
                BeamTilt = v.Get(BlackHoleSettings.BeamTilt)
            };
        }

        /// <summary>
        /// Produces the node to save. Values supplies the numeric, boolean, enum and color keys,
        /// and the free-text fields are then appended only when non-empty. A blank string is
        /// therefore saved as a missing key, not an empty value.
        /// </summary>
        public CfgNode ToUserCfg()
        {
            // Every key Values writes is always present, whatever the field's value.
            CfgNode n = Values();

            // The seven string fields are checked one by one. Any that is null or empty adds
            // nothing.
            if (!string.IsNullOrEmpty(LightSource))
                n.Add(BlackHoleSettings.LightSource.Key, LightSource);

            if (!string.IsNullOrEmpty(Gaps))
                n.Add(BlackHoleSettings.Gaps.Key, Gaps);
            if (!string.IsNullOrEmpty(StreamShape))
                n.Add(BlackHoleSettings.StreamShape.Key, StreamShape);
            if (!string.IsNullOrEmpty(Companion))
                n.Add(BlackHoleSettings.Companion.Key, Companion);
            if (!string.IsNullOrEmpty(Texture))
                n.Add(BlackHoleSettings.Texture.Key, Texture);
            if (!string.IsNullOrEmpty(GapWidths))
                n.Add(BlackHoleSettings.GapWidths.Key, GapWidths);
            if (!string.IsNullOrEmpty(GapDepths))
                n.Add(BlackHoleSettings.GapDepths.Key, GapDepths);
            return n;
        }

        /// <summary>
        /// Writes the non-string fields to a node named by the settings schema. Doubles go through
        /// Num, bools through Bool, enums through ToString (their member name), colors through
        /// ColorSetting.Write, and ints with the invariant culture. The order of Add calls sets the
        /// key order in the node. BodyName is the one string added here without an emptiness check.
        /// </summary>
        CfgNode Values()
        {
            return new CfgNode(BlackHoleSettings.Schema.NodeName)
                .Add(BlackHoleSettings.Body.Key, BodyName)
                .Add(BlackHoleSettings.FindByMass.Key, Bool(FindByMass))
                .Add(BlackHoleSettings.MinMass.Key, Num(MinMass))
                .Add(BlackHoleSettings.Slot.Key, Slot.ToString(CultureInfo.InvariantCulture))
                .Add(BlackHoleSettings.Kind.Key, Kind.ToString())
                .Add(BlackHoleSettings.Enabled.Key, Bool(Enabled))
                .Add(BlackHoleSettings.HorizonRadius.Key, Num(HorizonRadiusMeters))
                .Add(BlackHoleSettings.BodyIsShadow.Key, Bool(BodyIsShadow))
                .Add(BlackHoleSettings.NormalX.Key, Num(Normal.x))
                .Add(BlackHoleSettings.NormalY.Key, Num(Normal.y))
                .Add(BlackHoleSettings.NormalZ.Key, Num(Normal.z))
                .Add(BlackHoleSettings.BoundRadius.Key, Num(BoundRadius))
                .Add(BlackHoleSettings.Pulsar.Key, Bool(Pulsar))
                .Add(BlackHoleSettings.DiskInner.Key, Num(DiskInner))
                .Add(BlackHoleSettings.StarRadius.Key, Num(StarRadius))
                .Add(BlackHoleSettings.SurfaceTemperature.Key, Num(SurfaceTemperature))
                .Add(BlackHoleSettings.StarTemperature.Key, Num(StarTemperature))
                .Add(BlackHoleSettings.FieldLines.Key, Num(FieldLines))
                .Add(BlackHoleSettings.AccretionColumns.Key, Num(AccretionColumns))
                .Add(BlackHoleSettings.Beams.Key, Num(Beams))
                .Add(BlackHoleSettings.Flaring.Key, Num(Flaring))
                .Add(BlackHoleSettings.Rings.Key, Num(Rings))
                .Add(BlackHoleSettings.RingDepth.Key, Num(RingDepth))
                .Add(BlackHoleSettings.RingWidth.Key, Num(RingWidth))
                .Add(BlackHoleSettings.StarGlow.Key, Num(StarGlow))
                .Add(BlackHoleSettings.Dust.Key, Num(Dust))
                .Add(BlackHoleSettings.LightFalloff.Key, Num(LightFalloff))
                .Add(BlackHoleSettings.DustColor.Key, ColorSetting.Write(DustColor))
                .Add(BlackHoleSettings.OuterDustColor.Key, ColorSetting.Write(OuterDustColor))
                .Add(BlackHoleSettings.RockColor.Key, ColorSetting.Write(RockColor))
                .Add(BlackHoleSettings.DiskTint.Key, Num(DiskTint))
                .Add(BlackHoleSettings.InnerColor.Key, ColorSetting.Write(InnerColor))
                .Add(BlackHoleSettings.OuterColor.Key, ColorSetting.Write(OuterColor))
                .Add(BlackHoleSettings.InnerBrightness.Key, Num(InnerBrightness))
                .Add(BlackHoleSettings.OuterBrightness.Key, Num(OuterBrightness))
                .Add(BlackHoleSettings.JetColor.Key, ColorSetting.Write(JetColor))
                .Add(BlackHoleSettings.PhotonRingColor.Key, ColorSetting.Write(PhotonRingColor))
                .Add(BlackHoleSettings.DensityFalloff.Key, Num(DensityFalloff))
                .Add(BlackHoleSettings.EdgeSoftness.Key, Num(EdgeSoftness))
                .Add(BlackHoleSettings.Clumps.Key, Num(Clumps))
                .Add(BlackHoleSettings.ClumpSize.Key, Num(ClumpSize))
                .Add(BlackHoleSettings.ScatterAsymmetry.Key, Num(ScatterAsymmetry))
                .Add(BlackHoleSettings.RimGlow.Key, Num(RimGlow))
                .Add(BlackHoleSettings.RimTemperature.Key, Num(RimTemperature))
                .Add(BlackHoleSettings.SpiralArms.Key, Num(SpiralArms))
                .Add(BlackHoleSettings.SpiralStrength.Key, Num(SpiralStrength))
                .Add(BlackHoleSettings.SpiralWinding.Key, Num(SpiralWinding))
                .Add(BlackHoleSettings.RockSpread.Key, Num(RockSpread))
                .Add(BlackHoleSettings.RockCollisionMode.Key, RockCollisions.ToString())
                .Add(BlackHoleSettings.SolidRockSpacing.Key, Num(SolidRockSpacing))
                .Add(BlackHoleSettings.SolidRockSize.Key, Num(SolidRockSize))
                .Add(BlackHoleSettings.SolidRockRange.Key, Num(SolidRockRange))
                .Add(BlackHoleSettings.RockSizeSpread.Key, Num(RockSizeSpread))
                .Add(BlackHoleSettings.CloudStretch.Key, Num(CloudStretch))
                .Add(BlackHoleSettings.CloudRagged.Key, Num(CloudRagged))
                .Add(BlackHoleSettings.CloudFill.Key, Num(CloudFill))
                .Add(BlackHoleSettings.ComaBrightness.Key, Num(ComaBrightness))
                .Add(BlackHoleSettings.NucleusBrightness.Key, Num(NucleusBrightness))
                .Add(BlackHoleSettings.IonBrightness.Key, Num(IonBrightness))
                .Add(BlackHoleSettings.DustBrightness.Key, Num(DustBrightness))
                .Add(BlackHoleSettings.IonTailWidth.Key, Num(IonTailWidth))
                .Add(BlackHoleSettings.Streamers.Key, Num(Streamers))
                .Add(BlackHoleSettings.Striae.Key, Num(Striae))
                .Add(BlackHoleSettings.FieldLineCount.Key, Num(FieldLineCount))
                .Add(BlackHoleSettings.FieldShells.Key, Num(FieldShells))
                .Add(BlackHoleSettings.FieldShellRatio.Key, Num(FieldShellRatio))
                .Add(BlackHoleSettings.FieldLineWidth.Key, Num(FieldLineWidth))
                .Add(BlackHoleSettings.ColumnWidth.Key, Num(ColumnWidth))
                .Add(BlackHoleSettings.BeamWidth.Key, Num(BeamWidth))
                .Add(BlackHoleSettings.Hotspots.Key, Num(Hotspots))
                .Add(BlackHoleSettings.DiskDensity.Key, Num(DiskDensity))
                .Add(BlackHoleSettings.DiskOpacity.Key, Num(DiskOpacity))
                .Add(BlackHoleSettings.Emission.Key, Num(Emission))
                .Add(BlackHoleSettings.CloudSize.Key, Num(CloudSize))
                .Add(BlackHoleSettings.SelfShadow.Key, Num(SelfShadow))
                .Add(BlackHoleSettings.InnerLight.Key, Num(InnerLight))
                .Add(BlackHoleSettings.StreakWinding.Key, Num(StreakWinding))
                .Add(BlackHoleSettings.StreakStretch.Key, Num(StreakStretch))
                .Add(BlackHoleSettings.StreakLanes.Key, Num(StreakLanes))
                .Add(BlackHoleSettings.ParticleSpacing.Key, Num(ParticleSpacing))
                .Add(BlackHoleSettings.Rocks.Key, Num(Rocks))
                .Add(BlackHoleSettings.RockSize.Key, Num(RockSize))
                .Add(BlackHoleSettings.RockSpacing.Key, Num(RockSpacing))
                .Add(BlackHoleSettings.RockAlbedo.Key, Num(RockAlbedo))
                .Add(BlackHoleSettings.RockMaxAngle.Key, Num(RockMaxAngle))
                .Add(BlackHoleSettings.BulgeSize.Key, Num(BulgeSize))
                .Add(BlackHoleSettings.BulgeBrightness.Key, Num(BulgeBrightness))
                .Add(BlackHoleSettings.BarLength.Key, Num(BarLength))
                .Add(BlackHoleSettings.StarClusters.Key, Num(StarClusters))
                .Add(BlackHoleSettings.DustLanes.Key, Num(DustLanes))
                .Add(BlackHoleSettings.CloudScale.Key, Num(CloudScale))
                .Add(BlackHoleSettings.CloudWarp.Key, Num(CloudWarp))
                .Add(BlackHoleSettings.Filaments.Key, Num(Filaments))
                .Add(BlackHoleSettings.Shell.Key, Num(Shell))
                .Add(BlackHoleSettings.ColorA.Key, ColorSetting.Write(ColorA))
                .Add(BlackHoleSettings.ColorB.Key, ColorSetting.Write(ColorB))
                .Add(BlackHoleSettings.Activity.Key, Num(Activity))
                .Add(BlackHoleSettings.ComaSize.Key, Num(ComaSize))
                .Add(BlackHoleSettings.ComaColor.Key, ColorSetting.Write(ComaColor))
                .Add(BlackHoleSettings.IonTailLength.Key, Num(IonTailLength))
                .Add(BlackHoleSettings.DustTailLength.Key, Num(DustTailLength))
                .Add(BlackHoleSettings.DustTailCurve.Key, Num(DustTailCurve))
                .Add(BlackHoleSettings.DustTailWidth.Key, Num(DustTailWidth))
                .Add(BlackHoleSettings.PeakTemperature.Key, Num(PeakTemperature))
                .Add(BlackHoleSettings.ColorSaturation.Key, Num(ColorSaturation))
                .Add(BlackHoleSettings.Brightness.Key, Num(Brightness))
                .Add(BlackHoleSettings.Glow.Key, Num(Glow))
                .Add(BlackHoleSettings.PhotonRing.Key, Num(PhotonRing))
                .Add(BlackHoleSettings.RotationSpeed.Key, Num(RotationSpeed))
                .Add(BlackHoleSettings.Spin.Key, Num(Spin))
                .Add(BlackHoleSettings.Turbulence.Key, Num(Turbulence))
                .Add(BlackHoleSettings.DiskStreaks.Key, Num(DiskStreaks))
                .Add(BlackHoleSettings.StreaksFrom.Key, Num(StreaksFrom))
                .Add(BlackHoleSettings.StreaksFull.Key, Num(StreaksFull))
                .Add(BlackHoleSettings.OuterGlow.Key, Num(OuterGlow))
                .Add(BlackHoleSettings.DiskEdge.Key, Num(DiskEdge))
                .Add(BlackHoleSettings.DiskEvenness.Key, Num(DiskEvenness))
                .Add(BlackHoleSettings.DiskThickness.Key, Num(DiskThickness))
                .Add(BlackHoleSettings.DiskOuter.Key, Num(DiskOuter))
                .Add(BlackHoleSettings.Particles.Key, Num(Particles))
                .Add(BlackHoleSettings.Debris.Key, Num(Debris))
                .Add(BlackHoleSettings.Jets.Key, Num(Jets))
                .Add(BlackHoleSettings.JetLength.Key, Num(JetLength))
                .Add(BlackHoleSettings.JetWidth.Key, Num(JetWidth))
                .Add(BlackHoleSettings.JetSpeed.Key, Num(JetSpeed))
                .Add(BlackHoleSettings.JetSpiral.Key, Num(JetSpiral))
                .Add(BlackHoleSettings.JetTurns.Key, Num(JetTurns))
                .Add(BlackHoleSettings.JetFlow.Key, Num(JetFlow))
                .Add(BlackHoleSettings.JetAbsorb.Key, Num(JetAbsorb))
                .Add(BlackHoleSettings.JetKnots.Key, Num(JetKnots))
                .Add(BlackHoleSettings.JetStrands.Key, Num(JetStrands))
                .Add(BlackHoleSettings.JetStrandSharpness.Key, Num(JetStrandSharpness))
                .Add(BlackHoleSettings.JetKnotStart.Key, Num(JetKnotStart))
                .Add(BlackHoleSettings.JetKnotSpacing.Key, Num(JetKnotSpacing))
                .Add(BlackHoleSettings.JetKnotGrowth.Key, Num(JetKnotGrowth))
                .Add(BlackHoleSettings.StreamBrightness.Key, Num(StreamBrightness))
                .Add(BlackHoleSettings.CompanionDistance.Key, Num(CompanionDistance))
                .Add(BlackHoleSettings.CompanionSpots.Key, Num(CompanionSpots))
                .Add(BlackHoleSettings.CompanionGlare.Key, Num(CompanionGlare))
                .Add(BlackHoleSettings.CompanionAngle.Key, Num(CompanionAngle))
                .Add(BlackHoleSettings.CompanionHeight.Key, Num(CompanionHeight))
                .Add(BlackHoleSettings.CompanionRadius.Key, Num(CompanionRadius))
                .Add(BlackHoleSettings.CompanionTemperature.Key, Num(CompanionTemperature))
                .Add(BlackHoleSettings.CompanionBrightness.Key, Num(CompanionBrightness))
                .Add(BlackHoleSettings.CompanionMassRatio.Key, Num(CompanionMassRatio))
                .Add(BlackHoleSettings.CompanionPeriod.Key, Num(CompanionPeriod))
                .Add(BlackHoleSettings.StreamTurns.Key, Num(StreamTurns))
                .Add(BlackHoleSettings.StreamRing.Key, Num(StreamRing))
                .Add(BlackHoleSettings.StreamSpiralTo.Key, Num(StreamSpiralTo))
                .Add(BlackHoleSettings.StreamCurve.Key, Num(StreamCurve))
                .Add(BlackHoleSettings.StreamFlatness.Key, Num(StreamFlatness))
                .Add(BlackHoleSettings.StreamOpacity.Key, Num(StreamOpacity))
                .Add(BlackHoleSettings.StreamFlowLines.Key, Num(StreamFlowLines))
                .Add(BlackHoleSettings.StreamFlowScale.Key, Num(StreamFlowScale))
                .Add(BlackHoleSettings.StreamFray.Key, Num(StreamFray))
                .Add(BlackHoleSettings.StreamTaper.Key, Num(StreamTaper))
                .Add(BlackHoleSettings.StreamBridge.Key, Num(StreamBridge))
                .Add(BlackHoleSettings.StreamHeat.Key, Num(StreamHeat))
                .Add(BlackHoleSettings.CompanionPull.Key, Num(CompanionPull))
                .Add(BlackHoleSettings.StreamWidth.Key, Num(StreamWidth))
                .Add(BlackHoleSettings.StreamColor.Key, ColorSetting.Write(StreamColor))
                .Add(BlackHoleSettings.HotSpot.Key, Num(HotSpot))
                .Add(BlackHoleSettings.GasType.Key, GasType.ToString())
                .Add(BlackHoleSettings.TextureMapping.Key, TextureMapping.ToString())
                .Add(BlackHoleSettings.TextureStrength.Key, Num(TextureStrength))
                .Add(BlackHoleSettings.TextureShape.Key, Num(TextureShape))
                .Add(BlackHoleSettings.DiskLight.Key, Num(DiskLight))
                .Add(BlackHoleSettings.DiskDrag.Key, Bool(DiskDrag))
                .Add(BlackHoleSettings.DiskDragMaxAccel.Key, Num(DiskDragMaxAccel))
                .Add(BlackHoleSettings.DiskDragTimescale.Key, Num(DiskDragTimescale))
                .Add(BlackHoleSettings.DiskBuffeting.Key, Num(DiskBuffeting))
                .Add(BlackHoleSettings.BeamPeriod.Key, Num(BeamPeriod))
                .Add(BlackHoleSettings.BeamTilt.Key, Num(BeamTilt))
                .Add(BlackHoleSettings.Steps.Key, Steps.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Invariant culture with at most four decimals and no trailing zeros. For example, 2.5
        /// becomes "2.5", 3.0 becomes "3", 0.123456 becomes "0.1235", and 0.000001 becomes "0".
        /// </summary>
        private static string Num(double v) { return v.ToString("0.####", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Fixed text, so the output does not depend on the current culture.
        /// </summary>
        private static string Bool(bool v) { return v ? "True" : "False"; }

        /// <summary>
        /// Clamps fields in place into the ranges the rest of the code expects. Some bounds depend
        /// on other fields, so order matters: DiskInner before DiskOuter, and StreaksFrom before
        /// StreaksFull. A few fields get a floor here and a separate cap in the last block.
        /// </summary>
        public void KeepPhysical()
        {
            // Kept in 0..0.999999, so the jet speed stays strictly below 1.
            JetSpeed = Math.Min(Math.Max(JetSpeed, 0), 0.999999);
            // The inner edge is never below 1, and the next line bases the outer bound on this
            // already-clamped value.
            DiskInner = Math.Max(DiskInner, 1);
            DiskOuter = Math.Max(DiskOuter, DiskInner + 0.1);
            DiskThickness = Math.Max(DiskThickness, 0.0001);
            JetSpiral = Math.Min(Math.Max(JetSpiral, 0), 1);
            DiskStreaks = Math.Min(Math.Max(DiskStreaks, 0), 1);
            // Capped at 89 so that StreaksFrom + 1 on the next line can never exceed the 90 cap.
            StreaksFrom = Math.Min(Math.Max(StreaksFrom, 0), 89);
            StreaksFull = Math.Min(Math.Max(StreaksFull, StreaksFrom + 1), 90);
            OuterGlow = Math.Max(OuterGlow, 0);
            DiskEdge = Math.Min(Math.Max(DiskEdge, 0), 1);
            DiskEvenness = Math.Min(Math.Max(DiskEvenness, 0), 1);
            PeakTemperature = Math.Max(PeakTemperature, 1);
            JetLength = Math.Max(JetLength, 0.1);
            JetWidth = Math.Max(JetWidth, 0.0001);
            DiskDragTimescale = Math.Max(DiskDragTimescale, 0.0001);
            // Only floored. Zero is allowed and is passed on unchanged to HorizonMeters.
            HorizonRadiusMeters = Math.Max(HorizonRadiusMeters, 0);
            // Written cap-then-floor, but the result is the same window: 0 becomes 1, and 5000000
            // becomes 1000000.
            Steps = Math.Max(1, Math.Min(Steps, 1000000));
            Brightness = Math.Max(Brightness, 0);
            ColorSaturation = Math.Max(ColorSaturation, 0);
            Glow = Math.Max(Glow, 0);
            PhotonRing = Math.Max(PhotonRing, 0);
            RotationSpeed = Math.Max(RotationSpeed, 0);
            Turbulence = Math.Max(Turbulence, 0);
            Particles = Math.Max(Particles, 0);
            Debris = Math.Max(Debris, 0);
            Jets = Math.Max(Jets, 0);
            JetTurns = Math.Max(JetTurns, 0);
            JetFlow = Math.Max(JetFlow, 0);
            JetAbsorb = Math.Max(JetAbsorb, 0);
            JetKnots = Math.Min(Math.Max(JetKnots, 0), 1);
            // Values outside 1..200 snap to the nearest end. For example, 0 becomes 1.
            JetStrands = Math.Min(Math.Max(JetStrands, 1), 200);
            JetStrandSharpness = Math.Min(Math.Max(JetStrandSharpness, 0.1), 100);
            JetKnotStart = Math.Min(Math.Max(JetKnotStart, 0), 1);
            JetKnotSpacing = Math.Max(JetKnotSpacing, 0.001);
            JetKnotGrowth = Math.Max(JetKnotGrowth, 0);
            StreamBrightness = Math.Max(StreamBrightness, 0);
            CompanionDistance = Math.Max(CompanionDistance, 0);
            CompanionSpots = Math.Min(Math.Max(CompanionSpots, 0), 1);
            CompanionGlare = Math.Max(CompanionGlare,0);
            CompanionHeight = Math.Min(Math.Max(CompanionHeight, -90), 90);
            CompanionRadius = Math.Max(CompanionRadius, 0);
            CompanionTemperature = Math.Max(CompanionTemperature, 1);
            CompanionBrightness = Math.Max(CompanionBrightness, 0);
            CompanionMassRatio = Math.Max(CompanionMassRatio, 0.000001);
            CompanionPeriod = Math.Max(CompanionPeriod, 0);
            StreamTurns = Math.Min(Math.Max(StreamTurns, 0), 16);
            StreamRing = Math.Max(StreamRing, 0);
            StreamSpiralTo = Math.Min(Math.Max(StreamSpiralTo, 0), 1);
            StreamCurve = Math.Min(Math.Max(StreamCurve, 0), 8);
            StreamFlatness = Math.Min(Math.Max(StreamFlatness, 1), 20);
            StreamOpacity = Math.Min(Math.Max(StreamOpacity, 0), 50);
            StreamFlowLines = Math.Min(Math.Max(StreamFlowLines, 0), 1);
            StreamFlowScale = Math.Min(Math.Max(StreamFlowScale, 0.05), 20);
            StreamFray = Math.Min(Math.Max(StreamFray, 0), 2);
            StreamTaper = Math.Min(Math.Max(StreamTaper, 0.05), 3);
            StreamBridge = Math.Min(Math.Max(StreamBridge, 0), 2);
            StreamHeat = Math.Min(Math.Max(StreamHeat, 0), 10);
            CompanionPull = Math.Min(Math.Max(CompanionPull, 0), 1);
            StreamWidth = Math.Min(Math.Max(StreamWidth, 0.0001), 1);
            StreamColor = NonNegative(StreamColor);
            HotSpot = Math.Max(HotSpot, 0);
            TextureStrength = Math.Min(Math.Max(TextureStrength, 0), 1);
            TextureShape = Math.Min(Math.Max(TextureShape, 0), 1);
            DiskLight = Math.Max(DiskLight, 0);
            DiskDragMaxAccel = Math.Max(DiskDragMaxAccel, 0);
            DiskBuffeting = Math.Max(DiskBuffeting, 0);
            BeamPeriod = Math.Max(BeamPeriod, 0);
            BeamTilt = Math.Min(Math.Max(BeamTilt, 0), 180);
            BoundRadius = Math.Max(BoundRadius, 0);
            // Floored at 1.01, just above 1. SurfaceTemperature and StarTemperature follow with a
            // floor of 1.
            StarRadius = Math.Max(StarRadius, 1.01);
            SurfaceTemperature = Math.Max(SurfaceTemperature, 1);
            StarTemperature = Math.Max(StarTemperature, 1);
            FieldLines = Math.Max(FieldLines, 0);
            AccretionColumns = Math.Max(AccretionColumns, 0);
            Beams = Math.Max(Beams, 0);
            Flaring = Math.Max(Flaring, 0);
            // For example, with Rings 12 and a DiskGaps.Max of 8, Rings becomes 8; -1 becomes 0.
            Rings = Math.Min(Math.Max(Rings, 0), DiskGaps.Max);       // GPU ring buffer is fixed-size
            RingDepth = Math.Min(Math.Max(RingDepth, 0), 1);
            RingWidth = Math.Max(RingWidth, 0.0001);
            StarGlow = Math.Max(StarGlow, 0);
            Dust = Math.Max(Dust, 0);
            LightFalloff = Math.Max(LightFalloff, 0);
            Rocks = Math.Min(Math.Max(Rocks, 0), 1);
            RockSize = Math.Max(RockSize, 0);
            RockSpacing = Math.Max(RockSpacing, 0.0000001);
            RockAlbedo = Math.Max(RockAlbedo, 0);
            RockMaxAngle = Math.Min(Math.Max(RockMaxAngle, 0), 180);
            BulgeSize = Math.Max(BulgeSize, 0.0001);
            BulgeBrightness = Math.Max(BulgeBrightness, 0);
            BarLength = Math.Max(BarLength, 0);
            StarClusters = Math.Max(StarClusters, 0);
            DustLanes = Math.Max(DustLanes, 0);
            CloudScale = Math.Max(CloudScale, 0.0001);
            CloudWarp = Math.Max(CloudWarp, 0);
            Filaments = Math.Max(Filaments, 0);
            Shell = Math.Min(Math.Max(Shell, 0), 1);
            Activity = Math.Max(Activity, 0);
            ComaSize = Math.Max(ComaSize, 0.0001);
            IonTailLength = Math.Max(IonTailLength, 0.0001);
            DustTailLength = Math.Max(DustTailLength, 0.0001);
            DustTailCurve = Math.Max(DustTailCurve, 0);
            DustTailWidth = Math.Max(DustTailWidth, 0);
            DustColor = NonNegative(DustColor);
            ColorA = NonNegative(ColorA);
            ColorB = NonNegative(ColorB);
            ComaColor = NonNegative(ComaColor);
            OuterDustColor = NonNegative(OuterDustColor);
            RockColor = NonNegative(RockColor);
            InnerColor = NonNegative(InnerColor);
            OuterColor = NonNegative(OuterColor);
            JetColor = NonNegative(JetColor);
            PhotonRingColor = NonNegative(PhotonRingColor);
            DiskTint = Math.Min(Math.Max(DiskTint, 0), 1);
            InnerBrightness = Math.Max(InnerBrightness, 0);
            OuterBrightness = Math.Max(OuterBrightness, 0);
            DensityFalloff = Math.Max(DensityFalloff, 0);
            EdgeSoftness = Math.Max(EdgeSoftness, 0.01);
            Clumps = Math.Max(Clumps, 0);
            ClumpSize = Math.Max(ClumpSize, 0.001);
            // Symmetric bound: 1.5 becomes 0.99 and -2 becomes -0.99.
            ScatterAsymmetry = Math.Min(Math.Max(ScatterAsymmetry, -0.99), 0.99);
            RimGlow = Math.Max(RimGlow, 0);
            RimTemperature = Math.Max(RimTemperature, 1);
            SpiralArms = Math.Max(SpiralArms, 0);
            SpiralStrength = Math.Max(SpiralStrength, 0);
            SpiralWinding = Math.Min(Math.Max(SpiralWinding, -100), 100);
            RockSpread = Math.Max(RockSpread, 0);
            RockSizeSpread = Math.Max(RockSizeSpread, 0);
            // Solid-rock values have both floors and caps, unlike most settings here, which only
            // have a floor.
            SolidRockSpacing = Math.Min(Math.Max(SolidRockSpacing, 10), 1000000000);
            SolidRockSize = Math.Min(Math.Max(SolidRockSize, 1), 1000000);
            SolidRockRange = Math.Min(Math.Max(SolidRockRange, 1000), 200000);
            CloudStretch = Math.Max(CloudStretch, 0.01);
            CloudRagged = Math.Max(CloudRagged, 0);
            CloudFill = Math.Min(Math.Max(CloudFill, -10), 10);
            ComaBrightness = Math.Max(ComaBrightness, 0);
            NucleusBrightness = Math.Max(NucleusBrightness, 0);
            IonBrightness = Math.Max(IonBrightness, 0);
            DustBrightness = Math.Max(DustBrightness, 0);
            IonTailWidth = Math.Max(IonTailWidth, 0);
            Streamers = Math.Max(Streamers, 0);
            Striae = Math.Max(Striae, 0);
            FieldLineCount = Math.Max(FieldLineCount, 1);
            FieldShells = Math.Max(FieldShells, 1);
            FieldShellRatio = Math.Max(FieldShellRatio, 1.01);
            FieldLineWidth = Math.Max(FieldLineWidth, 0.0001);
            ColumnWidth = Math.Max(ColumnWidth, 0.001);
            BeamWidth = Math.Max(BeamWidth, 0);
            Hotspots = Math.Max(Hotspots, 0);
            DiskDensity = Math.Max(DiskDensity, 0);
            DiskOpacity = Math.Max(DiskOpacity, 0);
            Emission = Math.Max(Emission, 0);
            CloudSize = Math.Max(CloudSize, 0.0001);
            SelfShadow = Math.Max(SelfShadow, 0);
            InnerLight = Math.Max(InnerLight, 0);
            StreakWinding = Math.Min(Math.Max(StreakWinding, -1000), 1000);
            StreakStretch = Math.Max(StreakStretch, 0);
            StreakLanes = Math.Max(StreakLanes, 0);
            ParticleSpacing = Math.Max(ParticleSpacing, 0.01);
            // Effectively shader overflow prevention. 
            SpiralStrength = Math.Min(SpiralStrength, 1);
            StreakLanes = Math.Min(StreakLanes, 1);
            SpiralArms = Math.Min(SpiralArms, 16);
            FieldLineCount = Math.Min(FieldLineCount, 64);
            FieldShells = Math.Min(FieldShells, 16);
        }

        /// <summary>
        /// Floors each channel at 0 and leaves values above 1 unchanged. For example, (-0.2, 0.5,
        /// 3) becomes (0, 0.5, 3).
        /// </summary>
        private static Double3 NonNegative(Double3 c)
        {
            return new Double3(Math.Max(c.X, 0), Math.Max(c.Y, 0), Math.Max(c.Z, 0));
        }

        // The horizon/shadow size for the given body.
        public double HorizonMeters(CelestialBody body)
        {
            // Passes the kind, configured horizon radius, body radius, shadow flag and StarRadius
            // to SpaceObjects.UnitMeters. The body must be non-null, because its Radius is read.
            return SpaceObjects.UnitMeters(Kind, HorizonRadiusMeters, body.Radius, BodyIsShadow,
                StarRadius);
        }

        /// <summary>
        /// True only for the BlackHole kind. Title and other kind-based checks use it.
        /// </summary>
        public bool IsBlackHole { get { return Kind == SpaceObjectKind.BlackHole; } }

        public string Title
        {
            get
            {
                // For example, BodyName "Sun" with the BlackHole kind and Slot 0 gives "Sun".
                // Another kind at Slot 2 gives "Sun", a space, that kind's name, then " #3".
                return BodyName
                    + (IsBlackHole ? string.Empty : " " + SpaceObjects.KindName(Kind))
                    + (Slot > 0 ? " #" + (Slot + 1) : string.Empty);
            }
        }

        // The body this one tracks; null until the game's bodies exist or while none matches.
        CelestialBody _body;

        public CelestialBody Body
        {
            // FlightGlobals.Bodies only exists while the game is running, so resolution is deferred
            // rather than the body cached too early.
            get
            {
                // Once a body is found it is returned on every later call. Later changes to
                // BodyName, FindByMass or MinMass do not move it.
                if (_body != null)
                    return _body;
                // Returns null without caching, so a later access tries again once the game's
                // bodies exist.
                if (FlightGlobals.fetch == null)
                    return null;

                List<CelestialBody> bodies = FlightGlobals.Bodies;
                // When mass search is on, the heaviest body above MinMass takes precedence over
                // the configured name. The name lookups below run only if no body qualifies.
                if (FindByMass)
                {
                    // Resolution stays here; the pick itself is the testable rule.
                    List<double> bodyMasses = new List<double>(bodies.Count);
                    // Null entries get mass 0, so each index in bodyMasses still lines up with the
                    // same index in bodies.
                    foreach (CelestialBody bm in bodies)
                        bodyMasses.Add(bm != null ? bm.Mass : 0);
                    // Any negative result from HeaviestAbove is treated as no match, and the name
                    // lookups below run instead.
                    int heavy = BlackHoleSettings.HeaviestAbove(bodyMasses, MinMass);
                    if (heavy >= 0)
                    {
                        _body = bodies[heavy];
                        // Logs the chosen body's name and mass in scientific notation, for example
                        // "5.29e+22".
                        Log.Info("Black hole " + BodyName + " is body '" + _body.bodyName
                            + "' (" + _body.Mass.ToString("0.###e+0")
                            + " kg, the most massive body).");
                        return _body;
                    }
                }

                // Exact, case-sensitive bodyName match. List.Find returns the first matching body,
                // or null.
                _body = bodies.Find(delegate(CelestialBody b)
                    { return b != null && b.bodyName == BodyName; });
                // Fallback for configs that store the name shown to players instead of the
                // internal bodyName.
                if (_body == null)
                {
                    _body = bodies.Find(delegate(CelestialBody b)
                        { return b != null && DisplayName(b) == BodyName; });
                    // The display-name fallback is logged only when it finds a body. A complete
                    // miss logs nothing.
                    if (_body != null)
                        Log.Info("Black hole " + BodyName + " found as body '" + _body.bodyName
                            + "' (by its display name).");
                }
                // May be null. A null is not a cached hit, because the first check only returns
                // when _body is non-null, so the next access searches again.
                return _body;
            }
        }

        // The localized display name, used as a fallback when the configured name is not a bodyName.
        static string DisplayName(CelestialBody body)
        {
            // Formats the localization tag, strips the gender marker and trims whitespace. A body
            // with no display name yields an empty string.
            if (!string.IsNullOrEmpty(body.bodyDisplayName))
                return Localizer.Format(body.bodyDisplayName).LocalizeRemoveGender().Trim();
            return string.Empty;
        }
    }
}
