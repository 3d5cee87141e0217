/*
 * Runs the particle-structures feature and the orbit-path overlay inside the game harness.
 * Structures come from KSPVE_STRUCTURE nodes in GameData. Each node starts from its preset, or
 * from its kind's defaults, and the user config's entries are laid on top, matched by body and
 * slot. The resulting StructureWorld.Instances are regenerated, drawn on the scaled camera and
 * edited through the window. Each instance's FromConfig keeps the config values for resets, and
 * Edited and AddedInGame record what the user config changed. ResetFeature quits StandIn and
 * unloads StructureWorld, so every test starts from nothing. The orbit tests check that the
 * overlay's line mesh is drawn only in the map with its toggle on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using KSPVE.Core;
using KSPVE.Pure.Config;
using KSPVE.Pure.Space.Particles;
using KSPVE.Space;
using UnityEngine;
using Xunit;

namespace KSPVE.Tests
{
    /// <summary>Particle structures and orbit paths in the running game: config, drawing, the Structures section, orbit lines.</summary>
    [Collection("Game state")]
    public class StructuresFeatureTests : SmallSolarSystem
    {
        /// <summary>
        /// Kerbin's evaporating planet has 2000 particles and Duna's debris has 500. The draw tests
        /// expect six triangles per particle, so 2000 gives 12000.
        /// </summary>
        private const string Configs = "KSPVE_STRUCTURE\n{\n body = Kerbin\n kind = EvaporatingPlanet\n preset = Hot Jupiter evaporating\n count = 2000\n}\n"
            + "KSPVE_STRUCTURE\n{\n body = Duna\n kind = ImpactDebris\n count = 500\n}\n";

        protected override void ResetFeature()
        {
            // StandIn and StructureWorld are static, so both are cleared before each test.
            StandIn.Quit();
            StructureWorld.Load(null);
        }

        /// <summary>The configs under GameData and the player's user.cfg, read by the feature as Features.Create finds it.</summary>
        private List<ConfigIssue> Load(string configs, string user = "")
        {
            // The directory may not exist yet. An empty user string still writes a file, so no
            // user config from an earlier test leaks in.
            Directory.CreateDirectory(Path.GetDirectoryName(Paths.UserConfigPath));
            File.WriteAllText(Paths.UserConfigPath, user);
            return Load<StructuresFeature>(configs);
        }

        /// <summary>The structure draws of the host's output, one a structure a `draws`.</summary>
        private static string[] Draws(string log) =>
            Regex.Matches(log, "Camera ScaledSpace AfterForwardAlpha KSPVE Structures: DrawProcedural shader Hidden/KSPVE/Space/Structures .*").Select(m => m.Value).ToArray();

        /// <summary>
        /// Captures the value after "name=" lazily, up to the next " _" or the end, so values with
        /// spaces survive. In "_KSPVE_St_Particles=buffer 2000x48 _KSPVE_St_Look=…", the value for
        /// Particles is "buffer 2000x48".
        /// </summary>
        private static string Property(string draw, string name) => Regex.Match(draw, name + @"=(\S+( \S+)*?)( _|$)").Groups[1].Value;

        [Fact]
        public void ConfigLaysTheNodesKeysOverItsPresetAndTheUserCfgOnTopAndReportsBadValues()
        {
            // GameData has four nodes: Kerbin's Chthonian core preset with an override and a bad
            // brightness, Kerbin's lower-case synestia with an unknown preset, a RubblePile
            // without a body, and Duna's synestia preset. The user config disables the feature,
            // edits Kerbin slot 1, and adds two Mun structures.
            var issues = Load("KSPVE_STRUCTURE\n{\n body = Kerbin\n preset = Chthonian core\n coreDensity = 7000\n brightness = banana\n}\n"
                + "KSPVE_STRUCTURE\n{\n body = Kerbin\n kind = synestia\n preset = nosuch\n}\nKSPVE_STRUCTURE\n{\n kind = RubblePile\n}\n"
                + "KSPVE_STRUCTURE\n{\n body = Duna\n preset = Synestia (Lock and Stewart)\n}\n",
                "KSPVE_STRUCTURES\n{\n enabled = False\n KSPVE_STRUCTURE\n {\n body = Kerbin\n slot = 1\n kind = Synestia\n count = 123\n }\n"
                + " KSPVE_STRUCTURE\n {\n body = Mun\n kind = RubblePile\n }\n KSPVE_STRUCTURE\n {\n body = Mun\n kind = SuperPuff\n }\n}\n");

            List<StructureInstance> all = StructureWorld.Instances;
            // A preset without a kind of the node's own brings its kind.
            Assert.Equal(new[] { "Kerbin Evaporating planet", "Kerbin Synestia #2", "Duna Synestia", "Mun Rubble pile breaking apart" }, all.Select(i => i.Title));
            // atmosphereLeft and coreMassFraction come from the preset, coreDensity 7000 from the
            // node. No user entry matches slot 0, so it is not edited.
            Assert.Equal((0, 0.3, 7000, false), (all[0].Config.N("atmosphereLeft"), all[0].Config.N("coreMassFraction"), all[0].Config.N("coreDensity"), all[0].Edited));
            // The user's count of 123 replaces the config's 8000 in Config, while FromConfig keeps
            // 8000 for a reset. The "#2" title shows that slot 1 displays as number 2.
            Assert.Equal((123, 8000, true), (all[1].Config.N("count"), all[1].FromConfig.N("count"), all[1].Edited));
            // The Mun structure exists only in the user config, so it counts as added in game.
            // Only the first of the two Mun entries is listed.
            Assert.True(all[3].AddedInGame);
            Assert.False(StructureWorld.Enabled);
            // Only the unparsable brightness and the unknown preset warn. The lower-case kind and
            // the bodiless node raise nothing.
            Assert.Equal(new[] { "Warning KSPVE_STRUCTURE/brightness: 'banana' is not a number", "Warning KSPVE_STRUCTURE/preset: No preset called 'nosuch'; using the defaults" },
                issues.Select(i => i.ToString()));
        }

        [Fact]
        public void EachStructureIsDrawnOnTheScaledCameraWithItsParticlesAndRegeneratedAsTimePasses()
        {
            using var run = new HostRun();
            File.WriteAllText(run.Path("GameData/structures.cfg"), Configs);
            // Two structures and two draws commands give four draws, with the Kerbin draw first
            // each time.
            string[] draws = Draws(run.Run("scene TRACKSTATION\nframes 30\ndraws\nframes 30\ndraws"));

            Assert.Equal(4, draws.Length);
            Assert.Contains("Triangles 12000x1", draws[0]);
            Assert.StartsWith("(0.0010691672, 1, 2000, 0)", Property(draws[0], "_KSPVE_St_Look"));
            // The particle buffer holds one element per configured particle.
            Assert.Equal("buffer 2000x48", Property(draws[0], "_KSPVE_St_Particles"));
            // Duna's debris (radius 320 km) sits at its own scaled size; some blobs have fallen back.
            Assert.EndsWith(", 53.333332)", Property(draws[1], "_KSPVE_St_Center"));
            // At least one blob, and at most all 500 with six triangles each.
            Assert.InRange(int.Parse(Regex.Match(draws[1], @"Triangles (\d+)x1").Groups[1].Value), 6, 500 * 6);
            // Rebuilt at a later time: Kerbin has turned about the Sun.
            Assert.NotEqual(Property(draws[0], "_KSPVE_St_Sun"), Property(draws[2], "_KSPVE_St_Sun"));
        }

        [Fact]
        public void TheWindowEditsAddsRemovesResetsAndSavesStructuresForTheNextStart()
        {
            using var run = new HostRun();
            File.WriteAllText(run.Path("GameData/structures.cfg"), Configs);
            // In one session, add two Mun synestias, remove the second, open Kerbin's structure,
            // set its particles to 3000 and save.
            string first = run.Run("scene TRACKSTATION\n" + HostRun.Open + "type Body: Mun\nframes 1\nclick Synestia\nframes 1\nclick Add\nframes 1\nclick Add\nframes 1\n"
                + "click Remove Mun Synestia #2\nframes 1\nclick Kerbin Evaporating planet\nframes 1\nshow\n"
                + "type Particles 3000\nframes 1\nclick Save\nframes 1");
            Assert.Contains("Label Atmosphere left 100%; mass 5.291e+22 kg, radius 612 km, 13.6 million km from its star", first);
            Assert.Contains("Label Loss: energy-limited 9.151e+2 kg/s (Erkaev K 0.99); Roche overflow 0e+0 kg/s;", first);

            // The next session starts from the saved file, so the two edited structures are drawn
            // with the user's counts. It then resets Kerbin to its config, switches the whole
            // feature off and saves.
            string second = run.Run("scene TRACKSTATION\n" + HostRun.Open + "frames 20\ndraws\nshow\nclick Kerbin Evaporating planet (edited)\nframes 1\n"
                + "click Reset Kerbin Evaporating planet to its config\nframes 1\nclick Particle structures (3 configured)\nframes 1\nclick Save\nframes 1");
            Assert.Equal(new[] { "Kerbin Evaporating planet (edited)", "Duna Impact debris cloud", "Mun Synestia (edited)" },
                Regex.Matches(second, @"Toggle ((Kerbin|Duna|Mun) [^=]*?) = off").Select(m => m.Groups[1].Value));
            // 3000 is the user's Kerbin count and 500 Duna's config. 20000 is what the added Mun
            // synestia draws with, given no count of its own.
            Assert.Equal(new[] { "3000", "500", "20000" }, Draws(second).Select(d => Property(d, "_KSPVE_St_Particles").Split(' ', 'x')[1]));

            string saved = File.ReadAllText(run.Path(HostRun.UserCfg));
            Assert.Contains("body = Mun", saved);
            // After the reset Kerbin has no user entry left to save, while the added Mun structure
            // stays.
            Assert.DoesNotContain("body = Kerbin", saved);

            string third = run.Run("scene TRACKSTATION\n" + HostRun.Open + "frames 1\ndraws\nshow\nclick Defaults\nframes 1\nclick Save\nframes 1");
            Assert.Contains("Toggle Particle structures (3 configured) = off", third);
            // Saved as off, the third session draws nothing. Defaults is then clicked and saved.
            Assert.Empty(Draws(third));

            string fourth = run.Run(HostRun.Open + "show");
            // Defaults dropped the added Mun structure and Kerbin's edit and switched the feature
            // back on, leaving only the two configured structures.
            Assert.Contains("Toggle Particle structures (2 configured) = on", fourth);
            Assert.DoesNotContain("edited", fourth);
        }

        [Fact]
        public void OrbitPathsDrawEveryBodysNextLapOnThePlanetariumCameraOnlyInTheMapWithTheToggleOn()
        {
            using var run = new HostRun();
            // Four draws commands run: toggle on outside the map, in the map after 2000 frames,
            // with the map closed, and in the map with the toggle off again.
            string log = run.Run("scene FLIGHT\n" + HostRun.Open + "click Orbit paths in the map (every body's next lap)\nframes 2\ndraws\n"
                + "map on\nframes 2000\ndraws\nmap off\nframes 1\ndraws\nmap on\nclick Orbit paths in the map (every body's next lap)\nframes 2\ndraws");
            // Only draws of the line mesh on the scaled camera on layer 9 count.
            MatchCollection meshes = Regex.Matches(log, @"Camera ScaledSpace: DrawMesh  \((\d+) vertices, (\d+) Lines indices\) shader KSP/Particles/Additive layer 9");

            // Six bodies orbit in the stand-in's system: six lines, each of n points n - 1 segments.
            Match mesh = Assert.Single(meshes);
            // Line indices come in pairs, one pair per segment. A line of n points adds n vertices
            // and n - 1 segments, so vertices minus segments equals the number of lines, and six
            // lines leave a difference of 6.
            Assert.Equal(6, int.Parse(mesh.Groups[1].Value) - int.Parse(mesh.Groups[2].Value) / 2);
        }

        [Fact]
        public void AddedStructuresTakeTheSlotAfterTheBodysHighestAndOnlyTheyCanBeRemoved()
        {
            // The configured Kerbin structure has slot 0. The user adds a super-puff in slot 2.
            Load("KSPVE_STRUCTURE\n{\n body = Kerbin\n}\n", "KSPVE_STRUCTURES\n{\n KSPVE_STRUCTURE\n {\n body = Kerbin\n slot = 2\n kind = SuperPuff\n }\n}\n");
            StructureInstance configured = StructureWorld.Instances[0];

            // The highest Kerbin slot is 2, so the new one takes slot 3 and shows as "#4".
            StructureInstance added = StructureWorld.Add("Kerbin", StructureKind.RingingMoon);
            // The configured structure is not in the user config, and the next assertion shows it
            // still listed after Remove.
            StructureWorld.Remove(configured);
            // 0.7 comes from the defaults of the new structure's kind, since Add passes no config.
            Assert.Equal((3, 0.7), (added.Config.Slot, added.Config.N("moonDistanceRoche")));
            Assert.Equal(new[] { "Kerbin Evaporating planet", "Kerbin Super-puff planet #3", "Kerbin Moon torn into a ring #4" }, StructureWorld.Instances.Select(i => i.Title));
            StructureWorld.Remove(added);
            // Removing the added structure leaves only the slot-2 entry in the user node.
            Assert.Equal(new[] { "2" }, StructureWorld.UserNode().Children.Select(c => c.GetLast("slot")));
        }

        [Fact]
        public void TheContextLightsAStructureByTheStarAboveItsBodyOrItsNamedLightSource()
        {
            // Three structures: one on the Mun with its normal along x, one on the Mun lit by
            // Kerbin, and one on the Sun itself.
            Load("KSPVE_STRUCTURE\n{\n body = Mun\n normalX = 2\n normalY = 0\n}\nKSPVE_STRUCTURE\n{\n body = Mun\n lightSource = Kerbin\n}\n"
                + "KSPVE_STRUCTURE\n{\n body = Sun\n normalY = 0\n}\n");
            Planetarium.SetUniversalTime(1000);

            StructureContext mun = StructureWorld.ContextFor(StructureWorld.Instances[0], 1000);
            Vector3d fromSun = _mun.position - _sun.position;
            // The star's GM and the vector from the star to the body are taken at the requested
            // time.
            Assert.Equal((true, _sun.gravParameter, fromSun.x), (mun.HasStar, mun.StarMu, mun.BodyFromStar.X));
            // Kerbin's speed about the Sun, give or take the Mun's about Kerbin.
            Assert.InRange(mun.BodyVelocity.Length, 9285 - 543, 9285 + 543);
            // The normal (2, 0) comes out scaled to unit length as the axis (1, 0).
            Assert.Equal((1.0, 0.0), (mun.Axis.X, mun.Axis.Y));
            // A named light source takes the star's place, so the Mun structure lit by Kerbin uses
            // Kerbin's GM.
            Assert.Equal(_kerbin.gravParameter, StructureWorld.ContextFor(StructureWorld.Instances[1], 1000).StarMu);
            StructureContext sun = StructureWorld.ContextFor(StructureWorld.Instances[2], 1000);
            // A structure on the Sun has no star above its body.
            Assert.Equal((false, 1.0), (sun.HasStar, sun.Axis.Y));
        }

        [Fact]
        public void StructuresRebuildWhenTimeMovesOrTheyAreEditedAndAreDrawnOnlyWhenAllowed()
        {
            Load("KSPVE_STRUCTURE\n{\n body = Kerbin\n count = 100\n}\n");
            // The renderer attaches to a camera named like the scaled camera, so this object
            // stands in the scene for it.
            var camera = new GameObject("Camera ScaledSpace").AddComponent<Camera>();
            var feature = Features.Get<StructuresFeature>();
            StructureInstance kerbin = StructureWorld.Instances[0];
            Planetarium.SetUniversalTime(10);

            // The first update generates the set at the current time, 10, with the configured 100
            // particles, and enables the renderer because the argument is true.
            feature.Update(true);
            Assert.Equal((10.0, 100), (kerbin.GeneratedUt, kerbin.Set.Count));
            Assert.True(camera.GetComponent<StructureRenderer>().enabled);
            Planetarium.SetUniversalTime(20);
            feature.Update(true);
            // Time alone has moved ten seconds within the same update, and the set is not
            // regenerated.
            Assert.Equal(10.0, kerbin.GeneratedUt);
            // Changed forces a rebuild on the next update, even with false, which only disables
            // drawing.
            kerbin.Changed();
            feature.Update(false);
            Assert.Equal(20.0, kerbin.GeneratedUt);
            Assert.False(camera.GetComponent<StructureRenderer>().enabled);
            // A paused game never rebuilds, however long it waits.
            for (int i = 0; i < 30; i++) StandIn.RunFrame();
            // Emptying the set shows whether the next update regenerates it. It stays empty
            // because the time has not moved.
            kerbin.Set.Clear();
            feature.Update(true);
            Assert.Equal(0, kerbin.Set.Count);
        }

        [Fact]
        public void OrbitLinesRunAlongEachBodysOrbitAboutItsParentInScaledSpace()
        {
            // Kerbin and the Mun need orbit drivers before the overlay can draw their orbits.
            _kerbin.orbitDriver = new OrbitDriver();
            _mun.orbitDriver = new OrbitDriver();
            Planetarium.SetUniversalTime(0);
            MapView.MapIsEnabled = true;
            PlanetariumCamera.Camera = new GameObject("Camera ScaledSpace").AddComponent<Camera>();
            try
            {
                // Polls every 10 ms, up to about five seconds, until the overlay's mesh has been
                // drawn.
                for (int i = 0; i < 500 && !StandIn.Draws.Any(d => d.Contains("DrawMesh")); i++)
                {
                    System.Threading.Thread.Sleep(10);
                    OrbitPathOverlay.Update(true);
                }
                // The overlay keeps its mesh in a private static field, read here by reflection.
                var mesh = (Mesh)typeof(OrbitPathOverlay).GetField("_mesh", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
                Vector3 kerbin = (Vector3)ScaledSpace.LocalToScaledSpace(_kerbin.position);
                // Each point lies on the Mun's orbit about Kerbin (1) or on Kerbin's about the Sun (0).
                int[] about = mesh.vertices.Select(v => Math.Abs((v - kerbin).magnitude / 2000f - 1) < 0.05f ? 1 : Math.Abs(v.magnitude / 2266667f - 1) < 0.01f ? 0 : 2).ToArray();
                // Both orbits are present, and no vertex lies off them.
                Assert.Equal(new[] { 0, 1 }, about.Distinct().OrderBy(a => a));
                StandIn.Draws.Clear();
                // With false the overlay draws nothing.
                OrbitPathOverlay.Update(false);
                Assert.Empty(StandIn.Draws);
            }
            finally
            {
                // Map mode and the planetarium camera are global, so both are restored even if an
                // assertion fails.
                MapView.MapIsEnabled = false;
                PlanetariumCamera.Camera = null;
            }
        }
    }
}
