/*
 * Engine is the one persistent KSPVE component. Create adds it to a GameObject that is kept across
 * scene loads. Its Awake parses launch options, resolves settings and decides safe mode from the
 * previous session's marker, then loads shaders, black holes and features, logging each failure
 * and carrying on. Every physics step drives the drag and rock drivers and the features, and every
 * LateUpdate refreshes the frame of reference, rebuilds the shared SceneContext, then updates
 * space rendering and the features with RenderingAllowed. On quit it shuts the features down and
 * ends the session marker, and OnDestroy unhooks the marker from Log and disposes the frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using KSPVE.Dev;
using KSPVE.Pure;
using KSPVE.Pure.Config;
using KSPVE.Pure.Space;
using KSPVE.Space;
using KSPVE.UI;
using UnityEngine;
using Object = UnityEngine.Object;

namespace KSPVE.Core {
    public sealed class Engine : MonoBehaviour {
        /// <summary>
        /// Collects the issues from core settings, space-render settings, black holes and features
        /// in one list; only LoadSettings clears it, and that runs first in Awake.
        /// </summary>
        private readonly List<ConfigIssue> _configIssues = new List<ConfigIssue>();
        private SessionMarker _marker;
        /// <summary>
        /// Pre-incremented before each Fill, so the first context gets frame index 1; it still
        /// advances when Fill throws.
        /// </summary>
        private long _frameIndex;
        /// <summary>
        /// Limits a context builder that throws every frame to one log entry per session.
        /// </summary>
        private bool _contextErrorLogged;
        private SettingsWindow _window;

        public static Engine Instance { get; private set; }
        public static string Version { get { return typeof(Engine).Assembly.GetName().Version.ToString(); } }

        public LaunchOptions Options { get; private set; }
        public SettingsValues Settings { get; private set; }
        public IReadOnlyList<ConfigIssue> ConfigIssues { get { return _configIssues; } }
        public SafeModeReason SafeMode { get; private set; }
        public SceneContext Context { get; } = new SceneContext();
        public SpaceRenderSettings SpaceRender { get; } = new SpaceRenderSettings();
        public FrameOfReference Frame { get; private set; }

        // One definition of whether KSPVE renders this frame, shared by the space rendering
        // and the features.
        public bool RenderingAllowed {
            get {
                // All three must hold: for example, with the shader bundle failed, Enabled true
                // and no safe mode, nothing renders.
                return SafeMode == SafeModeReason.None
                       && Settings.Get(CoreSettings.Enabled)
                       && ShaderLibrary.Loaded;
            }
        }

        internal static void Create() {
            // Awake of the added component sets Instance, so any later Create finds the engine and
            // returns.
            if (Instance != null) return;
            GameObject go = new GameObject("KSPVE.Engine");
            // Keeps the engine, its settings and its marker alive across every scene change.
            Object.DontDestroyOnLoad(go);
            go.AddComponent<Engine>();
        }

        private void Awake() {
            Instance = this;
            Options = LaunchOptions.Parse(Environment.GetCommandLineArgs());
            LoadSettings();
            _marker = new SessionMarker(Paths.SessionMarkerPath);
            // Decided before BeginSession, so it reflects the previous run's unclean exit and
            // error count, not this run's.
            SafeMode = SafeModePolicy.Decide(
                Options.ForceSafeMode, _marker.PreviousSessionUnclean, _marker.PreviousSessionErrorCount);
            _marker.BeginSession();
            // Every Error or Exception logged from here on reaches the marker; OnDestroy removes
            // this handler.
            Log.ErrorLogged += _marker.RecordError;

            Frame = new FrameOfReference();
            try {
                // A failure is logged and startup continues; RenderingAllowed reads
                // ShaderLibrary.Loaded on every call.
                ShaderLibrary.Load();
            } catch (Exception ex) {
                Log.Exception("Loading the shader bundle failed; KSPVE rendering stays off", ex);
            }
            try {
                BlackHoles.Load(_configIssues);
            } catch (Exception ex) {
                Log.Exception("Reading KSPVE_BLACKHOLE nodes failed; black holes are off", ex);
            }
            // Not wrapped because Features.Create catches failures per feature; config issues from
            // the features land in the same list.
            Features.Create(_configIssues);

            _window = gameObject.AddComponent<SettingsWindow>();
            if (Options.SelfTest) gameObject.AddComponent<SelfTestRunner>();
            Log.Info("KSPVE " + Version + " started"
                     + " (safe mode: " + SafeMode
                     + ", self-test: " + Options.SelfTest
                     + ", shaders: " + ShaderLibrary.Loaded + "). Settings: Ctrl+Alt+V.");
        }

        private void FixedUpdate() {
            DiskDragDriver.FixedUpdate();
            SolidRockDriver.FixedUpdate();
            Features.FixedUpdate();
        }

        private void LateUpdate() {
            BodyDump.TryWrite(Options);
            // Must run before Fill so the context sees the shifts counted since the previous
            // frame.
            Frame.BeginFrame();
            try {
                SceneContextBuilder.Fill(Context, ++_frameIndex, Frame);
            } catch (Exception ex) {
                if (!_contextErrorLogged) { _contextErrorLogged = true; Log.Exception("Building the scene context failed (logged once)", ex); }
            }
            // One block covers all three: if black holes throw, the disk light and orbit overlay
            // are skipped that frame, and this message is logged each time.
            try {
                BlackHoles.Update(SpaceRender, RenderingAllowed);
                DiskLight.Update(RenderingAllowed && SpaceRender.BlackHoles);
                // Unlike RenderingAllowed, the orbit overlay does not require loaded shaders.
                OrbitPathOverlay.Update(
                    SafeMode == SafeModeReason.None && Settings.Get(CoreSettings.Enabled)
                    && SpaceRender.OrbitPaths);
            } catch (Exception ex) {
                Log.Exception("Updating space rendering failed", ex);
            }
            // Outside the try because Features guards each feature itself.
            Features.Update(RenderingAllowed);
        }

        // Reads the core and space-render settings; every config issue is logged as a warning.
        private void LoadSettings() {
            _configIssues.Clear();
            CfgNode coreNode = null;
            CfgNode spaceRenderNode = null;
            // If either read throws, the unread node stays null and still goes to Resolve,
            // matching the message that defaults are used.
            try {
                coreNode = KspConfig.LoadMerged(CoreSettings.Schema.NodeName);
                spaceRenderNode = KspConfig.LoadMerged(SpaceRenderSettings.Schema.NodeName);
            } catch (Exception ex) {
                Log.Exception("Reading KSPVE config failed; using defaults", ex);
            }
            Settings = CoreSettings.Schema.Resolve(coreNode, _configIssues);
            SpaceRender.Apply(SpaceRenderSettings.Schema.Resolve(spaceRenderNode, _configIssues));
            // Set after resolving, so the config warnings below already follow the configured
            // level.
            Log.MinLevel = Settings.Get(CoreSettings.MinLogLevel);
            foreach (ConfigIssue issue in _configIssues) Log.Warning("Config " + issue);
        }

        private void OnApplicationQuit() {
            // Features shut down before the marker ends the session.
            Features.Shutdown();
            if (_marker != null) _marker.EndSession();
        }

        private void OnDestroy() {
            if (_marker != null) Log.ErrorLogged -= _marker.RecordError;
            if (Frame != null) Frame.Dispose();
            // Clears the static only while it still points at this instance.
            if (Instance == this) Instance = null;
        }

        // Written to user.cfg only (see KspConfig.SaveUserNodes): the space-render settings,
        // the black holes and every feature's user node.
        internal bool SaveUserSettings() {
            try {
                // Space render first, then black holes, then the features' non-null nodes; each
                // replaces its same-named node in user.cfg.
                List<CfgNode> nodes = new List<CfgNode> { SpaceRender.ToCfg(), BlackHoles.UserNode() };
                nodes.AddRange(Features.UserNodes());
                KspConfig.SaveUserNodes(nodes);
                Log.Info("Saved settings to " + Paths.UserConfigPath);
                return true;
            } catch (Exception ex) {
                Log.Exception("Saving settings failed", ex);
                return false;
            }
        }

        internal void TakeScreenshot(int superSize) {
            // Runs as a coroutine on the engine so the capture can span several frames.
            StartCoroutine(CaptureScreenshot(superSize));
        }

        // Hides the settings window around the capture and shows it again two frames later.
        private System.Collections.IEnumerator CaptureScreenshot(int superSize) {
            _window.HiddenForScreenshot = true;
            // Lets a frame render with the window hidden before the capture.
            yield return null; // one pre-capture frame
            string dir = Path.Combine(Paths.KspRoot, "Screenshots");
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "KSPVE_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".png");
            // Unity writes the file at the end of the frame; superSize multiplies the resolution,
            // so 2 on a 1920x1080 screen gives 3840x2160.
            ScreenCapture.CaptureScreenshot(file, superSize);
            Log.Info("Screenshot (" + superSize + "x) queued: " + file);
            // Two more frames pass so the queued capture is written before the window shows again.
            yield return null;
            yield return null;
            _window.HiddenForScreenshot = false;
        }
    }
}
