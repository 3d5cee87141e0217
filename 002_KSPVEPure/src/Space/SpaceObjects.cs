/*
 * Static rules and defaults for each SpaceObjectKind. Given a kind, these methods pick a display
 * name, whether it bends light or hides behind a body, the meters per scene unit, and the radius
 * enclosing everything it draws. Bound combines the magnetic field reach from FieldExtent with
 * each kind's own extent. KindDefaults fills a config node in BlackHoleSettings' schema with
 * per-kind starting values.
 */
using System;
using KSPVE.Pure.Config;

namespace KSPVE.Pure.Space
{
    public static class SpaceObjects
    {
        /// <summary>
        /// KindName indexes this array by the enum's integer value, so the order must follow
        /// SpaceObjectKind's values. Any value outside 0–7 throws IndexOutOfRangeException.
        /// </summary>
        public static readonly string[] KindNames = { "Black hole", "Neutron star", "Protoplanetary disk", "Debris disk", "Asteroid belt", "Nebula", "Comet", "Galaxy" };

        public const double NebulaShaderRadius = 10.0;
        /// <summary>
        /// FieldExtent uses FieldShellStart. FieldShellRatio and FieldShells are not read in this
        /// file.
        /// </summary>
        public const double FieldShellStart = 1.6, FieldShellRatio = 1.6;
        public const int FieldShells = 7;

        public static string KindName(SpaceObjectKind kind)
        {
            return KindNames[(int)kind];
        }

        public static bool BendsLight(SpaceObjectKind kind)
        {
            return kind == SpaceObjectKind.BlackHole || kind == SpaceObjectKind.NeutronStar;
        }

        /// <summary>Kinds that a body in front of them hides: disks and belts.</summary>
        public static bool BodyHidesObject(SpaceObjectKind kind)
        {
            return kind == SpaceObjectKind.ProtoplanetaryDisk || kind == SpaceObjectKind.DebrisDisk || kind == SpaceObjectKind.AsteroidBelt;
        }

        /// <summary><c>unitMeters</c>; zero or less means the kind's own figure — for a black hole the horizon, for a neutron star its surface.</summary>
        public static double UnitMeters(SpaceObjectKind kind, double configured, double bodyRadius, bool bodyIsShadow, double starRadius)
        {
            // A positive configured value wins for every kind.
            if (configured > 0.0) return configured;
            // Passing 0 defers the black hole's unit to BlackHoleSettings.HorizonMeters.
            if (kind == SpaceObjectKind.BlackHole) return BlackHoleSettings.HorizonMeters(0.0, bodyRadius, bodyIsShadow);
            // starRadius is in units, so the unit is the body radius divided by it. Example: a
            // 30000 m body with starRadius 3 gives 10000 m. The 1.01 floor keeps the unit below
            // the body radius.
            if (kind == SpaceObjectKind.NeutronStar) return bodyRadius / Math.Max(starRadius, 1.01);
            return bodyRadius;
        }

        /// <summary>The nebula and galaxy shaders hardcode a disk of radius <see cref="NebulaShaderRadius"/>, so their unit is scaled to the configured outer radius.</summary>
        public static double ShaderUnitMeters(SpaceObjectKind kind, double unitMeters, double diskOuter)
        {
            // Example: unitMeters 1 and diskOuter 1000 give 100, so the shader's radius of 10
            // spans 1000 units.
            return kind == SpaceObjectKind.Nebula || kind == SpaceObjectKind.Galaxy ? unitMeters * diskOuter / NebulaShaderRadius : unitMeters;
        }

        /// <summary>The outermost radius the magnetic field shells reach.</summary>
        public static double FieldExtent(double starRadius, double shells, double ratio)
        {
            // Shell count is rounded and floored at 1, and the outer shell gets 10% margin.
            // Example: starRadius 3, 7 shells, ratio 1.6 gives 3 · 1.6 · 1.6⁶ · 1.1 ≈ 88.6.
            return starRadius * FieldShellStart * Math.Pow(ratio, Math.Max(Math.Round(shells), 1.0) - 1.0) * 1.1;
        }

