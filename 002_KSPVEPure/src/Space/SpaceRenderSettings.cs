/*
 * Holds the global on/off, brightness, render scale and orbit-path flag for space objects. Apply
 * loads them from values parsed against the static schema, and ToCfg writes them back under the
 * same keys.
 */
using System.Globalization;
using KSPVE.Pure.Config;

namespace KSPVE.Pure.Space
{
    public sealed class SpaceRenderSettings
    {
        public static readonly SettingsSchema Schema = BuildSchema();
        /// <summary>
        /// Set by BuildSchema while Schema initialises. An initializer added to these fields would
        /// run after it, in textual order, and reset them.
        /// </summary>
        private static BoolSetting BlackHolesSetting, OrbitPathsSetting;
        private static DoubleSetting BrightnessSetting, ResolutionSetting;

        public bool BlackHoles = true;
        public double BlackHoleBrightness = 1.0;
        public double BlackHoleResolution = 0.5;
        public bool OrbitPaths;

        private static SettingsSchema BuildSchema()
        {
            var schema = new SettingsSchema("KSPVE_SPACE");
            BlackHolesSetting = schema.Add(new BoolSetting("blackHoles", true, "Draw configured space objects."));
            BrightnessSetting = schema.Add(new DoubleSetting("blackHoleBrightness", 1, 0, 20, "Brightness of space objects."));
            ResolutionSetting = schema.Add(new DoubleSetting("blackHoleResolution", 0.5, 0.05, 4, "Render scale for space objects."));
            OrbitPathsSetting = schema.Add(new BoolSetting("orbitPaths", false, "Draw orbit paths on the map."));
            return schema;
        }

        public void Apply(SettingsValues values)
        {
            BlackHoles = values.Get(BlackHolesSetting);
            BlackHoleBrightness = values.Get(BrightnessSetting);
            BlackHoleResolution = values.Get(ResolutionSetting);
            OrbitPaths = values.Get(OrbitPathsSetting);
        }

        public CfgNode ToCfg()
        {
            var node = new CfgNode(Schema.NodeName);
            node.Add("blackHoles", BlackHoles ? "True" : "False");
            // "R" with the invariant culture writes a value that parses back exactly, with '.' as
            // the decimal separator in any locale.
            node.Add("blackHoleBrightness", BlackHoleBrightness.ToString("R", CultureInfo.InvariantCulture));
            node.Add("blackHoleResolution", BlackHoleResolution.ToString("R", CultureInfo.InvariantCulture));
            node.Add("orbitPaths", OrbitPaths ? "True" : "False");
            return node;
        }
    }
}
