/*
 * Runs the space objects two ways: inside the test process, with the game's static state filled in
 * by hand, and through the host as the game runs the plug-in. The in-process class builds a
 * temporary game folder with a shader bundle, a Sun, four planets and one vessel in its
 * constructor. Start writes configs before the database load and Engine.Create, and Dispose resets
 * every static it set. Those statics are process-wide, so its collection turns off parallel runs.
 * The host tests write objects.cfg into a HostRun, run a script and read the log and the saved
 * user.cfg.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using KSPVE.Core;
using KSPVE.Pure.Config;
using KSPVE.Pure.Numerics;
using KSPVE.Pure.Space;
using KSPVE.Space;
using UnityEngine;
using Xunit;

namespace KSPVE.Tests
{
    /// <summary>Run alone: the engine's features set process-wide state (the space weather
    /// source) that tests outside any collection read.</summary>
    [CollectionDefinition("Engine in process", DisableParallelization = true)]
    public class EngineInProcess { }

    /// <summary>
    /// Black holes and the other space objects in the plug-in started in-process: a star by its
    /// sun shader, four planets, a vessel in flight, the engine as the game creates it.
    /// </summary>
    [Collection("Engine in process")]
    public class SpaceObjectsTests : IDisposable
    {
        private readonly string _game = Directory.CreateTempSubdirectory("kspve-objects-").FullName;
        private readonly CelestialBody _sun, _kerbin;
        private readonly Vessel _ship;

        public SpaceObjectsTests()
        {
            // Whatever an earlier test left running in this process goes first.
            StandIn.Quit();
            FlightGlobals.Bodies.Clear();
            string shaders = Path.Combine(_game, "GameData", "KSPVE", "Shaders");
            Directory.CreateDirectory(shaders);
            File.WriteAllText(Path.Combine(shaders, "kspve.shaderbundle"), "Hidden/KSPVE/Space/BlackHole\n");
            // The root path points at the temporary folder, so GameData and the shader bundle are
            // found there.
            KSPUtil.ApplicationRootPath = _game;
            GameDatabase.Instance = new GameDatabase();
            _sun = Body("Sun", 261600000, 1.1723328e18, null, 0);
            // Marks the Sun as the star the engine recognises.
            _sun.scaledBody.AddComponent<SunShaderController>();
            Body("Eve", 700000, 8.17e12, _sun, 9.83e9);
            _kerbin = Body("Kerbin", 600000, 3.5316e12, _sun, 1.36e10);
            Body("Duna", 320000, 3.01e11, _sun, 2.07e10);
            Body("Jool", 6000000, 2.83e14, _sun, 6.88e10);
            FlightGlobals.fetch = new FlightGlobals();
            Planetarium.fetch = new Planetarium { Sun = _sun, Home = _kerbin };
            Planetarium.SetUniversalTime(0);
            HighLogic.LoadedScene = GameScenes.FLIGHT;
            // The vessel sits 5e6 m from Kerbin's centre on +X, about 8.33 Kerbin radii; its one
            // part's rigidbody is placed at the centre of mass, and the drag and light tests read
            // that body.
            _ship = new Vessel { vesselName = "Probe", mainBody = _kerbin, offset = new Vector3d(5e6, 0, 0) };
            _ship.parts.Add(new Part { rb = new GameObject("pod").AddComponent<Rigidbody>() });
            _ship.parts[0].rb.position = _ship.CoMD;
            FlightGlobals.ActiveVessel = _ship;
        }

        public void Dispose()
        {
            // Every static the constructor or engine set is reset, the definitions list included,
            // since the next test reuses them in this process.
            StandIn.Quit();
            FlightGlobals.Bodies.Clear();
            FlightGlobals.fetch = null;
            FlightGlobals.ActiveVessel = null;
            Planetarium.fetch = null;
            HighLogic.LoadedScene = GameScenes.MAINMENU;
            BlackHoles.Definitions.Clear();
            Directory.Delete(_game, true);
        }

        private static CelestialBody Body(string name, double radius, double mu, CelestialBody parent, double axis)
        {
            var body = new CelestialBody { bodyName = name, Radius = radius, gravParameter = mu, scaledBody = new GameObject(name) };
            if (parent != null) body.orbit = new Orbit { referenceBody = parent, semiMajorAxis = axis };
            FlightGlobals.Bodies.Add(body);
            return body;
        }

        /// <summary>The configs and the player's user.cfg in place, then the engine as the game starts it.</summary>
        private void Start(string configs, string user = null)
        {
            // The files must be on disk before GameDatabase.Load reads the folder and
            // Engine.Create starts the engine; user.cfg is written only when given.
            File.WriteAllText(Path.Combine(_game, "GameData", "objects.cfg"), configs);
            if (user != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Paths.UserConfigPath));
                File.WriteAllText(Paths.UserConfigPath, user);
            }
            GameDatabase.Instance.Load(Path.Combine(_game, "GameData"));
            Engine.Create();
        }

        [Fact]
        public void ObjectsLoadFromTheConfigsWithThePlayersEditsOnTheirBodyAndSlot()
        {
            // The config gives Kerbin a hole with inverted disk edges and a jets value that raises
            // an issue, a Kerbin nebula of brightness 5 and a comet with no body; the user file
            // edits slot 1 on Kerbin, adds a Duna comet, turns placement on and black holes off.
            Start("KSPVE_BLACKHOLE { body = Kerbin\n diskInner = 20\n diskOuter = 14\n jets = many }\n"
                + "KSPVE_BLACKHOLE { body = Kerbin\n kind = nebula\n brightness = 5 }\n"
                + "KSPVE_BLACKHOLE { kind = Comet }\nKSPVE_PROCEDURAL { seed = 7 }\nKSPVE_SPACE { blackHoleBrightness = 3 }\n",
                "KSPVE_BLACKHOLES {\n KSPVE_BLACKHOLE { body = Kerbin\n slot = 1\n brightness = 2 }\n"
                + " KSPVE_BLACKHOLE { body = Duna\n kind = Comet }\n KSPVE_PROCEDURAL { enabled = True }\n}\n"
                + "KSPVE_SPACE { blackHoles = False }\n");

            List<BlackHoleDefinition> defs = BlackHoles.Definitions;
            // The bodiless comet is not listed, and the second Kerbin object is titled by its kind
            // and slot #2.
            Assert.Equal(new[] { "Kerbin", "Kerbin Nebula #2", "Duna Comet" }, defs.Select(d => d.Title));
            // The inverted disk is held in its ranges as the window holds an edited one.
            Assert.Equal((20, 20.1), (defs[0].DiskInner, defs[0].DiskOuter));
            Assert.False(defs[0].Edited);
            // The nebula's own defaults under the node's keys, the player's edit on top.
            Assert.Equal((1000, 2, true), (defs[1].DiskOuter, defs[1].Brightness, defs[1].Edited));
            Assert.True(defs[2].AddedInGame);
            Assert.Contains(Engine.Instance.ConfigIssues, i => i.ToString().Contains("jets"));
            // The seed comes from the config and enabled from the user file, so both sources merge
            // into one set of rules.
            Assert.Equal((7, true), (BlackHoles.ProceduralRules.Get(ProceduralObjects.Seed), BlackHoles.ProceduralRules.Get(ProceduralObjects.Enabled)));
            // Brightness 3 from the config stays, while the user file's False turns black holes
            // off.
            Assert.Equal((3, false), (Engine.Instance.SpaceRender.BlackHoleBrightness, Engine.Instance.SpaceRender.BlackHoles));
        }

        /// <summary>
        /// Reads a private static light of DiskLight by reflection, null when the field holds none.
        /// </summary>
        private static Light Lit(string field) =>
            (Light)typeof(DiskLight).GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);

        [Fact]
        public void AVesselInADrawnDiskIsPushedByItsDragEachPhysicsStep()
        {
            Start("KSPVE_BLACKHOLE { body = Kerbin\n diskBuffeting = 0 }\n");
            BlackHoleDefinition hole = BlackHoles.Definitions[0];
            // The drag is worked out directly from the vessel's place at rest, a +Y axis, Kerbin's
            // μ, a 6e5 m horizon and the hole's disk values.
            DiskDragResult drag = DiskDrag.Compute(new Double3(5e6, 0, 0), Double3.Zero, Double3.UnitY, 1,
                _kerbin.gravParameter, 6e5, hole.DiskInner, hole.DiskOuter, hole.DiskThickness, hole.DiskDragTimescale, hole.DiskDragMaxAccel);

            StandIn.RunFrame();
            StandIn.RunFrame();
            // Two frames from rest leave a velocity of 2·a·fixedDeltaTime, so this recovers the
            // mean push, which must match the drag's Z with nothing along X.
            Vector3 pushed = _ship.parts[0].rb.velocity / (2 * Time.fixedDeltaTime);
            Assert.True(drag.Weight > 0.5);
            Assert.Equal((float)drag.Acceleration.Z, pushed.z, 2);
            Assert.Equal(0f, pushed.x, 2);
        }

        [Fact]
        public void TheActiveVesselNearABrightDiskGetsItsLightsFromTheDisk()
        {
            Start("KSPVE_BLACKHOLE { body = Kerbin\n peakTemperature = 4000\n diskLight = 2 }\n");
            StandIn.RunFrame();
            Light key = Lit("_key"), fill = Lit("_fill");
            // The key's expected intensity below is 2 × 1.6 × (6 / 8.333)² ≈ 3.2 × 0.518 ≈ 1.66.
            Assert.True(key.enabled && fill.enabled);
            // Within twice the inner edge (8.3 horizons out against 2 x 3) the key is at its full 2 x 1.6.
            Assert.Equal(2 * 1.6f * (float)Math.Pow(6 / 8.333, 2), key.intensity, 3);
            // A 4000 K disk is orange: red at its peak, little blue.
            Assert.Equal(1f, key.color.r);
            Assert.True(key.color.b < 0.5f * key.color.g);
            // The key points along +X, from the disk at Kerbin's centre out to the vessel.
            Assert.Equal(1f, key.transform.forward.x, 4);
        }

        [Fact]
        public void APulsarHasNoDiskToDragOrLightAVessel()
        {
            Start("KSPVE_BLACKHOLE { body = Kerbin\n pulsar = True }\n");
            StandIn.RunFrame();
            // A velocity still exactly zero means no drag was applied; the key light either never
            // existed or is off.
            Assert.Equal(Vector3.zero, _ship.parts[0].rb.velocity);
            Light key = Lit("_key");
            Assert.True(key == null || !key.enabled);
        }

        [Fact]
        public void PlacingAgainReplacesTheLastPlanAroundTheObjectsAlreadyThere()
        {
            // cometMaxRadius 400000 with cometMinEccentricity 0 leaves Duna, 320000 m, as the only
            // planet small enough for a comet.
            Start("KSPVE_BLACKHOLE { body = Sun\n kind = AsteroidBelt }\n"
                + "KSPVE_PROCEDURAL { enabled = True\n outerDiskChance = 1\n cometMaxRadius = 400000\n cometMinEccentricity = 0 }\n");
            BlackHoles.PlanProcedural();
            // The star is known by its sun shader; it has a belt already, so the plan adds the rest
            // in the slots after it.
            Assert.Equal(new[] { "Sun Asteroid belt", "Sun Debris disk #2", "Duna Comet" }, BlackHoles.Definitions.Select(d => d.Title));

            // With outer disks off, placing again drops the debris disk but keeps the configured
            // belt and the comet.
            BlackHoles.SetProceduralRule(ProceduralObjects.OuterDisks.Key, "False");
            BlackHoles.PlanProcedural();
            Assert.Equal(new[] { "Sun Asteroid belt", "Duna Comet" }, BlackHoles.Definitions.Select(d => d.Title));
        }

        [Fact]
        public void AKindChangeKeepsThePlaceAndMakesAPlacedObjectThePlayers()
        {
            // With a 1e28 kg floor, the Sun's μ over G is about 1.76e28 kg while Jool's is about
            // 4.2e24, so only the Sun qualifies.
            Start("KSPVE_BLACKHOLE { body = Kerbin\n findByMass = True\n minMass = 1e28 }\nKSPVE_PROCEDURAL { enabled = True }\n");
            BlackHoles.PlanProcedural();
            BlackHoles.ChangeKind(0, SpaceObjectKind.Nebula);
            Assert.Same(_sun, BlackHoles.Definitions[0].Body);
            // Saved, the place reads back as it was: found by mass, with its floor.
            BlackHoleDefinition saved = BlackHoleDefinition.From(BlackHoleSettings.ResolveWithKind(BlackHoles.UserNode().Children[0], new List<ConfigIssue>()));
            Assert.Equal((true, 1e28), (saved.FindByMass, saved.MinMass));

            // Index 1 is a placed object; changing its kind and removing it must leave only the
            // configured one.
            BlackHoles.ChangeKind(1, SpaceObjectKind.DebrisDisk);
            BlackHoles.Remove(1);
            Assert.Single(BlackHoles.Definitions);
        }
    }

    /// <summary>Space objects in the plug-in run by the host, as the game does.</summary>
    public class SpaceObjectsHostTests
    {
        private static HostRun Game(string configs)
        {
            var run = new HostRun();
            File.WriteAllText(run.Path("GameData/objects.cfg"), configs);
            return run;
        }

        [Fact]
        public void EachObjectIsDrawnOnTheScaledSpaceCameraUntilTheSpaceToggleIsOff()
        {
            using HostRun run = Game("KSPVE_BLACKHOLE { body = Kerbin\n diskOuter = 20 }\nKSPVE_BLACKHOLE { body = Jool\n kind = Nebula }\n");
            run.WriteUserCfg("KSPVE_BLACKHOLES { KSPVE_BLACKHOLE { body = Kerbin\n diskInner = 5 } }\n");
            // The click turns off the space-objects toggle, named with its configured count; draws
            // is asked before and after it.
            string[] log = run.Run("scene FLIGHT\n" + HostRun.Open + "draws\nclick Black holes, neutron stars, disks, belts, nebulae & comets (2 configured)\nframes 2\ndraws")
                .Split('\n');
            string[] drawn = log.Where(l => l.StartsWith("Camera ScaledSpace AfterForwardAlpha KSPVE Black Holes: DrawProcedural")).ToArray();
            // The hole first, then the nebula, then the two composited over the frame; nothing once
            // the toggle is off.
            Assert.Equal(3, drawn.Length);
            Assert.Contains("pass 0 Triangles 6x1 ", drawn[0]);
            // Kerbin's user edit, diskInner 5, goes over the config's diskOuter 20, while Jool's
            // nebula keeps its own 3 and 1000.
            Assert.Contains("_KSPVE_BHDisk=(5, 20, 0.12, 0.8)", drawn[0]);
            Assert.Contains("_KSPVE_BHDisk=(3, 1000, 0.12, 0.8)", drawn[1]);
            Assert.Contains("_KSPVE_ObjKind=(5, ", drawn[1]);
            Assert.Contains("pass 1 ", drawn[2]);
        }

        [Fact]
        public void ProceduralObjectsArePlacedByTheRulesAndAgainWhenTheyChange()
        {
            using HostRun run = Game("KSPVE_PROCEDURAL { enabled = True\n outerDiskChance = 1 }\n");
            string log = run.Run("scene FLIGHT\n" + HostRun.Open + "click Asteroid belts in the widest gap\nframes 20\nclick Place them again\nframes 1");
            // Both kinds are placed first; turning belts off and then Place them again each place
            // the debris disk alone, so that line appears twice.
            Assert.Contains("Procedural objects: 2 placed (Sun AsteroidBelt, Sun DebrisDisk).", log);
            Assert.Equal(2, log.Split("Procedural objects: 1 placed (Sun DebrisDisk).").Length - 1);
        }

        [Fact]
        public void ObjectsMadeInTheWindowAreSavedAndShownAtTheNextStart()
        {
            using HostRun run = Game("KSPVE_BLACKHOLE { body = Kerbin }\nKSPVE_PROCEDURAL { enabled = True }\n");
            string[] steps =
            {
                "click Kerbin", "click Neutron star", "click Reset Kerbin Neutron star to its config",
                "click Sun Asteroid belt (procedural)", "click Keep Sun Asteroid belt (save it, edit it)",
                "click >", "click >", "click Add a Asteroid belt round Kerbin", "click Nebula", "type Brightness 3",
                "click Add a Asteroid belt round Kerbin", "click Remove Kerbin Asteroid belt #3", "click Save",
            };
            // One frame apart, the steps change Kerbin's kind and reset it, keep the procedural
            // belt, add a Kerbin belt and make it a nebula of brightness 3, add and remove
            // another, then save.
            run.Run("scene FLIGHT\n" + HostRun.Open + string.Join("\nframes 1\n", steps) + "\nframes 1");
            // A further Run starts again, so the configured list it logs comes from the saved
            // file.
            Assert.Contains("configured: Kerbin, Sun Asteroid belt, Kerbin Nebula #2.", run.Run("frames 1"));
            string saved = File.ReadAllText(run.Path(HostRun.UserCfg));
            Assert.Contains("kind = Nebula", saved);
            Assert.Contains("brightness = 3", saved);
        }

        [Fact]
        public void RocksAreAroundAVesselInABeltAndOneThatSweepsIntoItDestroysIt()
        {
            using HostRun run = Game("KSPVE_BLACKHOLE { body = Sun\n kind = AsteroidBelt\n diskInner = 1.2\n diskOuter = 2\n"
                + " rockCollisions = AsDrawn\n rocks = 1\n solidRockSize = 1000\n rockSizeSpread = 0 }\n");
            // Moving with the rocks first, then at rest as they sweep by at 54 km/s.
            string log = run.Run("vessel Sun 400000000 0 0 0 0 -54000\nscene FLIGHT\nframes 2\ndraws\nvessel Sun 400000000 0 0\nframes 1");
            // The vessel is 4e8 m from the Sun, first moving at −54 km/s along Y with the rocks,
            // then at rest as they sweep past.
            string[] rocks = log.Split('\n').Where(l => l.StartsWith("MeshRenderer KSPVE rock at (")).ToArray();
            Assert.Equal(600, rocks.Length);
            // Each rock's X must lie within 1e4 m of the vessel's 4e8 m.
            Assert.All(rocks, r => Assert.InRange(double.Parse(r.Split('(', ',')[1], CultureInfo.InvariantCulture), 4e8 - 1e4, 4e8 + 1e4));
            // 54,137 m/s equals √(μ/r) for μ = 1.1723328e18 at 4e8 m, the circular speed of the
            // rocks against a vessel at rest.
            Assert.Single(log.Split('\n'), l => l.Contains("[KSPVE] Kerbal X hit a rock at 54,137 m/s (Sun's AsteroidBelt, rock radius 1,000 m)."));
            Assert.Contains("[Part] explode", log);
        }
    }
}
