/*
 * Runs the Stars feature inside the game harness. It checks how config files and DEFAULT and STAR
 * nodes merge into StarWorld profiles, and what the host's log shows the renderer drawing in each
 * view. It also covers the space weather reported at the home planet and the settings section that
 * launches, clears, saves and resets. StarWorld, StarSettings and SpaceWeather are static, so
 * ResetFeature returns them to a known state before each test. The HostRun tests drive a scripted
 * session and read its output, and a second Run on the same HostRun sees the user config that the
 * first one saved.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using KSPVE.Core;
using KSPVE.Pure.Config;
using KSPVE.Pure.Numerics;
using KSPVE.Pure.SpaceWeather;
using KSPVE.Pure.Stars;
using KSPVE.Stars;
using Xunit;

namespace KSPVE.Tests
{
    /// <summary>The Stars feature in the running game: config, drawing, space weather, the settings section.</summary>
    [Collection("Game state")]
    public class StarsFeatureTests : SmallSolarSystem
    {
        /// <summary>
        /// Launching and then waiting thirty frames, so the test CME is in the star's list before
        /// the next draws or show command.
        /// </summary>
        private const string Launch = "click Launch a CME now (towards Kerbin)\nframes 30\n";

        /// <summary>
        /// Clears the loaded star config, puts the reference distance back to one AU in metres and
        /// drops the global wind source, so no test inherits another's profiles or winds.
        /// </summary>
        protected override void ResetFeature()
        {
            StarWorld.Load(null);
            StarWorld.SetReference(1.495978707e11);
            SpaceWeather.Source = null;
        }

        /// <summary>
        /// The base class's loader specialised to the Stars feature, returning the issues it
        /// reports.
        /// </summary>
        private List<ConfigIssue> Load(params string[] configs) => Load<StarsFeature>(configs);

        /// <summary>The star draws of the host's output, one a `draws`.</summary>
        private static string[] StarDraws(string log) =>
            Regex.Matches(log, "KSPVE Stars: DrawProcedural.*").Select(m => m.Value).ToArray();

        [Fact]
        public void ConfigLaysDefaultThenStarOverTheBuiltInProfileAndReportsAStarWithoutBody()
        {
            // The two files merge. The Sun's temperature comes from the first and its seed from
            // the second, and DEFAULT keys from both (activity 2, drag 3e-11) reach the Sun's
            // profile. The STAR without a body is the one error.
            var issues = Load("KSPVE_STARS\n{\n view = Euv\n DEFAULT { activity = 2 }\n STAR { temperature = 1 }\n STAR\n {\n body = Sun\n temperature = 6000\n }\n}\n",
                "KSPVE_STARS\n{\n DEFAULT { drag = 3e-11 }\n STAR\n {\n body = Sun\n seed = 42\n }\n}\n");

            // Assert.Single also proves that nothing else, such as the bodiless STAR's
            // temperature, raised an issue.
            Assert.Equal("Error KSPVE_STARS/STAR: a STAR needs a body", Assert.Single(issues).ToString());
            StarProfile p = StarWorld.Entry(_sun).Profile;
            Assert.Equal((6000, 2, 3e-11, 42UL), (p.Temperature, p.Activity, p.Drag, p.Seed));
            // A top-level view key sets the global view setting, not a per-star value.
            Assert.Equal(StarView.Euv, StarSettings.View);
        }

        [Fact]
        public void EnabledStarsSeenByTheScaledCameraAreDrawnInTheChosenViewWithTheVeilWhenCovered()
        {
            using var run = new HostRun();
            // Three draws commands run: after the launch in the default view, after switching to
            // Extreme UV with the vessel behind Kerbin, and after clicking Prominences and loops.
            // Only two star draws appear in all.
            string[] draws = StarDraws(run.Run("scene FLIGHT\n" + HostRun.Open + Launch + "draws\nclick Extreme UV\nvessel Kerbin -700000 0 0\nframes 2\ndraws\n"
                + "click Prominences and loops\nframes 2\ndraws"));
            Assert.Equal(2, draws.Length);
            // H-alpha; loops (opacity 0.6) and the test CME's eruption arch (0.8); the disc in full view.
            Assert.Contains("_KSPVE_StarLook=(5772, 1, 1, 1)", draws[0]);
            // In full view the veil is a small positive number, against exactly 1 when the planet
            // covers the disc.
            Assert.Matches("_KSPVE_StarEclipseVeil=0\\.000\\d+ ", draws[0]);
            Assert.Contains("_KSPVE_StarStrD=[(0.8, ", draws[0]);
            Assert.Contains("(0.6, 0, ", draws[0]);
            // Extreme UV from Kerbin's night side: the planet covers the disc, the corona shows whole.
            Assert.Contains("_KSPVE_StarLook=(5772, 1, 2, 1)", draws[1]);
            Assert.Contains("_KSPVE_StarEclipseVeil=1 ", draws[1]);
            // While covered, an occluder entry appears in the draw's occluder array.
            Assert.Contains("_KSPVE_StarOcc=[(116.5, 0, 0, 100) ", draws[1]);

            // With the safe-mode flag the feature draws no star at all.
            Assert.Empty(StarDraws(run.Run("scene FLIGHT\nframes 2\ndraws", "-kspve-safe-mode")));
        }

        [Fact]
        public void SpaceWeatherNearTheHomePlanetIsItsStarsWindScaledToTheHomeOrbit()
        {
            using var run = new HostRun();
            // DEFAULT sets the wind speed in m/s, so 500000 shows as 500 km/s.
            File.WriteAllText(run.Path("GameData/Stars.cfg"), "KSPVE_STARS\n{\n DEFAULT\n {\n windSpeed = 500000\n }\n}\n");
            // The vessel is at the Mun, whose space weather comes from its star's wind.
            string log = run.Run("scene FLIGHT\nvessel Mun 0 300000 0\n" + HostRun.Open + "show");
            // The star's wind (the quiet fallback blows at 400 km/s), with the quiet density and field
            // of the reference distance there: Kerbin's orbit, not 1 AU (where 0.09 AU gives 600 /cm3).
            Assert.Contains("Solar wind at Mun (0.09 AU): 500 km/s, 5.0 /cm3, B 5.0 nT (north +0.0 nT), particles x1", log);
        }

        [Fact]
        public void StarsSectionSetsTheLookReadsTheStarLaunchesAndClearsATestCmeSavesAndResets()
        {
            using var run = new HostRun();
            // A configured visibility of 3, which Defaults restores later while the saved user
            // value is 2.
            File.WriteAllText(run.Path("GameData/Stars.cfg"), "KSPVE_STARS\n{\n visibility = 3\n}\n");
            // Each show prints the window, and splitting on its title leaves one block per show,
            // the first after the launch and the second after clearing.
            string[] shows = run.Run("scene FLIGHT\n" + HostRun.Open + "click Extreme UV\ntype Magnetic structures visibility 2\nframes 1\n" + Launch
                + "show\nclick Clear test CMEs\nframes 30\nshow\nclick Save\nframes 1").Split("Window KSPVE").Skip(1).ToArray();
            Assert.Matches(@"Label Sun: 5772 K, cycle \d+ at \d+% \([a-z ]+\) of 11 years, activity \d\.\d\d\n", shows[0]);
            Assert.Matches(@"Label \d+ active regions, \d+ flares in the last day \(biggest [ABCMX]\d+\.\d\)\n", shows[0]);
            // "Test launch" and 1500 km/s are the source name and launch speed of the CME that the
            // Launch button injects.
            Assert.Matches(@"Label CME heading for Kerbin: Test launch launched 0 min ago at 1500 km/s, 70 deg wide, arrives in 2 h \d+ min \(1\d\d\d km/s at the shock; expected storm: G\d\)\n", shows[0]);
            // Once the test CME is cleared, nothing else is reported heading for Kerbin within the
            // thirty-day horizon.
            Assert.Contains("Label No CME on its way to Kerbin within 30 days.", shows[1]);
            // Save writes the star settings as a KSPVE_STARS_USER node in the user config.
            Assert.Contains("KSPVE_STARS_USER", File.ReadAllText(run.Path(HostRun.UserCfg)));

            // The second run starts from the saved Extreme UV view and visibility 2. Defaults
            // brings back the H-alpha view and the configured visibility 3.
            shows = run.Run(HostRun.Open + "show\nclick Defaults\nframes 2\nshow").Split("Window KSPVE").Skip(1).ToArray();
            Assert.Contains("[Extreme UV]\n  Label <i>An extreme-ultraviolet telescope's view (17.1 nm, shown in gold): hot loops appear in gold.</i>\n"
                + "  Label Magnetic structures visibility\n  Slider = 2\n", shows[0]);
            Assert.Contains("[H-alpha telescope] | Extreme UV\n", shows[1]);
            Assert.Contains("Label Magnetic structures visibility\n  Slider = 3\n", shows[1]);
        }
        [Fact]
        public void EachStarGetsAnEntrySeededFromItsNameUnlessConfigured()
        {
            // A second star with a negative body rotation period. Its STAR node sets the rotation
            // in days, which overrides the period.
            var kerbol = new CelestialBody { bodyName = "Kerbol", isStar = true, rotates = true, rotationPeriod = -50000 };
            FlightGlobals.Bodies.Add(kerbol);
            // Only Kerbol has a STAR node; the Sun gets an entry with no node of its own.
            Load("KSPVE_STARS\n{\n STAR\n {\n body = Kerbol\n rotationPeriodDays = 10\n }\n}\n");
            StarProfile sun = StarWorld.Entry(_sun).Profile, other = StarWorld.Entry(kerbol).Profile;
            // Kerbin is not a star, so it gets no entry.
            Assert.Null(StarWorld.Entry(_kerbin));
            // The seeds are derived from the star names, so the two stars differ.
            Assert.NotEqual(sun.Seed, other.Seed);
            // Without a STAR node the phase comes from the name too; a STAR keeps the default's.
            Assert.Equal((0.509, 432000.0), (sun.CyclePhase, sun.EquatorialRotationPeriod));
            Assert.Equal((0.0, 864000.0), (other.CyclePhase, other.EquatorialRotationPeriod));

            // Reloading with no configs gives the Sun the same seed, so the seed derived from the
            // name is stable across loads.
            Load();
            Assert.Equal(sun.Seed, StarWorld.Entry(_sun).Profile.Seed);
        }

        [Fact]
        public void SettingsKeepWhatDoesNotParseClampNegativesAndComeBackFromTheirNode()
        {
            StarSettings.Reset();
            // Of the two view values the result is Euv. Visibility -2 is clamped to 0, the
            // unparsable loop size keeps its default 2.5, and enabled 0 reads as false.
            StarSettings.Read(new CfgNode("KSPVE_STARS").Add("view", "h alpha").Add("view", "euv").Add("visibility", "-2").Add("loopSize", "big").Add("enabled", "0"));
            // A second Read with values that don't parse (telescope, maybe) leaves the earlier
            // view and the default prominences unchanged.
            StarSettings.Read(new CfgNode("KSPVE_STARS").Add("view", "telescope").Add("prominences", "maybe"));
            Assert.Equal((StarView.Euv, 0.0, 2.5, false, true),
                (StarSettings.View, StarSettings.Visibility, StarSettings.LoopSize, StarSettings.Enabled, StarSettings.Prominences));

            StarSettings.LoopSize = 1.25;
            // ToNode, then Reset and Read, must restore view, loop size and enabled, so the node
            // round-trips the settings.
            CfgNode saved = StarSettings.ToNode();
            StarSettings.Reset();
            StarSettings.Read(saved);
            Assert.Equal((StarView.Euv, 1.25, false), (StarSettings.View, StarSettings.LoopSize, StarSettings.Enabled));
        }

        [Fact]
        public void ReferenceIsTheHomeOrbitRoundItsStarAndRebuildsTheWinds()
        {
            // Loading with no configs and asking for the Sun's entry creates it before the
            // reference changes.
            Load();
            StarWorld.Entry(_sun);
            StarWorld.SetReference(2e10);
            Planetarium.fetch.Home = _mun;
            // With the Mun as home, the reference becomes the radius of its planet's orbit round
            // the star, 1.36e10 m. The later calls with 1e6 and NaN leave it there.
            StarWorld.UpdateReference();
            StarWorld.SetReference(1e6);
            StarWorld.SetReference(double.NaN);
            Assert.Equal(1.36e10, SpaceWeather.ReferenceDistance);
            // 5e6 per cubic metre is the 5 /cm3 that the Mun test reports at this same distance.
            Assert.Equal(5e6, SpaceWeather.At("Sun", new Double3(1.36e10, 0, 0), 0).Density, 1.0);
        }

        [Fact]
        public void StarOfABodyIsTheNearestStarAboveAndItsFramePutsThePoleOnY()
        {
            var kerbol = new CelestialBody { bodyName = "Kerbol", isStar = true };
            // The Mun's chain of parents leads up to the Sun. A body orbiting Kerbol gets Kerbol,
            // and a body with no parent falls back to the Sun.
            Assert.Same(_sun, StarWorld.StarOf(_mun));
            Assert.Same(kerbol, StarWorld.StarOf(Orbiting("Eeloo", kerbol, 1e11)));
            Assert.Same(_sun, StarWorld.StarOf(new CelestialBody { bodyName = "Rogue" }));

            _sun.RotationAxis = Vector3d.forward;
            // With the rotation axis along Unity's forward, a point five units along z maps to
            // five units along model y, the pole.
            Assert.Equal(new Double3(0, 5, 0), StarWorld.ToModel(_sun, new Vector3d(0, 0, 5)));
            Double3 east = StarWorld.ToModel(_sun, Vector3d.up);
            _sun.rotationPeriod = -_sun.rotationPeriod;
            // Reversing the sign of the rotation period flips the east direction in the model
            // frame.
            Assert.Equal(-east, StarWorld.ToModel(_sun, Vector3d.up));
        }

        [Fact]
        public void AStarClaimedByABlackHoleOrNeutronStarOrSwitchedOffIsNotDrawnOneWithABeltIs()
        {
            using var run = new HostRun();
            // Every call overwrites the same claim file before a fresh session, so each claim is
            // tested on its own.
            string Draws(string config)
            {
                File.WriteAllText(run.Path("GameData/Claim.cfg"), config);
                return run.Run("scene FLIGHT\nframes 2\ndraws");
            }
            Assert.Empty(StarDraws(Draws("KSPVE_BLACKHOLE\n{\n body = Sun\n kind = BlackHole\n}\n")));
            Assert.Empty(StarDraws(Draws("KSPVE_BLACKHOLE\n{\n body = Sun\n kind = NeutronStar\n}\n")));
            Assert.Empty(StarDraws(Draws("KSPVE_STARS\n{\n STAR\n {\n body = Sun\n enabled = False\n }\n}\n")));
            // An asteroid belt claim on the Sun still lets the star be drawn once.
            Assert.Single(StarDraws(Draws("KSPVE_BLACKHOLE\n{\n body = Sun\n kind = AsteroidBelt\n}\n")));
        }
    }
}
