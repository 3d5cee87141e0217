/*
 * Checks the engine-free building blocks one at a time: cfg text output, the safe-mode decision,
 * launch-option parsing, overlaying a user node on a shipped one, resolving typed settings against
 * a schema, JSON output, and two light calculations. The settings tests share one static schema,
 * "T", built once from four settings. Each of those tests resolves its own fresh node against the
 * schema, so no values carry over between tests. The other tests build their own inputs and
 * compare the result with literal text or with a numeric window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using KSPVE.Pure;
using KSPVE.Pure.ColorScience;
using KSPVE.Pure.Config;
using KSPVE.Pure.Lighting;
using KSPVE.Pure.Numerics;
using Xunit;

namespace KSPVE.Tests
{
    public class FoundationTests
    {
        [Fact]
        public void CfgWriterWritesTheGameCfgText()
        {
            var holes = new CfgNode("KSPVE_BLACKHOLES");
            // The node holds a repeated key, a value with a CR LF pair and an empty value. The
            // expected text shows that repeats are kept in order, that CR and LF each become one
            // space ("two  lines"), and that an empty value is written as "= " with nothing after
            // it.
            holes.AddChild(new CfgNode("KSPVE_BLACKHOLE").Add("body", "Kerbin").Add("body", "Mun").Add("note", "two\r\nlines").Add("texture", ""));
            // A child with no values still gets its own pair of braces, one tab deeper than its
            // parent.
            holes.AddChild(new CfgNode("KSPVE_PROCEDURAL"));
            string text = CfgWriter.Write(new List<CfgNode> { new CfgNode("KSPVE_SPACE").Add("blackHoles", "True"), holes });
            // Each level of nesting adds one tab, every line ends with a bare "\n", and top-level
            // nodes follow each other with no blank line between them.
            Assert.Equal(
                "KSPVE_SPACE\n{\n\tblackHoles = True\n}\n" +
                "KSPVE_BLACKHOLES\n{\n" +
                "\tKSPVE_BLACKHOLE\n\t{\n\t\tbody = Kerbin\n\t\tbody = Mun\n\t\tnote = two  lines\n\t\ttexture = \n\t}\n" +
                "\tKSPVE_PROCEDURAL\n\t{\n\t}\n" +
                "}\n", text);
        }

        [Fact]
        public void SafeModeDecision()
        {
            Assert.Equal(SafeModeReason.ForcedByLaunchOption, SafeModePolicy.Decide(true, false, 0));
            Assert.Equal(SafeModeReason.PreviousSessionCrashedWithErrors, SafeModePolicy.Decide(false, true, 3));
            // Safe mode after a crash needs both an unclean previous session and at least one
            // error. An unclean session with zero errors gives None, and so do errors from a
            // session that ended cleanly.
            Assert.Equal(SafeModeReason.None, SafeModePolicy.Decide(false, true, 0));
            Assert.Equal(SafeModeReason.None, SafeModePolicy.Decide(false, false, 5));
        }

        [Fact]
        public void LaunchOptionsAreReadInAnyCaseWithOneOrTwoDashes()
        {
            // The first argument is the executable and is ignored. "-kspve-safe-modes" has one
            // extra letter and does not set ForceSafeMode, so options must match whole, not as a
            // prefix.
            var o = LaunchOptions.Parse(new[] { "KSP.exe", "--kspve-selftest", "-KSPVE-DUMP-BODIES", "-kspve-safe-modes" });
            Assert.True(o.SelfTest);
            Assert.True(o.DumpBodies);
            Assert.False(o.ForceSafeMode);
            // A null argument array turns every option off instead of throwing.
            Assert.False(LaunchOptions.Parse(null).SelfTest);
        }

        [Fact]
        public void OverlayReplacesKeysAndDoesNotDoubleThemOnReoverlay()
        {
            var shipped = new CfgNode("N").Add("a", "1").Add("a", "2").Add("b", "1");
            var user = new CfgNode("N").Add("a", "3");
            var merged = CfgNode.Overlay(shipped, user);
            // Saved back as the user node and loaded again over the shipped one.
            var again = CfgNode.Overlay(shipped, merged);
            Assert.Equal(new[] { "b=1", "a=3" }, again.Values.Select(p => p.Key + "=" + p.Value));
            // The shipped node keeps its three values, so Overlay leaves its inputs unchanged.
            Assert.Equal(3, shipped.Values.Count);
            // Even an empty user node makes Overlay return a new node rather than the shipped one.
            Assert.NotSame(shipped, CfgNode.Overlay(shipped, new CfgNode("N")));
        }

        /// <summary>
        /// The schema name is the prefix of every issue path, as in "T/steps".
        /// </summary>
        private static readonly SettingsSchema Rules = new SettingsSchema("T");
        private static readonly IntSetting Steps = Rules.Add(new IntSetting("steps", 300, 1, 1000, ""));
        private static readonly ColorSetting Tint = Rules.Add(new ColorSetting("tint", new Double3(1, 0.5, 0.25), ""));
        private static readonly EnumSetting<LogLevel> Level = Rules.Add(new EnumSetting<LogLevel>("level", LogLevel.Info, ""));
        private static readonly BoolSetting On = Rules.Add(new BoolSetting("on", true, ""));

        [Fact]
        public void ResolveWithoutANodeGivesTheDefaults()
        {
            var issues = new List<ConfigIssue>();
            // A null node is accepted: every setting takes its default and no issue is recorded.
            var values = Rules.Resolve(null, issues);
            Assert.Equal(300, values.Get(Steps));
            Assert.Equal(new Double3(1, 0.5, 0.25), values.Get(Tint));
            Assert.Equal(LogLevel.Info, values.Get(Level));
            Assert.Empty(issues);
        }

        [Fact]
        public void ResolveTakesTheLastValueAndFallsBackOrClampsWithAWarning()
        {
            // "steps" appears twice, and only the last value, " 5000 ", counts: it is trimmed and
            // then clamped to the maximum of 1000. "1, 1" has only two numbers, so tint falls back
            // to its default. "error" matches LogLevel.Error regardless of case and raises no
            // issue. "yes" is rejected as a bool, so the default True is used.
            var node = new CfgNode("T").Add("steps", "5").Add("steps", " 5000 ").Add("tint", "1, 1").Add("level", "error").Add("on", "yes");
            var issues = new List<ConfigIssue>();
            var values = Rules.Resolve(node, issues);
            Assert.Equal(1000, values.Get(Steps));
            Assert.Equal(new Double3(1, 0.5, 0.25), values.Get(Tint));
            Assert.Equal(LogLevel.Error, values.Get(Level));
            Assert.True(values.Get(On));
            Assert.Equal(new[]
            {
                "Warning T/steps: '5000' is above the range; using 1000",
                "Warning T/tint: '1, 1' is not three numbers r, g, b; using 1, 0.5, 0.25",
                "Warning T/on: 'yes' is not True or False; using True",
            }, issues.Select(i => i.ToString()));
        }

        [Fact]
        public void ColorSettingWriteReadsBack()
        {
            var c = new Double3(0.1, 2, 1e-7);
            // The written text must carry enough digits for 0.1, 2 and 1e-7 to read back exactly
            // equal. A null issue list is also accepted by Resolve.
            Assert.Equal(c, Rules.Resolve(new CfgNode("T").Add("tint", ColorSetting.Write(c)), null).Get(Tint));
        }

        [Fact]
        public void JsonWriterWritesNonFiniteAsNullAndEscapes()
        {
            // The inner object is spliced in unchanged by RawValue. Parsing the whole text with
            // System.Text.Json therefore checks how the quote, backslash and newline were escaped.
            string inner = new JsonWriter().BeginObject().Property("e", "a \"q\"\\\n").EndObject().ToString();
            string text = new JsonWriter().BeginObject()
                .Property("nan", double.NaN).Property("inf", double.PositiveInfinity).Property("big", 1e30)
                .Property("n", 7).Property("s", (string)null).Property("ok", true)
                .Name("list").BeginArray().Value("x").RawValue(inner).EndArray().EndObject().ToString();
            // The parse succeeding at all shows the output is valid JSON, including the null
            // written for NaN and for infinity.
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            Assert.Equal(JsonValueKind.Null, root.GetProperty("nan").ValueKind);
            Assert.Equal(JsonValueKind.Null, root.GetProperty("inf").ValueKind);
            Assert.Equal(1e30, root.GetProperty("big").GetDouble());
            Assert.Equal("a \"q\"\\\n", root.GetProperty("list")[1].GetProperty("e").GetString());
        }

        [Fact]
        public void SunlightAtHomeIsInTheSelfTestWindow()
        {
            // The Sun's luminosity at 1 AU.
            double flux = Photometry.FluxAtDistance(3.828e26, 1.496e11);
            // Inverse square spread over a sphere: 3.828e26 / (4π × 1.496e11²) ≈ 3.828e26 /
            // 2.812e23 ≈ 1361 W/m², inside the window.
            Assert.InRange(flux, 1350, 1370);
            // At 93 lumens per watt, 1361 × 93 ≈ 126,600 lx, well inside the 50,000 to 200,000
            // window.
            Assert.InRange(Photometry.IlluminanceLux(flux, 93.0), 50000, 200000);
        }

        [Fact]
        public void BlackbodyColourRunsFromRedToWhiteToBlue()
        {
            // The locus passes just below the D65 white point, a little short of green.
            Rgb d65 = ColorTemperature.ToLinearRec709(6504);
            // At 6504 K both ratios to green stay within 0.95 to 1.1, so the colour is close to
            // white.
            Assert.InRange(d65.R / d65.G, 0.95, 1.1);
            Assert.InRange(d65.B / d65.G, 0.95, 1.1);
            Rgb warm = ColorTemperature.ToLinearRec709(3000);
            Assert.True(warm.R > warm.G && warm.G > warm.B);
            Rgb hot = ColorTemperature.ToLinearRec709(20000);
            Assert.True(hot.B > hot.R);
            // A temperature of 1 K, far below any real star, must still give finite channels
            // rather than NaN.
            Rgb cold = ColorTemperature.ToLinearRec709(1);
            Assert.False(double.IsNaN(cold.R + cold.G + cold.B));
        }
    }
}
