/*
 * Runs one scripted pass through the game scenes as a coroutine and records a JSON report. Start
 * opens the top object and a stages array, appends a snapshot at MAINMENU, SPACECENTER and FLIGHT,
 * saves three screenshots in flight and checks the flight context. Update enforces an overall
 * timeout, and OnLogMessage collects KSPVE-related errors from Unity's log for the whole run.
 * Every path ends in Finish, which closes the open arrays, writes the report through a temporary
 * file and quits; the stages array must still be open when Finish runs.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using KSPVE.Core;
using KSPVE.Pure;
using KSPVE.Pure.Config;
using UnityEngine;
using JsonWriter = KSPVE.Pure.JsonWriter;

namespace KSPVE.Dev {
    /// <summary>
    /// Headless end-to-end check for the self-test launch option: from the main menu, load the
    /// benchmark save, launch a stock craft into flight, capture screenshots, and write a JSON
    /// report to PluginData/selftest/report.json before quitting.
    /// </summary>
    internal sealed class SelfTestRunner : MonoBehaviour {
        private const string BenchSaveFolder = "KSPVE_Bench";
        private const string CraftRelativePath = "Ships/VAB/Kerbal X.craft";
        private const string FlagUrl = "Squad/Flags/default";
        private const string LaunchSite = "LaunchPad";
        /// <summary>
        /// Measured in unscaled real time from Start, across all stages together.
        /// </summary>
        private const float TimeoutSeconds = 900f;
        /// <summary>
        /// Errors past this count are dropped, though a single recorded error already fails the
        /// run.
        /// </summary>
        private const int MaxRecordedErrors = 50;

        /// <summary>
        /// One object built over the whole run; Start leaves it and its stages array open for
        /// CaptureStage and Finish.
        /// </summary>
        private readonly JsonWriter _json = new JsonWriter();
        private readonly List<string> _failures = new List<string>();
        private readonly List<string> _kspveErrors = new List<string>();
        private readonly List<string> _screenshots = new List<string>();
        private float _startTime;
        /// <summary>
        /// Names the current step so the timeout failure says where the run stalled.
        /// </summary>
        private string _stage = "starting";
        private bool _finished;

        /// <summary>
        /// Subscribed in Awake, before Start, so errors from the first frames count too; Finish
        /// unsubscribes.
        /// </summary>
        private void Awake() { Application.logMessageReceived += OnLogMessage; }

        private IEnumerator Start() {
            _startTime = Time.realtimeSinceStartup;
            // Already set, since Engine adds this component in its own Awake after assigning
            // Instance.
            Engine engine = Engine.Instance;
            _json.BeginObject()
                .Property("kspveVersion", Engine.Version)
                .Property("unityVersion", Application.unityVersion)
                .Property("graphicsDevice", SystemInfo.graphicsDeviceVersion)
                .Property("gpu", SystemInfo.graphicsDeviceName)
                .Property("supportsComputeShaders", SystemInfo.supportsComputeShaders)
                .Property("supportsAsyncGPUReadback", SystemInfo.supportsAsyncGPUReadback)
                .Property("safeMode", engine.SafeMode.ToString());
            _json.Name("configIssues").BeginArray();
            foreach (ConfigIssue issue in engine.ConfigIssues) _json.Value(issue.ToString());
            _json.EndArray();
            // Left open: each CaptureStage appends one raw object, and Finish closes the array.
            _json.Name("stages").BeginArray();

            _stage = "settling in MAINMENU";
            yield return WaitFrames(120);
            CaptureStage("MAINMENU");

            _stage = "loading benchmark save";
            // A missing or unloadable save ends the run at once, with a failure in the report.
            if (!LoadBenchSave()) { Finish(); yield break; }

            // The loop below polls once per frame; only the timeout ends a wait that never
            // completes.
            _stage = "waiting for SPACECENTER";
            while (HighLogic.LoadedScene != GameScenes.SPACECENTER) yield return null;
            yield return WaitFrames(240);
            CaptureStage("SPACECENTER");

            _stage = "launching craft";
            if (!LaunchCraft()) { Finish(); yield break; }

            _stage = "waiting for FLIGHT";
            while (HighLogic.LoadedScene != GameScenes.FLIGHT
                   || !FlightGlobals.ready
                   || FlightGlobals.ActiveVessel == null) yield return null;

            _stage = "settling in FLIGHT";
            // The number of settle frames comes from the core settings.
            yield return WaitFrames(engine.Settings.Get(CoreSettings.SelfTestFlightFrames));
            if (!ShaderLibrary.Loaded) _failures.Add("shader bundle did not load");

            _stage = "capturing stock screenshot";
            yield return WaitFrames(60);
            // Yielding the nested enumerator waits until the screenshot is saved or has failed.
            yield return CaptureScreenshot("flight-stock");

            _stage = "capturing KSPVE screenshot";
            yield return WaitFrames(120);
            yield return CaptureScreenshot("flight-kspve");

            _stage = "capturing experimental screenshot";
            yield return WaitFrames(120);
            yield return CaptureScreenshot("flight-experimental");

            // Taken after the screenshots, so its elapsed time includes them.
            CaptureStage("FLIGHT");
            CheckFlightContext(engine.Context);
            Finish();
        }

        private void Update() {
            // For example, at 900.5 s elapsed and not yet finished, a timeout failure is added and
            // Finish ends the run.
            if (_finished || Time.realtimeSinceStartup - _startTime <= TimeoutSeconds) return;
            _failures.Add("timed out after " + TimeoutSeconds.ToString("F0", CultureInfo.InvariantCulture) + "s while " + _stage);
            Finish();
        }

        private static IEnumerator WaitFrames(int frames) {
            for (int i = 0; i < frames; i++) yield return null;
        }

        private IEnumerator CaptureScreenshot(string name) {
            yield return new WaitForEndOfFrame(); // a full composited frame, UI included
            Texture2D texture = null;
            try {
                // Called after WaitForEndOfFrame, the point where Unity allows reading the
                // finished frame into a texture.
                texture = ScreenCapture.CaptureScreenshotAsTexture();
                string path = Path.Combine(Path.GetDirectoryName(Paths.SelfTestReportPath), name + ".jpg");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // JPEG at quality 92, written next to report.json.
                File.WriteAllBytes(path, texture.EncodeToJPG(92));
                _screenshots.Add(path);
                Log.Info("Self-test screenshot " + path);
            } catch (System.Exception ex) {
                _failures.Add("screenshot " + name + " failed: " + ex.GetType().Name + ": " + ex.Message);
            } finally {
                // Frees the texture even when encoding or writing throws.
                if (texture != null) Destroy(texture);
            }
        }

        private bool LoadBenchSave() {
            string persistentFile = Path.Combine(Path.Combine(Paths.SavesDir, BenchSaveFolder), "persistent.sfs");
            if (!File.Exists(persistentFile)) {
                _failures.Add("benchmark save missing: " + persistentFile + " (tools/selftest.ps1 creates it)");
                return false;
            }
            Game game = GamePersistence.LoadGame("persistent", BenchSaveFolder, true, false);
            if (game == null) {
                _failures.Add("GamePersistence.LoadGame returned null for " + BenchSaveFolder);
                return false;
            }
            HighLogic.SaveFolder = BenchSaveFolder;
            HighLogic.CurrentGame = game;
            game.startScene = GameScenes.SPACECENTER; // then the flight request below switches scenes
            game.Start();
            return true;
        }

        private bool LaunchCraft() {
            // The craft is read from the game root, not from the loaded save.
            string path = Path.Combine(Paths.KspRoot, CraftRelativePath);
            if (!File.Exists(path)) {
                _failures.Add("stock craft missing: " + path);
                return false;
            }
            ConfigNode craft = ConfigNode.Load(path);
            VesselCrewManifest manifest = VesselCrewManifest.FromConfigNode(craft);
            // Only requests the scene change; Start waits for it to complete.
            FlightDriver.StartWithNewLaunch(path, FlagUrl, LaunchSite, manifest);
            return true;
        }

        private void CaptureStage(string label) {
            string captured;
            try {
                // A separate writer, so a throw partway through cannot leave a half-written object
                // in _json; the fallback records the label and the exception instead.
                JsonWriter j = new JsonWriter();
                j.BeginObject()
                    .Property("stage", label)
                    .Property("elapsedSeconds", Time.realtimeSinceStartup - _startTime);
                j.Name("census");
                HookCensus.Write(j, label);
                j.Name("sceneContext");
                SceneContextJson.Write(j, Engine.Instance.Context);
                j.EndObject();
                captured = j.ToString();
            } catch (System.Exception ex) {
                _failures.Add("capturing stage " + label + " threw " + ex.GetType().Name + ": " + ex.Message);
                captured = new JsonWriter().BeginObject().Property("stage", label).Property("error", ex.ToString()).EndObject().ToString();
            }
            // Inserted as-is into the open stages array.
            _json.RawValue(captured);
            Log.Info("Self-test captured stage " + label);
        }

        private void CheckFlightContext(SceneContext ctx) {
            if (ctx.Scene != GameScenes.FLIGHT) _failures.Add("scene context reports scene " + ctx.Scene + " in flight");
            if (ctx.View != ViewMode.Flight) _failures.Add("scene context reports view " + ctx.View + " on the launch pad");
            // Null when the planetarium is not available, in which case any non-null main body
            // name fails the check.
            string home = Planetarium.fetch != null && Planetarium.fetch.Home != null
                ? Planetarium.fetch.Home.bodyName : null;
            if (ctx.MainBodyName != home) _failures.Add("main body is '" + ctx.MainBodyName + "', expected home body '" + home + "'");
            if (!ctx.InAtmosphere) _failures.Add("vessel on the launch pad is not reported in atmosphere");
            if (ctx.Stars.Count == 0) {
                _failures.Add("no stars in scene context");
            } else {
                double lux = ctx.Stars[0].IlluminanceLux;
                // Written as a negated range so NaN fails too: 100000 passes, while NaN makes both
                // comparisons false.
                if (!(lux > 50_000d && lux < 200_000d))
                    _failures.Add("home-star illuminance " + lux + " lux is outside 50k-200k");
            }
            if (ctx.Bodies.Count == 0) _failures.Add("no bodies in scene context");
        }

        private void OnLogMessage(string condition, string stackTrace, LogType type) {
            if (type != LogType.Error && type != LogType.Exception) return;
            // Counts an error when the message carries the KSPVE prefix or the stack trace passes
            // through a KSPVE namespace.
            bool kspveScoped = (condition != null && condition.Contains("[KSPVE]"))
                               || (stackTrace != null && stackTrace.Contains("KSPVE."));
            if (kspveScoped && _kspveErrors.Count < MaxRecordedErrors) _kspveErrors.Add(condition);
        }

        private void Finish() {
            // Both the coroutine and the timeout in Update can reach here; only the first call
            // writes the report.
            if (_finished) return;
            _finished = true;
            // Stops Start so it cannot append stages after the arrays close.
            StopAllCoroutines();
            Application.logMessageReceived -= OnLogMessage;
            // Closes the stages array opened in Start.
            _json.EndArray();
            _json.Name("screenshots").BeginArray();
            foreach (string s in _screenshots) _json.Value(s);
            _json.EndArray();
            _json.Name("kspveErrors").BeginArray();
            foreach (string e in _kspveErrors) _json.Value(e);
            _json.EndArray();
            _json.Name("failures").BeginArray();
            foreach (string f in _failures) _json.Value(f);
            _json.EndArray();
            // The run passes only with no recorded failure and no KSPVE error.
            _json.Property("passed", _failures.Count == 0 && _kspveErrors.Count == 0);
            _json.EndObject();

            string report = Paths.SelfTestReportPath;
            Directory.CreateDirectory(Path.GetDirectoryName(report));
            // Writing a temporary file and then moving it means report.json, when present, holds
            // the full text; the old report is deleted first because File.Move does not overwrite.
            string tmpFile = report + ".tmp";
            File.WriteAllText(tmpFile, _json.ToString());
            if (File.Exists(report)) File.Delete(report);
            File.Move(tmpFile, report);
            Log.Info("Self-test finished; report written to " + report);
            // The report is already on disk when the application is asked to quit.
            Application.Quit();
        }
    }
}