        /// <summary>Radius enclosing everything the object draws, field shells included.</summary>
        public static double Bound(SpaceObjectKind kind, double diskOuter, double diskThickness, double flaring, double edgeSoftness, double starRadius, double fieldLines, double fieldShells, double fieldShellRatio, double beams, double beamLength, double comaSize, double ionTail, double dustTail, double dustTailCurve)
        {
            // The field counts only when field lines are on and the star has a radius.
            double field = fieldLines > 0.0 && starRadius > 0.0 ? FieldExtent(starRadius, fieldShells, fieldShellRatio) : 0.0;
            return Math.Max(field, KindBound(kind, diskOuter, diskThickness, flaring, edgeSoftness, beams, beamLength, comaSize, ionTail, dustTail, dustTailCurve));
        }

        /// <summary>The kind's own extent, without the magnetosphere.</summary>
        private static double KindBound(SpaceObjectKind kind, double diskOuter, double diskThickness, double flaring, double edgeSoftness, double beams, double beamLength, double comaSize, double ionTail, double dustTail, double dustTailCurve)
        {
            switch (kind)
            {
                case SpaceObjectKind.NeutronStar:
                    // Beams extend the bound only when enabled, reaching 2.5 beam lengths.
                    return Math.Max(diskOuter * 1.25 + 8.0, beams > 0.0 ? 2.5 * beamLength : 0.0);
                case SpaceObjectKind.ProtoplanetaryDisk:
                case SpaceObjectKind.DebrisDisk:
                case SpaceObjectKind.AsteroidBelt:
                {
                    double fadeStart = 1.0 + 0.1 * edgeSoftness;
                    double halfHeight = 4.0 * diskThickness * fadeStart * Math.Pow(fadeStart, flaring);
                    // Treats the disk as a cylinder of radius diskOuter · fadeStart and
                    // half-height halfHeight times that, and returns the distance to its rim
                    // corner plus 0.1%. Example: the debris-disk defaults (215, 0.015, no flaring
                    // or softness) give about 215.6.
                    return diskOuter * fadeStart * Math.Sqrt(1.0 + halfHeight * halfHeight) + 0.001 * diskOuter;
                }
                case SpaceObjectKind.Nebula:
                    // Nebula and galaxy bounds are fixed in shader units, just beyond
                    // NebulaShaderRadius.
                    return 13.0;
                case SpaceObjectKind.Galaxy:
                    return 12.5;
                case SpaceObjectKind.Comet:
                    // Example: the comet defaults (ion 60, dust 35, curve 0.5, coma 2) give max(3
                    // · 87.5, 20) = 262.5.
                    return Math.Max(3.0 * Math.Max(ionTail, dustTail * (1.0 + 3.0 * dustTailCurve)), NebulaShaderRadius * comaSize);
                default:
                    // Reached by BlackHole, the only kind without its own case.
                    return diskOuter * 1.25 + 8.0;
            }
        }

