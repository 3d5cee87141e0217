/*
 * Runs the whole plug-in under a scripted host through HostRun, each run in its own game
 * directory. Run feeds a script of commands (frames, scene, map, vessel, draws, show, quit) plus
 * optional launch options, and returns the log. Kill runs a script but leaves the session marker
 * behind, as a killed game would, and the safe-mode tests rely on that. Only the scene-context
 * test starts the host in this process, because the host and engine are one per process. For that
 * reason the class sits in a collection that never runs in parallel.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using KSPVE.Core;
using Xunit;

namespace KSPVE.Tests
{
    /// <summary>Run alone, after the parallel tests: the scene-context test starts the host in
    /// this process, and the plug-in's statics stay set after it.</summary>
    [CollectionDefinition("Host", DisableParallelization = true)]
    public class HostCollection { }

    /// <summary>The plug-in started and run by the host, as the game does.</summary>
    [Collection("Host")]
    public class HostTests
    {
        /// <summary>
        /// Both paths are relative to the run's root; run.Path turns them into real paths.
        /// </summary>
        private const string Marker = "GameData/KSPVE/PluginData/session.marker";
        private const string Bundle = "GameData/KSPVE/Shaders/kspve.shaderbundle";

        [Fact]
        public void EngineStartsOnceAtTheMainMenu()
        {
            using var run = new HostRun();
            // Returning to the main menu after the space centre must not start the engine a second
            // time, so "started" appears exactly once.
            string log = run.Run("frames 1\nscene SPACECENTER\nscene MAINMENU\nframes 1");
            Assert.Single(Regex.Matches(log, "started"));
            Assert.Contains("[KSPVE] KSPVE " + Engine.Version + " started (safe mode: None, self-test: False, shaders: True). Settings: Ctrl+Alt+V.", log);
            Assert.Contains("[KSPVE] Loaded 3 shaders", log);
            Assert.Contains("[KSPVE] Features: Stars, Structures", log);
        }

        [Fact]
        public void SettingsComeFromGameDataWithUserCfgOnTop()
        {
            using var run = new HostRun();
            // The shipped settings go into GameData and user.cfg is laid over them. The user's
            // brightness of 5 replaces the shipped 3, while orbitPaths, set only in the shipped
            // file, stays on. With minLogLevel at Warning the start line is absent from the log,
            // but the config warning is present.
            File.WriteAllText(run.Path("GameData/KSPVE/Settings.cfg"),
                "KSPVE_SETTINGS\n{\n minLogLevel = Warning\n}\nKSPVE_SPACE\n{\n orbitPaths = True\n blackHoleBrightness = 3\n}\n");
            run.WriteUserCfg("KSPVE_SETTINGS\n{\n enabled = maybe\n}\nKSPVE_SPACE\n{\n blackHoleBrightness = 5\n}\n");
            // "show" writes out the window's controls as text, including labels, slider values and
            // toggle states, which the assertions match.
            string log = run.Run(HostRun.Open + "show");
            Assert.Contains("[Warning] [KSPVE] Config Warning KSPVE_SETTINGS/enabled: 'maybe' is not True or False; using True", log);
            Assert.DoesNotContain("started", log);
            Assert.Contains("Label Brightness (all of them)\n  Slider = 5\n", log);
            Assert.Contains("Toggle Orbit paths in the map (every body's next lap) = on", log);
        }

        [Fact]
        public void SessionMarkerLastsWhileTheGameRuns()
        {
            using var run = new HostRun();
            // After one killed frame the marker still exists and holds "0", the error count for
            // that session.
            run.Kill("frames 1");
            Assert.Equal("0", File.ReadAllText(run.Path(Marker)));
            // Killed without errors: no safe mode.
            Assert.Contains("safe mode: None", run.Run("frames 1"));
            Assert.False(File.Exists(run.Path(Marker)));
        }

        [Fact]
        public void SafeModeAfterACrashWithErrorsOrWhenForced()
        {
            using var run = new HostRun();
            string shaders = File.ReadAllText(run.Path(Bundle));
            // An empty bundle makes the star shader go missing, and that error is counted in the
            // marker the killed session leaves behind.
            File.WriteAllText(run.Path(Bundle), "");
            Assert.Contains("Star shader missing", run.Kill("frames 1\nscene SPACECENTER\nframes 1"));
            // The shaders are restored before the next run, so the safe mode seen there can only
            // come from the marker.
            File.WriteAllText(run.Path(Bundle), shaders);
            string log = run.Run("scene FLIGHT\nframes 2\ndraws");
            Assert.Contains("safe mode: PreviousSessionCrashedWithErrors", log);
            // Safe mode draws nothing through DrawProcedural, even in flight.
            Assert.DoesNotContain("DrawProcedural", log);
            // The previous run ended cleanly and removed the marker, so this safe mode comes from
            // the launch option alone.
            Assert.Contains("safe mode: ForcedByLaunchOption", run.Run("quit", "-kspve-safe-mode"));
        }

        [Fact]
        public void DumpBodiesWritesARowABody()
        {
            using var run = new HostRun();
            run.Run("frames 1", "-kspve-dump-bodies");
            string[] rows = File.ReadAllLines(run.Path("GameData/KSPVE/PluginData/bodies.tsv"));
            // Eight rows: one header row plus the seven bodies the scene context also counts.
            Assert.Equal(8, rows.Length);
            Assert.Equal(16, rows[0].Split('\t').Length);
            // The Sun has no parent, so its second column is empty, and so are its orbit columns.
            Assert.StartsWith("Sun\t\t1.1723328E+18\t261600000\t\t\t\t\t\t\t\t", rows[1]);
            Assert.StartsWith("Kerbin\tSun\t3531600000000\t600000\t13599840256\t0\t0\t0\t0\t3.14\t0\t", rows.Single(r => r.StartsWith("Kerbin")));
        }

        /// <summary>In this process, to read the engine's context: the host and the engine are
        /// one per process, so this is the only test that starts the host here.</summary>
        [Fact]
        public void SceneContextFollowsTheGameEachFrame()
        {
            using var run = new HostRun();
            // Host.Start and Host.Command drive this process's single host, which makes
            // Engine.Instance readable afterwards.
            Host.Start(run.Game);
            Host.Command("scene FLIGHT");
            Host.Command("frames 1");
            // c is fetched once and read again after later commands, so the context object is
            // updated in place each frame.
            SceneContext c = Engine.Instance.Context;
            Assert.Equal((GameScenes.FLIGHT, ViewMode.Flight, "Kerbin", true, 7), (c.Scene, c.View, c.MainBodyName, c.InAtmosphere, c.Bodies.Count));
            Assert.Equal(70, c.AltitudeMeters, 0.5);
            Assert.Equal("Sun", c.Stars[0].Name);
            Assert.Equal(1360, c.Stars[0].FluxWattsPerM2, 1360 * 0.001);
            Assert.Equal(1360 * 93, c.Stars[0].IlluminanceLux, 1360 * 93 * 0.001);

            // The vessel is placed 620,000 m from Kerbin's centre. That is 20,000 m above the
            // 600,000 m radius listed in the body dump, and the jump counts as one origin shift in
            // that frame.
            Host.Command("vessel Kerbin 0 620000 0 0 680.6 0");
            Host.Command("frames 1");
            Assert.Equal((20000, 1), (c.AltitudeMeters, c.OriginShiftsThisFrame));

            Host.Command("map on");
            Host.Command("frames 1");
            // A frame in map view records no shift, so the count covers only the current frame.
            Assert.Equal((ViewMode.Map, 0), (c.View, c.OriginShiftsThisFrame));
            Host.Command("map off");
            // The camera mode is set directly on the host's CameraManager, and the next frame's
            // context reports Iva.
            CameraManager.Instance.currentCameraMode = CameraManager.CameraMode.IVA;
            Host.Command("frames 1");
            Assert.Equal(ViewMode.Iva, c.View);
        }
    }
}
