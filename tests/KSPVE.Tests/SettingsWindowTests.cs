/*
 * Drives the settings window through scripted host runs and checks the printed log and the
 * user.cfg left on disk. Each test makes a fresh HostRun and feeds it one script of key chords,
 * clicks, typed values, frame steps and show requests, then matches lines in the returned log. A
 * later Run on the same HostRun starts again over the same files. A show prints a Window KSPVE
 * block only while the window is open, so counting those lines counts the shows that found it
 * open.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace KSPVE.Tests
{
    /// <summary>The settings window as the host draws it: keys, clicks, typing and show.</summary>
    public class SettingsWindowTests
    {
        /// <summary>
        /// Each prefix runs up to a control's value in a show dump, so a test appends the value it
        /// expects; the newline after it keeps 3.5 from matching 3.55.
        /// </summary>
        private const string Brightness = "Label Brightness (all of them)\n  Slider = ";
        private const string Scale = "Label Render scale (lower = faster, above 1 supersampled)\n  Slider = ";
        private const string Orbits = "Toggle Orbit paths in the map (every body's next lap) = ";

        private static int Windows(string log) => Regex.Matches(log, "^Window KSPVE", RegexOptions.Multiline).Count;

        /// <summary>Opened, shown, closed by these commands: one window printed, the editor lock
        /// set while open and released on closing.</summary>
        private static void ClosesWithTheLock(string closing)
        {
            using var run = new HostRun();
            // The first show must see the window and the one after the closing commands must not,
            // giving exactly one; the lock lines must read set then removed and nothing more.
            string log = run.Run(HostRun.Open + "show\n" + closing + "\nshow");
            Assert.Equal(1, Windows(log));
            Assert.Equal(new[] { "set", "removed" },
                Regex.Matches(log, "Input lock KSPVE_SettingsWindow (set|removed)").Select(m => m.Groups[1].Value));
        }

        [Fact]
        public void CtrlAltVOpensAndClosesAndTheLockGoesWithIt() =>
            ClosesWithTheLock("frames 1\nkeys RightControl+RightAlt+V\nframes 1");

        [Fact]
        public void WindowShowsEverySectionAndTakesTypedValues()
        {
            using var run = new HostRun();
            string log = run.Run(HostRun.Open + "click Add a Asteroid belt round Sun\nframes 1\n"
                + "type Brightness (all of them) 3.5\nframes 1\ntype Render scale (lower = faster, above 1 supersampled) abc\nframes 1\nshow");
            Assert.Contains("Label <b>Space</b>\n  Toggle Black holes, neutron stars, disks, belts, nebulae & comets (1 configured) = on", log);
            Assert.Contains(Brightness + "3.5\n", log);
            // Text that does not parse leaves the slider at its earlier 0.5 while the field keeps
            // the typed text.
            Assert.Contains(Scale + "0.5\n  TextField = abc", log);
            Assert.Contains("Toggle Sun Asteroid belt (edited) = on\n  Toggle Drawn = on", log);
            Assert.Contains("Button Add a Asteroid belt round Sun", log);
            Assert.Contains("Toggle On = off", log);
            Assert.Contains(Orbits + "off", log);
            Assert.Contains("Label <b>Stars: prominences and loops</b>", log);
            Assert.Contains("Label <b>Particle structures:", log);
        }

        [Fact]
        public void SaveWritesUserCfgAndTheNextStartReadsItBack()
        {
            using var run = new HostRun();
            run.WriteUserCfg("KSPVE_OTHER\n{\n\tkeep = yes\n}\n");
            string log = run.Run(HostRun.Open + "type Brightness (all of them) 3.5\nframes 1\nclick Orbit paths in the map (every body's next lap)\n"
                + "frames 1\nclick Add\nframes 1\nclick Save\nframes 1\nshow");
            Assert.Contains("[KSPVE] Saved settings to " + run.Path(HostRun.UserCfg), log);
            Assert.Contains("Label Saved to GameData/KSPVE/PluginData/user.cfg", log);
            string cfg = File.ReadAllText(run.Path(HostRun.UserCfg));
            // Lines holding one bare word are the node names, so this pins which nodes are written
            // and that the node already in the file stays first.
            Assert.Equal(new[] { "KSPVE_OTHER", "KSPVE_SPACE", "KSPVE_BLACKHOLES", "KSPVE_STARS_USER", "KSPVE_STRUCTURES" },
                Regex.Matches(cfg, "^(\\w+)$", RegexOptions.Multiline).Select(m => m.Value).ToArray());
            Assert.Contains("keep = yes", cfg);

            // The same HostRun starts again over the written file: brightness 3.5, orbit paths on
            // and the structure from the Add click must come back.
            log = run.Run(HostRun.Open + "show");
            Assert.Contains(Brightness + "3.5\n", log);
            Assert.Contains(Orbits + "on", log);
            Assert.Contains("Toggle Particle structures (1 configured) = on", log);
        }

        [Fact]
        public void DefaultsRestoreSpaceAndFeatureSettingsUnsaved()
        {
            using var run = new HostRun();
            string log = run.Run(HostRun.Open + "type Brightness (all of them) 3.5\nframes 1\ntype Magnetic structures visibility 0.5\nframes 1\n"
                + "click Defaults\nframes 2\nshow");
            Assert.Contains(Brightness + "1\n", log);
            Assert.Contains("Label Magnetic structures visibility\n  Slider = 1\n", log);
            Assert.Contains("Label Defaults restored (not saved yet)", log);
            Assert.False(File.Exists(run.Path(HostRun.UserCfg)));
        }

        [Fact]
        public void ScreenshotHidesTheWindowForTheCapturedFrame()
        {
            using var run = new HostRun();
            string log = run.Run(HostRun.Open + "click Screenshot 2x\nframes 2\nshow\nframes 2\nshow");
            string shot = Assert.Single(Directory.GetFiles(run.Path("Screenshots")));
            Assert.Matches("KSPVE_\\d{8}_\\d{6}\\.png$", shot);
            // The capture's frame printed no window; the one two frames later did.
            Assert.Matches("Screenshot \\(2x\\) queued: " + Regex.Escape(shot) + "\nWindow KSPVE", log);
            Assert.Equal(1, Windows(log));
            Assert.Contains("Label Screenshot saved to the KSP Screenshots folder", log);
        }

        [Fact]
        public void CloseClosesAndReleasesTheLock() => ClosesWithTheLock("click Close\nframes 2");

        [Fact]
        public void OnlyAFreshVWithACtrlAndAnAltToggles()
        {
            using var run = new HostRun();
            // The two chords lacking a modifier come before HostRun.Open; one window over all
            // three shows is the count the test name needs.
            string log = run.Run("keys LeftControl+V\nframes 2\nshow\nkeys RightAlt+V\nframes 2\nshow\n"
                + HostRun.Open + "keys LeftControl+LeftAlt+V\nframes 1\nshow");
            Assert.Equal(1, Windows(log));
        }

        [Fact]
        public void TypedValuesAreHeldToTheirRangesAndNaNIsIgnored()
        {
            using var run = new HostRun();
            // NaN is typed last, after -2 was held to 0, so the check below shows NaN was ignored
            // rather than applied.
            string log = run.Run(HostRun.Open + "type Brightness (all of them) -2\nframes 1\ntype Render scale (lower = faster, above 1 supersampled) 9\nframes 1\n"
                + "type Brightness (all of them) NaN\nframes 1\nshow");
            Assert.Contains(Brightness + "0\n  TextField = NaN", log);
            // A held value rewrites the field, so 9 is shown as 4.00, while the ignored NaN stays
            // as typed.
            Assert.Contains(Scale + "4\n  TextField = 4.00", log);
        }

        [Fact]
        public void AFailedSaveSaysSo()
        {
            using var run = new HostRun();
            // A directory at the user.cfg path makes the write fail.
            Directory.CreateDirectory(run.Path(HostRun.UserCfg));
            string log = run.Run(HostRun.Open + "click Save\nframes 1\nshow");
            Assert.Contains("[KSPVE] Saving settings failed", log);
            Assert.Contains("Label Save failed; see KSP.log", log);
        }
    }
}