        /// <summary>Default settings for a kind; a black hole gets an empty node and keeps the schema's own defaults.</summary>
        public static CfgNode KindDefaults(SpaceObjectKind kind)
        {
            // Every kind shares the black hole settings' node name, so these defaults are read
            // through that schema.
            var node = new CfgNode(BlackHoleSettings.Schema.NodeName);
            if (kind == SpaceObjectKind.BlackHole) return node;

            // Values are strings in config text form, matching what the schema parses.
            node.Add("diskDrag", "False").Add("diskLight", "0").Add("jets", "0").Add("pulsar", "False");

            switch (kind)
            {
                case SpaceObjectKind.NeutronStar:
                    node.Add("starRadius", "3").Add("diskInner", "18").Add("diskOuter", "70").Add("diskThickness", "0.08").Add("peakTemperature", "40000").Add("colorSaturation", "3.4").Add("brightness", "1").Add("surfaceTemperature", "1000000")
                        .Add("fieldLines", "1").Add("accretionColumns", "1").Add("beams", "1").Add("jetLength", "120").Add("beamPeriod", "4").Add("beamTilt", "25").Add("colorA", "0.55, 0.75, 1").Add("steps", "1000");
                    break;
                case SpaceObjectKind.ProtoplanetaryDisk:
                    node.Add("diskInner", "8").Add("diskOuter", "215").Add("diskThickness", "0.06").Add("flaring", "0.3").Add("rings", "6").Add("ringDepth", "0.97").Add("ringWidth", "0.02")
                        .Add("starGlow", "0.08").Add("dust", "0.2").Add("dustColor", "1, 0.55, 0.28").Add("outerDustColor", "1, 0.55, 0.28").Add("rocks", "0").Add("rotationSpeed", "0.01").Add("brightness", "1").Add("steps", "600");
                    break;
                case SpaceObjectKind.DebrisDisk:
                    node.Add("diskInner", "160").Add("diskOuter", "215").Add("diskThickness", "0.015").Add("flaring", "0").Add("rings", "0").Add("dust", "0.08")
                        .Add("dustColor", "1, 0.62, 0.38").Add("outerDustColor", "1, 0.62, 0.38").Add("rocks", "0.25").Add("rotationSpeed", "0.01").Add("brightness", "1").Add("steps", "600");
                    break;
                case SpaceObjectKind.AsteroidBelt:
                    node.Add("diskInner", "100").Add("diskOuter", "155").Add("diskThickness", "0.06").Add("flaring", "0").Add("rings", "0").Add("dust", "0.01")
                        .Add("dustColor", "1, 0.62, 0.38").Add("outerDustColor", "1, 0.62, 0.38").Add("rocks", "0.2").Add("rotationSpeed", "0.01").Add("brightness", "1").Add("steps", "600");
                    break;
                case SpaceObjectKind.Nebula:
                    node.Add("diskOuter", "1000").Add("dust", "1").Add("dustLanes", "1").Add("cloudScale", "1").Add("cloudWarp", "1").Add("filaments", "1.5")
                        .Add("colorA", "1, 0.25, 0.45").Add("colorB", "0.2, 0.75, 0.85").Add("rotationSpeed", "0").Add("brightness", "1").Add("steps", "300");
                    break;
                case SpaceObjectKind.Galaxy:
                    node.Add("horizonRadius", "9460730472580800").Add("diskOuter", "50000").Add("diskThickness", "0.03").Add("bulgeSize", "0.12").Add("bulgeBrightness", "2.5")
                        .Add("barLength", "0.15").Add("starClusters", "1").Add("spiralArms", "2").Add("spiralWinding", "4.5").Add("spiralStrength", "0.85").Add("dustLanes", "1").Add("clumps", "0.6").Add("cloudWarp", "0.1")
                        .Add("innerColor", "1, 0.82, 0.55").Add("outerColor", "1, 0.92, 0.82").Add("colorA", "0.55, 0.7, 1").Add("colorB", "1, 0.35, 0.55").Add("rotationSpeed", "0").Add("brightness", "1").Add("steps", "400");
                    break;
                case SpaceObjectKind.Comet:
                    node.Add("horizonRadius", "10000000").Add("activity", "1").Add("comaSize", "2").Add("ionTailLength", "60").Add("dustTailLength", "35").Add("dustTailCurve", "0.5").Add("dustTailWidth", "1")
                        .Add("colorA", "0.45, 0.65, 1").Add("colorB", "1, 0.92, 0.75").Add("comaColor", "0.6, 1, 0.75").Add("rotationSpeed", "0").Add("brightness", "1").Add("steps", "300");
                    break;
            }

            return node;
        }
    }
}
