/*
 * Draws a Unity IMGUI window, toggled with Ctrl+Alt+V, that edits the engine's space-render
 * settings, every space object in BlackHoles.Definitions and the rules for procedurally placed
 * objects. Update flips visibility, OnGUI hosts the window with Draw as its callback, and Draw
 * lists the objects with only the one at _openHole expanded. The expanded object goes to a
 * per-kind drawer that writes straight into its BlackHoleDefinition, then DrawPlacement.
 * GUI.changed is cleared before those controls and read after them, to mark the object Edited and
 * call KeepPhysical. Procedural rules are written only through BlackHoles.SetProceduralRule, and
 * the stream pad keeps static stroke state from frame to frame.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using KSPVE.Core;
using KSPVE.Pure.Config;
using KSPVE.Pure.Numerics;
using KSPVE.Pure.Space;
using KSPVE.Space;
using UnityEngine;

namespace KSPVE.UI
{
    // The settings window (ctrl+alt+V). "Save" writes PluginData/user.cfg.
    internal sealed class SettingsWindow : MonoBehaviour
    {
        /// <summary>
        /// Names this window's lock in InputLockManager. The same string must be used to set the
        /// lock and to remove it, or the lock stays on.
        /// </summary>
        private const string LockId = "KSPVE_SettingsWindow";
        /// <summary>
        /// GUILayout.Window receives this id every frame, and Unity uses it to match the window
        /// from one frame to the next.
        /// </summary>
        private const int WindowId = 1263751254;        // arbitrary, unique
        /// <summary>
        /// Position and size, fed back from GUILayout.Window each frame so a drag persists. The
        /// height also sizes the scroll view (height minus 110) and the width sizes the inner
        /// column (width minus 44).
        /// </summary>
        private Rect _rect = new Rect(120f, 120f, 700f, 760f);
        /// <summary>
        /// Flipped by Ctrl+Alt+V in Update and cleared by the Close button.
        /// </summary>
        private bool _visible;
        /// <summary>
        /// Hides the window while set without touching _visible, so the window comes back as it was
        /// once this is cleared.
        /// </summary>
        private bool _hiddenForScreenshot;
        /// <summary>
        /// Scroll offset, carried from frame to frame by BeginScrollView.
        /// </summary>
        private Vector2 _scroll;
        /// <summary>
        /// One-line message shown under the buttons; the label is skipped while this is empty.
        /// </summary>
        private string _status = string.Empty;
        // Index of the place whose settings are open, -1 for none.
        private int _openHole = -1;
        /// <summary>
        /// Index into FlightGlobals.Bodies. It is clamped on every draw because the body list can
        /// differ in size from one frame to the next.
        /// </summary>
        private int _addBody;
        /// <summary>
        /// The selected kind as an index into SpaceObjects.KindNames, used by the add row.
        /// </summary>
        private int _addKind = (int)SpaceObjectKind.AsteroidBelt;
        /// <summary>
        /// Static, so the advanced gas section is open or closed for every object at once, and
        /// across instances.
        /// </summary>
        private static bool _advanced;

        // The gas a volume is made of. Index = the NebulaGas value.
        private static readonly string[] GasNames = { "Emission", "Reflection", "Dark", "Supernova remnant", "Pillars" };

        // A solid rock's collisions. Index = the RockCollisions value.
        private static readonly string[] RockCollisionNames =
        {
            "Off (drawn only)",
            "As drawn (hit what you see)",
            "Realistic (as rare as reality)",
        };

        // How a texture covers a disk. Index = the TextureMode value minus one.
        private static readonly string[] TextureModeNames = { "Top-down", "Ramp" };

        /// <summary>
        /// Set from outside to take a screenshot without the window in it; OnGUI draws nothing
        /// while it is true.
        /// </summary>
        public bool HiddenForScreenshot
        {
            get { return _hiddenForScreenshot; }
            set { _hiddenForScreenshot = value; }
        }

        /// <summary>
        /// V toggles only while some Control and some Alt key are both held. GetKeyDown fires once
        /// per press, so holding V does not flicker the window.
        /// </summary>
        private void Update()
        {
            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            if (!ctrl || !alt)
            {
                return;
            }

            if (Input.GetKeyDown(KeyCode.V))
            {
                _visible = !_visible;
                // Releasing here is needed because OnGUI returns early once the window is hidden
                // and so never reaches its own release.
                if (!_visible)
                {
                    ReleaseLock();
                }
            }
        }

        /// <summary>
        /// Nothing is drawn while hidden, while hidden for a screenshot, or before Engine.Instance
        /// exists. Draw dereferences Engine.Instance without checking it, so this guard is what
        /// keeps it non-null there.
        /// </summary>
        private void OnGUI()
        {
            if (!_visible || _hiddenForScreenshot || Engine.Instance == null)
            {
                return;
            }

            // The skin is set on every frame because GUI.skin is global state that other OnGUI
            // code can change.
            GUI.skin = HighLogic.Skin;
            // GUILayout.Window returns the rect after any drag, which is why the result is stored
            // back into _rect.
            _rect = GUILayout.Window(WindowId, _rect, Draw, "KSPVE " + Engine.Version + "   (Ctrl+Alt+V)");
            // While the pointer is over the window, the editor lock keeps clicks from reaching the
            // editor underneath. It is released as soon as the pointer leaves, or Close hid it.
            if (_visible && _rect.Contains(Event.current.mousePosition))
            {
                // Setting the lock on every frame with the same id only keeps it in place.
                InputLockManager.SetControlLock(ControlTypes.EDITOR_LOCK, LockId);
            }
            else
            {
                ReleaseLock();
            }
        }

        /// <summary>
        /// A disabled or destroyed window no longer runs OnGUI, so without this release the editor
        /// could stay locked.
        /// </summary>
        private void OnDisable()
        {
            ReleaseLock();
        }

        private static void ReleaseLock()
        {
            InputLockManager.RemoveControlLock(LockId);
        }

        /// <summary>
        /// Window callback. It reads Engine.Instance without a null check and relies on OnGUI
        /// having checked it before calling GUILayout.Window.
        /// </summary>
        private void Draw(int id)
        {
            Engine e = Engine.Instance;
            SpaceRenderSettings s = e.SpaceRender;

            // The label style belongs to the shared skin, so wrapping is switched on only for the
            // scrolled list and restored before the button row.
            bool wasWrapping = GUI.skin.label.wordWrap;
            GUI.skin.label.wordWrap = true;
            // The vertical scrollbar is always shown. Leaving 110 px out of the height keeps the
            // buttons and the status line below the list visible.
            _scroll = GUILayout.BeginScrollView(_scroll, false, true, GUIStyle.none,
                GUI.skin.verticalScrollbar, GUILayout.Height(_rect.height - 110f));
            // Keeping the column 44 px narrower than the window leaves room for the scrollbar, so
            // no horizontal scrolling appears.
            GUILayout.BeginVertical(GUILayout.Width(_rect.width - 44f));
            Header("Space");
            s.BlackHoles = Toggle("Black holes, neutron stars, disks, belts, nebulae & comets "
                + "(" + BlackHoles.Definitions.Count + " configured)", s.BlackHoles);
            if (s.BlackHoles)
            {
                s.BlackHoleBrightness = Slider("  Brightness (all of them)", s.BlackHoleBrightness, 0d, 20d);
                // The slider result is clamped to 0.05..4 here, so the stored scale stays in that
                // range whatever Slider returns.
                s.BlackHoleResolution = Math.Min(Math.Max(
                    Slider("  Render scale (lower = faster, above 1 supersampled)", s.BlackHoleResolution, 0.05d, 4d),
                    0.05d), 4d);
                // Keeps the shared brightness from going negative.
                s.BlackHoleBrightness = Math.Max(s.BlackHoleBrightness, 0d);
                // Count is read on every pass, so a Remove clicked inside DrawBlackHole shortens
                // this loop at once.
                for (int index = 0; index < BlackHoles.Definitions.Count; index++)
                {
                    DrawBlackHole(index);
                }

                // Adding objects and editing procedural rules are offered only while space objects
                // are switched on.
                DrawAddObject();
                DrawProcedural();
            }

            s.OrbitPaths = Toggle("Orbit paths in the map (every body's next lap)", s.OrbitPaths);

            // Only features with a SettingsTitle get a section. Each DrawSettings call goes
            // through Features.Guard under the name "DrawSettings".
            foreach (Feature f in Features.All)
            {
                if (f.SettingsTitle != null)
                {
                    Header(f.SettingsTitle);
                    Features.Guard(f, "DrawSettings", f.DrawSettings);
                }
            }

            GUILayout.EndVertical();
            GUILayout.EndScrollView();
            GUI.skin.label.wordWrap = wasWrapping;

            // The button row sits outside the scroll view, so it stays in view however long the
            // list is.
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Save"))
            {
                // SaveUserSettings reports success as a bool; on failure the status points to
                // KSP.log.
                _status = e.SaveUserSettings() ? "Saved to GameData/KSPVE/PluginData/user.cfg" : "Save failed; see KSP.log";
            }

            if (GUILayout.Button("Defaults"))
            {
                // Resolving the schema against a null config gives its default values, and Apply
                // loads them. The issue list is created only to satisfy the call and is then
                // dropped. Object definitions are not touched here, only SpaceRender and the
                // features.
                e.SpaceRender.Apply(SpaceRenderSettings.Schema.Resolve(null, new List<ConfigIssue>()));
                Features.ResetToDefaults();
                _status = "Defaults restored (not saved yet)";
            }

            if (GUILayout.Button("Screenshot 2x"))
            {
                // Asks the engine for a screenshot at twice the screen resolution, as the button
                // says.
                e.TakeScreenshot(2);
                _status = "Screenshot saved to the KSP Screenshots folder";
            }

            if (GUILayout.Button("Close"))
            {
                // Hides the window and drops the lock straight away rather than waiting for the
                // pointer to leave.
                _visible = false;
                ReleaseLock();
            }
            GUILayout.EndHorizontal();

            if (_status.Length > 0)
            {
                GUILayout.Label(_status);
            }

            // Called last, so the controls drawn above get their clicks first and only empty parts
            // of the window start a drag.
            GUI.DragWindow();
        }

        // One place in the list: the object's sliders open for the one being edited.
        private void DrawBlackHole(int index)
        {
            // The row's toggle shows whether this object is the open one. The label adds
            // procedural, off and edited markers after the title.
            BlackHoleDefinition h = BlackHoles.Definitions[index];
            bool open = _openHole == index;
            bool clicked = Toggle("  " + h.Title + (h.Procedural ? " (procedural)" : string.Empty)
                + (h.Enabled ? string.Empty : " (off)") + (h.Edited ? " (edited)" : string.Empty), open);
            // A difference between the toggle and open means the row was clicked. An open row
            // closes (-1). A closed row becomes the only open one, so any other open row collapses
            // on the next frame. Example: with row 2 open, clicking row 5 sets _openHole to 5, but
            // row 2 was already drawn expanded in this frame.
            if (clicked != open)
            {
                _openHole = open ? -1 : index;
                open = !open;
            }

            if (!open)
            {
                return;
            }

            // Cleared so the check further down sees only the controls of this one object, not
            // earlier rows or sections.
            GUI.changed = false;
            h.Enabled = Toggle("    Drawn", h.Enabled);

            // What it is: switching starts it from that kind's settings, the place is kept.
            GUILayout.Label("    What it is (switching starts from that kind's settings):");
            // A grid of four columns whose index is the SpaceObjectKind value.
            int kind = GUILayout.SelectionGrid((int)h.Kind, SpaceObjects.KindNames, 4);
            if (kind != (int)h.Kind)
            {
                // Returning right after the kind change skips the old kind's controls and this
                // frame's Edited check. The next frame draws the new kind's controls.
                BlackHoles.ChangeKind(index, (SpaceObjectKind)kind);
                _status = h.BodyName + " is now a " + SpaceObjects.KindName((SpaceObjectKind)kind) + " (Save to keep)";
                return;
            }

            // Any kind not listed here gets the dusty disk controls.
            switch (h.Kind)
            {
                case SpaceObjectKind.BlackHole:
                    DrawHole(h);
                    break;
                case SpaceObjectKind.NeutronStar:
                    DrawNeutronStar(h);
                    break;
                case SpaceObjectKind.Nebula:
                    DrawNebula(h);
                    break;
                case SpaceObjectKind.Comet:
                    DrawComet(h);
                    break;
                case SpaceObjectKind.Galaxy:
                    DrawGalaxy(h);
                    break;
                default:
                    DrawDustyDisk(h);
                    break;
            }

            // Where it is and at what size.
            DrawPlacement(h);

            // A change from any control above marks the object edited and lets KeepPhysical adjust
            // its values.
            if (GUI.changed)
            {
                h.Edited = true;
                h.KeepPhysical();
            }

            GUILayout.BeginHorizontal();
            // Reset appears only for objects that came from a config node, Keep only for
            // procedural ones, and Remove only for objects added in game.
            if (h.ConfigNode != null && GUILayout.Button("Reset " + h.Title + " to its config"))
            {
                BlackHoles.ResetToConfig(index);
                _status = h.Title + " reset to its config (Save to keep)";
            }

            if (h.Procedural && GUILayout.Button("Keep " + h.Title + " (save it, edit it)"))
            {
                BlackHoles.Keep(index);
                _status = h.Title + " kept (Save to keep it for good)";
            }

            if (h.AddedInGame && GUILayout.Button("Remove " + h.Title))
            {
                BlackHoles.Remove(index);
                // The removed index no longer points at this object, so nothing stays open.
                _openHole = -1;
                _status = h.Title + " removed (Save to keep)";
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Controls for a black hole, drawn in the fixed order of colour presets, disk, spin and
        /// jets, jets, pulsar and companion, texture, then ship effects.
        /// </summary>
        private static void DrawHole(BlackHoleDefinition h)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("    Colour:", GUILayout.Width(80f));
            // Each preset sets the whole colour scheme.
            foreach (ColorPreset preset in BlackHoleSettings.ColorPresets)
            {
                // Each preset writes three values at once. GUI.changed is forced because these
                // assignments do not go through a control, and the object still has to be marked
                // edited.
                if (GUILayout.Button(preset.Name))
                {
                    h.PeakTemperature = preset.PeakTemperature;
                    h.ColorSaturation = preset.ColorSaturation;
                    h.Brightness = preset.Brightness;
                    GUI.changed = true;
                }
            }
            GUILayout.EndHorizontal();

            h.PeakTemperature = Slider("    Temperature (K): red > gold > blue", h.PeakTemperature, 1000d, 200000d, "0");
            h.ColorSaturation = Slider("    Colour strength", h.ColorSaturation, 0d, 4d);
            h.Brightness = Slider("    Brightness", h.Brightness, 0d, 50d);
            h.Glow = Slider("    Glow around the hole", h.Glow, 0d, 5d);
            h.PhotonRing = Slider("    Photon ring", h.PhotonRing, 0d, 5d);
            h.PhotonRingColor = ColorSliders("    Photon ring colour", h.PhotonRingColor);

            // Where the disk's colours come from, and how bright each runs, or colour it by hand.
            DrawDiskParts(h);

            h.RotationSpeed = Slider("    Spin speed (1 = a turn per ~8 s)", h.RotationSpeed, 0d, 5d);
            // Spin is stored only as a sign. The toggle shows checked when Spin is negative and
            // writes -1 or 1, so any other stored magnitude becomes ±1 here.
            h.Spin = Toggle("    Reverse spin", h.Spin < 0d) ? -1d : 1d;
            h.BeamPeriod = Slider("    Jet sweep: seconds per turn, like a pulsar (0 = along the axis)",
                h.BeamPeriod, 0d, 5d);
            // The tilt matters only for a sweeping jet, so it is shown only when the period is
            // above zero.
            if (h.BeamPeriod > 0d)
            {
                h.BeamTilt = Slider("    Jet sweep: tilt from the spin axis (deg)", h.BeamTilt, 0d, 90d, "0");
            }

            h.HorizonRadiusMeters = Slider("    Horizon radius (m; 0 = from the body)",
                h.HorizonRadiusMeters, 0d, 1e11, "0");
            h.BodyIsShadow = Toggle("    Draw it the body's size (the body is the shadow, not the horizon)",
                h.BodyIsShadow);
            h.DiskInner = Slider("    Disk inner edge (horizon radii; 3 = innermost stable orbit)",
                h.DiskInner, 1d, 50d);
            // The lower bound follows the inner edge. Example: an inner edge of 3 gives the outer
            // edge a range of 4..500.
            h.DiskOuter = Slider("    Disk size (outer edge, horizon radii)", h.DiskOuter, h.DiskInner + 1d, 500d);
            h.DiskThickness = Slider("    Thickness", h.DiskThickness, 0.01d, 2d);
            h.Turbulence = Slider("    Puffiness / turbulence", h.Turbulence, 0d, 1d);
            h.DiskStreaks = Slider("    Swirling streaks seen from above", h.DiskStreaks, 0d, 1d);
            // The two angles shape the streaks, so they are shown only while there are streaks.
            if (h.DiskStreaks > 0d)
            {
                h.StreaksFrom = Slider("      Showing from this high above the disk (deg)", h.StreaksFrom, 0d, 89d, "0");
                h.StreaksFull = Slider("      All there from (deg)", h.StreaksFull, 1d, 90d, "0");
            }
            h.OuterGlow = Slider("    Outer disk glow (big disks)", h.OuterGlow, 0d, 3d);
            h.DiskEdge = Slider("    Outer edge: wispy (0) to crisp (1)", h.DiskEdge, 0d, 1d);
            h.DiskEvenness = Slider(
                "    Display: evenly bright out to the edge (0 = dims as it cools)",
                h.DiskEvenness, 0d, 1d);
            h.Rings = Slider("    Rings (gaps in the disk)", h.Rings, 0d, 16d, "0");
            // Depth and width apply to evenly spread rings and to gaps placed by hand, so either
            // one shows them.
            if (h.Rings > 0d || !string.IsNullOrEmpty(h.Gaps))
            {
                h.RingDepth = Slider("      Gap depth", h.RingDepth, 0d, 1d, "0.00");
                h.RingWidth = Slider("      Gap width (fraction of outer edge)", h.RingWidth, 0.001, 0.2, "0.000");
            }

            h.Gaps = TextRow("    Gaps by hand: radii (fractions of the outer edge)", h.Gaps);
            h.Particles = Slider("    Sparks", h.Particles, 0d, 2d);
            h.Debris = Slider("    Debris", h.Debris, 0d, 1d);

            h.Jets = Slider("    Jets (0 = off)", h.Jets, 0d, 5d);
            // Everything below this, down to the jet colour, is shown only while jets are on.
            if (h.Jets > 0d)
            {
                h.JetLength = Slider("      Jet length (horizon radii)", h.JetLength, 5d, 2000d, "0");
                h.JetWidth = Slider("      Jet width", h.JetWidth, 0.1d, 3d);
                h.JetSpeed = Slider("      Jet speed (fraction of c)", h.JetSpeed, 0d, 0.99d);
                h.JetSpiral = Slider("      Spiral (0 = plain column)", h.JetSpiral, 0d, 1d);
                // Turns, strands and sharpness shape only the spiral, so they are hidden for a
                // plain column.
                if (h.JetSpiral > 0d)
                {
                    h.JetTurns = Slider("      Swirl turns", h.JetTurns, 0d, 20d, "0.0");
                    h.JetStrands = Slider("      Strands round it", h.JetStrands, 1d, 60d, "0");
                    h.JetStrandSharpness = Slider("      Strand thinness (1 = soft bands)", h.JetStrandSharpness, 0.5d, 12d);
                }
                h.JetFlow = Slider("      Flow (horizon radii/s)", h.JetFlow, 0d, 200d, "0");
                h.JetAbsorb = Slider("      Volume (absorption)", h.JetAbsorb, 0d, 3d);
                h.JetKnots = Slider("      Breaks into blobs (0 = continuous)", h.JetKnots, 0d, 1d);
                // Where the blobs start, their spacing and their growth matter only once the jet
                // breaks into blobs.
                if (h.JetKnots > 0d)
                {
                    h.JetKnotStart = Slider("        Where it breaks (fraction of length)", h.JetKnotStart, 0d, 1d);
                    h.JetKnotSpacing = Slider("        Blob spacing", h.JetKnotSpacing, 0.02d, 0.5d, "0.000");
                    h.JetKnotGrowth = Slider("        Blobs swell by", h.JetKnotGrowth, 0d, 4d);
                }

                h.JetColor = ColorSliders("      Jet colour", h.JetColor);
            }

            h.Pulsar = Toggle("    Pulsar: no shadow, lensing or disk, only the jets as beams", h.Pulsar);
            DrawCompanion(h);

            DrawTexture(h);
            h.DiskLight = Slider("    Light on ships", h.DiskLight, 0d, 5d);
            h.DiskDrag = Toggle("    Disk drag", h.DiskDrag);
            if (h.DiskDrag)
            {
                h.DiskDragMaxAccel = Slider("      Pull at the edge (m/s^2)", h.DiskDragMaxAccel, 0d, 5000d, "0");
                h.DiskDragTimescale = Slider("      Grip time (s)", h.DiskDragTimescale, 0.1d, 30d);
                h.DiskBuffeting = Slider("      Buffeting", h.DiskBuffeting, 0d, 5d);
            }

            DrawDiskAdvanced(h);
        }

        /// <summary>
        /// The disk's colour and brightness controls, shared by black holes and neutron stars.
        /// </summary>
        private static void DrawDiskParts(BlackHoleDefinition h)
        {
            // Inner and outer colours are shown only when the hand tint is above zero; at zero the
            // disk keeps its physical colours.
            h.DiskTint = Slider("    Disk colours by hand (0 = physical)", h.DiskTint, 0d, 1d);
            if (h.DiskTint > 0d)
            {
                h.InnerColor = ColorSliders("      Inner disk colour", h.InnerColor);
                h.OuterColor = ColorSliders("      Outer disk colour", h.OuterColor);
            }

            h.InnerBrightness = Slider("    Inner disk brightness", h.InnerBrightness, 0d, 5d);
            h.OuterBrightness = Slider("    Outer disk brightness", h.OuterBrightness, 0d, 5d);
        }

        // The gas itself, for the disks made of gas.
        private static void DrawDiskAdvanced(BlackHoleDefinition h)
        {
            _advanced = Toggle("    Advanced: the disk's gas", _advanced);
            if (!_advanced)
            {
                return;
            }

            // The numbers in parentheses in these labels are tuned values to return to, not
            // limits.
            h.DiskDensity = Slider("      Density (tuned 45)", h.DiskDensity, 0d, 200d);
            h.DiskOpacity = Slider("      Opacity (0.35)", h.DiskOpacity, 0d, 3d);
            h.Emission = Slider("      Glow of the hot gas (3.6)", h.Emission, 0d, 20d);
            h.CloudSize = Slider("      Lumps per horizon radius (0.45)", h.CloudSize, 0.05d, 3d);
            h.SelfShadow = Slider("      Self-shadowing (0.9)", h.SelfShadow, 0d, 5d);
            h.InnerLight = Slider("      Light from the inner disk (3)", h.InnerLight, 0d, 20d);
            h.StreakWinding = Slider("      Streaks: winding (5)", h.StreakWinding, -20d, 20d);
            h.StreakStretch = Slider("      Streaks: stretch along the orbit (30)", h.StreakStretch, 0d, 200d, "0");
            h.StreakLanes = Slider("      Streaks: darkness between them (0.85)", h.StreakLanes, 0d, 1d);
            h.ParticleSpacing = Slider("      Sparks & debris spacing (0.5; less = more)", h.ParticleSpacing, 0.05d, 5d);
        }

        /// <summary>
        /// A neutron star reuses the black hole's fields: JetLength and JetColor serve as the
        /// beam's length and colour, and BeamPeriod and BeamTilt serve as the magnetic axis.
        /// </summary>
        private static void DrawNeutronStar(BlackHoleDefinition h)
        {
            h.StarRadius = Slider("    Star radius (horizon radii; 2.9 = 12 km, 1.4 Suns)", h.StarRadius, 1.01d, 10d);
            h.SurfaceTemperature = Slider("    Surface temperature (K)", h.SurfaceTemperature, 1000d, 1e7d, "0");
            h.PeakTemperature = Slider("    Disk temperature (K)", h.PeakTemperature, 1000d, 200000d, "0");
            h.ColorSaturation = Slider("    Disk colour strength", h.ColorSaturation, 0d, 4d);
            h.Brightness = Slider("    Brightness", h.Brightness, 0d, 50d);
            // The inner edge cannot go below the star's radius. Example: a radius of 2.9 gives the
            // inner edge 2.9..100 and the outer edge at least 3.9.
            h.DiskInner = Slider("    Disk inner edge = magnetosphere (horizon radii)",
                h.DiskInner, h.StarRadius, 100d);
            h.DiskOuter = Slider("    Disk outer edge (horizon radii)", h.DiskOuter, h.DiskInner + 1d, 500d);
            h.DiskThickness = Slider("    Disk thickness", h.DiskThickness, 0.01d, 2d);
            h.Turbulence = Slider("    Puffiness / turbulence", h.Turbulence, 0d, 1d);
            h.DiskStreaks = Slider("    Swirling streaks seen from above", h.DiskStreaks, 0d, 1d);
            if (h.DiskStreaks > 0d)
            {
                h.StreaksFrom = Slider("      Showing from this high above the disk (deg)", h.StreaksFrom, 0d, 89d, "0");
                h.StreaksFull = Slider("      All there from (deg)", h.StreaksFull, 1d, 90d, "0");
            }
            h.Particles = Slider("    Sparks", h.Particles, 0d, 2d);
            h.Debris = Slider("    Debris", h.Debris, 0d, 1d);
            h.RotationSpeed = Slider("    Disk spin speed", h.RotationSpeed, 0d, 5d);
            h.Spin = Toggle("    Reverse spin", h.Spin < 0d) ? -1d : 1d;
            DrawDiskParts(h);

            h.AccretionColumns = Slider("    Accretion columns onto the poles", h.AccretionColumns, 0d, 5d);
            if (h.AccretionColumns > 0d)
            {
                h.ColumnWidth = Slider("      Column width (fraction of the inner edge)", h.ColumnWidth, 0.01d, 0.5d, "0.000");
            }

            h.Hotspots = Slider("    Hot spots at the poles", h.Hotspots, 0d, 20d);
            h.Beams = Slider("    Beams", h.Beams, 0d, 5d);
            if (h.Beams > 0d)
            {
                h.JetLength = Slider("      Beam length (horizon radii)", h.JetLength, 5d, 2000d, "0");
                h.BeamWidth = Slider("      Beam widening", h.BeamWidth, 0d, 0.5d, "0.000");
                h.JetColor = ColorSliders("      Beam colour", h.JetColor);
            }

            DrawFieldLines(h, "    Magnetic field lines");
            DrawMagneticAxis(h);
            DrawCompanion(h);
            DrawDiskAdvanced(h);
        }

        // A companion star feeding the disk: a body's name, or a drawn one with its own size,
        // colour and mass, and the stream of gas coming off it.
        private static void DrawCompanion(BlackHoleDefinition h)
        {
            // The preset writes a full companion setup. The companion's name is cleared so it is
            // drawn rather than a body. The mass ratio is 0.05 at a distance of 167. The stream
            // ring is the tidal radius for that ratio times 167. It also sets disk, jet and colour
            // values to match, and forces GUI.changed so the object is marked edited.
            if (GUILayout.Button("    Star torn apart (like the reference): a star feeding its disk, the disk its stream's windings"))
            {
                // A drawn companion, not a body.
                h.Companion = string.Empty;
                // StreamRing on the line below depends on these two values, so they must be set
                // first.
                h.CompanionMassRatio = 0.05d;
                h.CompanionDistance = 167d;
                h.StreamRing = RocheStream.TidalRadius(h.CompanionMassRatio) * h.CompanionDistance;
                h.StreamTurns = 1.6d;
                h.StreamSpiralTo = 0.35d;
                h.StreamCurve = 1d;
                h.StreamShape = string.Empty; // the worked-out winding
                // The disk ends where the winding ends: the fraction 0.35 of the ring set above.
                h.DiskOuter = h.StreamRing * h.StreamSpiralTo;               // from ring to edge
                h.CompanionRadius = 0d;                          // fills its Roche lobe
                h.CompanionTemperature = 9000d;
                h.CompanionBrightness = 1.2d;
                h.StreamWidth = 0.12d;
                h.StreamFlatness = 3d;
                h.StreamOpacity = 2d;
                h.StreamFlowLines = 1d;
                h.StreamFlowScale = 1d;
                h.StreamFray = 0.35d;
                h.StreamTaper = 0.6d;
                h.StreamBridge = 0.3d;
                h.StreamHeat = 0.6d;
                h.CompanionPull = 1d;
                h.StreamBrightness = 0.55d;
                h.HotSpot = 0.3d;
                h.DiskEdge = 0d;
                h.DiskEvenness = 1d;
                h.Turbulence = 0d;
                h.Particles = 0d;
                h.Debris = 0d;
                h.StreamColor = new Double3(0.62d, 0.78d, 1d);
                h.CompanionSpots = 0.6d;
                h.CompanionGlare = 3d;
                h.DiskTint = 1d;
                h.InnerColor = new Double3(0.7d, 0.82d, 1d);
                h.OuterColor = new Double3(0.75d, 0.85d, 1d);
                h.InnerBrightness = 1.5d;
                h.OuterBrightness = 1.0d;
                h.Gaps = string.Empty;
                h.GapWidths = string.Empty;
                h.GapDepths = string.Empty;
                h.DiskStreaks = 0d;
                h.Glow = 4d;
                h.Jets = 0.35d;
                h.JetLength = 300d;
                h.JetWidth = 1.6d;
                h.JetSpeed = 0.4d;
                h.JetSpiral = 1d;
                h.JetTurns = 1.5d;
                h.JetStrands = 8d;
                h.JetStrandSharpness = 8d;
                h.JetAbsorb = 0.05d;
                h.JetColor = new Double3(0.7d, 0.82d, 1d);
                GUI.changed = true;
            }

            // An empty name means a drawn companion; any other text is looked up as a body.
            h.Companion = TextRow("    Companion feeding the disk: a body's name...", h.Companion);
            if (string.IsNullOrEmpty(h.Companion))
            {
                h.CompanionDistance = Slider("    ...or a drawn companion this far out (0 = none)",
                    h.CompanionDistance, 0d, 500d, "0.0");
                // A distance of zero means no drawn companion, so all stream controls are skipped
                // as well.
                if (h.CompanionDistance <= 0d)
                {
                    return;
                }

                h.CompanionAngle = Slider("      Where round the disk (deg)", h.CompanionAngle, -180d, 180d, "0");
                h.CompanionHeight = Slider("      Above the disk (deg)", h.CompanionHeight, -90d, 90d, "0");
                h.CompanionRadius = Slider("      Size (0 = just fills its Roche lobe)", h.CompanionRadius, 0d, 200d, "0.0");
                h.CompanionTemperature = Slider("      Temperature (K)", h.CompanionTemperature, 2000d, 50000d, "0");
                h.CompanionBrightness = Slider("      Brightness", h.CompanionBrightness, 0d, 5d);
                h.CompanionSpots = Slider("      Starspots", h.CompanionSpots, 0d, 1d);
                h.CompanionGlare = Slider("      Glare round it", h.CompanionGlare, 0d, 5d);
                h.CompanionMassRatio = Slider("      Mass over the hole's",
                    h.CompanionMassRatio, 0.01d, 5d, "0.000");
                // Its Roche lobe's size follows from its mass and the hole's.
                double lobe = RocheStream.LobeRadius(h.CompanionMassRatio);
                h.CompanionPeriod = Slider("      Seconds per orbit (0 = stays put)", h.CompanionPeriod, 0d, 600d, "0");
                h.CompanionPull = Slider("      Its surface pulled towards the stream",
                    h.CompanionPull, 0d, 1d);

                // Shows the lobe's diameter in the same units as the distance. Example: a lobe
                // fraction of 0.2 at a distance of 167 shows 66.8.
                GUILayout.Label(string.Format(CultureInfo.InvariantCulture,
                    "      Its Roche lobe: {0:0.#} of the same units across.", 2d * lobe * h.CompanionDistance));

                // Where the stream strikes the disk: at circularization, the first ring, or at the
                // tidal limit of a grown disk.
                GUILayout.BeginHorizontal();
                GUILayout.Label("      The stream strikes at:");
                // Both buttons turn a fraction of the separation into a radius. Circularization
                // gives the ring where a new disk first forms, and the tidal radius gives the edge
                // of a grown disk.
                if (GUILayout.Button("its first ring (a disk forming)"))
                {
                    h.StreamRing = RocheStream.CircularizationRadius(h.CompanionMassRatio) * h.CompanionDistance;
                    GUI.changed = true;
                }

                if (GUILayout.Button("the tides' limit (a grown disk)"))
                {
                    h.StreamRing = RocheStream.TidalRadius(h.CompanionMassRatio) * h.CompanionDistance;
                    GUI.changed = true;
                }

                GUILayout.EndHorizontal();
            }
            else
            {
                // With a named body, nothing is drawn for the companion here. The readout only
                // checks whether the real body could feed a stream.
                CelestialBody self = h.Body;
                CelestialBody other = BlackHoles.BodyNamed(h.Companion);
                if (other == null || self == null)
                {
                    GUILayout.Label("      No body by that name.");
                    return;
                }

                // The separation comes from the two bodies' current positions. The mass ratio is
                // the ratio of their gravitational parameters, with 0 when the object's own is not
                // positive.
                double separation = (other.position - self.position).magnitude;
                double ratio = self.gravParameter > 0d ? other.gravParameter / self.gravParameter : 0d;
                // The fill is the companion's radius over its Roche lobe radius in metres.
                // Example: a lobe fraction of 0.3 and a separation of 1e9 m give a 3e8 m lobe, so
                // a 6e8 m radius shows 200% and overflowing.
                double fill = separation > 0d
                    ? other.Radius / (RocheStream.LobeRadius(ratio) * separation)
                    : 0d;
                GUILayout.Label(string.Format(CultureInfo.InvariantCulture,
                    "      Mass ratio {0:0.###}; the companion fills {1:0.#}% of its Roche lobe{2}.",
                    ratio, fill * 100d, fill >= 1d ? " (overflowing: a real stream)" : " (a real one would need it full)"));
            }

            // The stream controls below apply to drawn and named companions alike.
            h.StreamRing = Slider("      Where it strikes and winds in (0 = the disk's edge)", h.StreamRing, 0d, 1000d, "0.0");
            h.StreamTurns = Slider("      Stream winds on round the hole (turns)", h.StreamTurns, 0d, 16d, "0.0");
            h.StreamSpiralTo = Slider("      Winding in to (fraction; 0.85 = a ring at the edge)",
                h.StreamSpiralTo, 0d, 1d);
            h.StreamCurve = Slider(
                "      How it closes in (1 = steadily, more = fast then settling, 0 = as fast as it fell)",
                h.StreamCurve, 0d, 8d);
            DrawStreamPad(h);
            h.StreamBrightness = Slider("      Stream brightness", h.StreamBrightness, 0d, 10d);
            h.StreamWidth = Slider("      Stream width (fraction of the separation)", h.StreamWidth, 0.001d, 0.3d, "0.000");
            h.StreamTaper = Slider("      Width at the end of its winding (fraction)", h.StreamTaper, 0.05d, 3d);
            h.StreamBridge = Slider("      Width leaving the star (fraction of the star)", h.StreamBridge, 0d, 2d);
            h.StreamFlatness = Slider("      Flat band (width over thickness)", h.StreamFlatness, 1d, 20d);
            h.StreamOpacity = Slider("      Opacity", h.StreamOpacity, 0d, 50d);
            h.StreamFlowLines = Slider("      Flow lines along it", h.StreamFlowLines, 0d, 1d);
            h.StreamFlowScale = Slider("      Flow lines' fineness", h.StreamFlowScale, 0.05d, 20d);
            h.StreamFray = Slider("      Ragged edge", h.StreamFray, 0d, 2d);
            h.StreamHeat = Slider("      Brightening as it falls", h.StreamHeat, 0d, 10d);
            h.HotSpot = Slider("      Hot spot where it strikes the disk", h.HotSpot, 0d, 10d);
            h.StreamColor = ColorSliders("      Stream colour", h.StreamColor);
        }

        // The stream's line in the orbital plane, seen from above: the hole in the middle, the star
        // off to the right. Drawn with small textured marks; a stroke's points on release become
        // the line. The worked-out curve shows greyed where no hand-drawn one is set. The star's
        // direction is read off the worked-out curve's far end.
        private static readonly List<Double3> Stroke = new List<Double3>();
        /// <summary>
        /// True from a left press inside the pad until the button is released, even while the drag
        /// leaves the pad.
        /// </summary>
        private static bool _stroking;
        /// <summary>
        /// Cached worked-out fall path, recomputed only when the mass ratio or the stop fraction
        /// below changes.
        /// </summary>
        private static List<Double3> _padFall;
        /// <summary>
        /// Start at -1, a value the cache compares against and that no real ratio or stop takes.
        /// </summary>
        private static double _padQ = -1d;
        private static double _padStop = -1d;
        /// <summary>
        /// The pad's side in pixels.
        /// </summary>
        private const float PadSize = 260f;
        /// <summary>
        /// The pad's half-width in stream units. Example: 260 × 0.5 / 1.4 gives about 92.9 px per
        /// unit, with the hole's circle at radius 1.
        /// </summary>
        private const float PadReach = 1.4f;

        /// <summary>
        /// Shows the pad, turns mouse strokes into StreamShape text and offers buttons that fill,
        /// smooth or clear the shape. The worked-out model exists only for a drawn companion at a
        /// distance above zero.
        /// </summary>
        private static void DrawStreamPad(BlackHoleDefinition h)
        {
            GUILayout.Label("      Draw its winding, seen from above (the hole in the middle, the star "
                + "off to the right, it arrives at the square): click and drag.");
            Rect pad = GUILayoutUtility.GetRect(PadSize, PadSize, GUILayout.Width(PadSize), GUILayout.Height(PadSize));
            float scale = pad.width * 0.5f / PadReach;
            // Maps stream units to pad pixels. Y is flipped because GUI y grows downwards while
            // the stream's y points up.
            Vector2 ToPad(Double3 w)
            {
                return new Vector2(pad.center.x + (float)w.X * scale, pad.center.y - (float)w.Y * scale);
            }

            // The inverse of ToPad. Every point it makes lies in the plane, with z set to 0.
            Double3 FromPad(Vector2 p)
            {
                return new Double3((p.x - pad.center.x) / scale, (pad.center.y - p.y) / scale, 0d);
            }

            // Its direction, read off the worked-out curve's far end; on the positive X axis until
            // there is one.
            Double3 arrival = Double3.UnitX;
            RocheStream.StreamSpiral? model = null;
            if (string.IsNullOrEmpty(h.Companion) && h.CompanionDistance > 0d)
            {
                // The stop is where the fall should end, as a fraction of the separation: the
                // stream ring, or the disk's outer edge when the ring is 0. Example: a ring of 50
                // at a distance of 167 gives about 0.299.
                double stop = (h.StreamRing > 0d ? h.StreamRing : h.DiskOuter) / h.CompanionDistance;
                if (_padFall == null || _padQ != h.CompanionMassRatio || _padStop != stop)
                {
                    _padQ = h.CompanionMassRatio;
                    _padStop = stop;
                    _padFall = RocheStream.Path(_padQ, stop, 24, 0.02);
                }

                // The fall's last point sets the arrival direction. A zero-length end keeps the
                // default direction along X, which also avoids a divide by zero.
                Double3 end = _padFall[_padFall.Count - 1];
                if (end.Length > 0d)
                {
                    arrival = end / end.Length;
                }

                // The model combines the fall with the winding settings. The pad draws it, and the
                // buttons below can copy it.
                model = RocheStream.SpiralOf(_padFall, h.StreamTurns, h.StreamSpiralTo, h.StreamCurve);
            }

            Event e = Event.current;
            // Each handled mouse event is marked used, so later controls ignore it, including the
            // window drag at the end of Draw.
            if (e.type == EventType.MouseDown && e.button == 0 && pad.Contains(e.mousePosition))
            {
                Stroke.Clear();
                Stroke.Add(FromPad(e.mousePosition));
                _stroking = true;
                e.Use();
            }
            else if (e.type == EventType.MouseDrag && _stroking)
            {
                // During a drag, positions are clamped to the pad's edges. A point is added only
                // once the pointer is at least 3 px from the last one.
                Vector2 p = new Vector2(Mathf.Clamp(e.mousePosition.x, pad.xMin, pad.xMax),
                    Mathf.Clamp(e.mousePosition.y, pad.yMin, pad.yMax));
                if ((ToPad(Stroke[Stroke.Count - 1]) - p).magnitude >= 3f)
                {
                    Stroke.Add(FromPad(p));
                }

                e.Use();
            }
            else if (e.type == EventType.MouseUp && _stroking)
            {
                _stroking = false;
                // A single click makes no line. Two or more points are resampled to 64 before they
                // are stored as text.
                if (Stroke.Count >= 2)
                {
                    h.StreamShape = StreamShape.Format(StreamShape.Resample(Stroke, 64));
                    GUI.changed = true;
                }

                e.Use();
            }

            // Drawing happens only on the repaint pass. Layout and input passes only handle the
            // stroke.
            if (e.type == EventType.Repaint)
            {
                GUI.Box(pad, GUIContent.none);
                Color wasColour = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, 0.25f);
                // Steps of π/30 put a dot every 6 degrees.
                for (int i = 0; i < 60; i++) // the hole's circle, dotted
                {
                    double a = i * Math.PI / 30d;
                    Dot(ToPad(new Double3(Math.Cos(a), Math.Sin(a), 0d)), 2f);
                }

                GUI.color = Color.white;
                // The centre dot marks the hole; the hollow 8 px square marks where the stream
                // arrives.
                Dot(pad.center, 6f);
                Dot(ToPad(arrival), 8f, true);
                GUI.Label(new Rect(pad.xMax - 46f, pad.center.y - 10f, 46f, 20f), "star >");

                // While a stroke is in progress it is shown live; otherwise the stored shape is
                // parsed.
                List<Double3> points = _stroking ? Stroke : StreamShape.Parse(h.StreamShape);
                // With fewer than two hand-drawn points and a model that has turns, the model is
                // shown instead: 96 points, dimmed to alpha 0.45.
                bool worked = points.Count < 2 && model.HasValue && model.Value.Turns > 0d;
                if (worked)
                {
                    points = StreamShape.FromSpiral(model.Value, 96);
                }

                GUI.color = worked ? new Color(0.7f, 0.85f, 1f, 0.45f) : new Color(0.75f, 0.88f, 1f, 1f);
                // Only a hand-drawn line is joined back to the arrival square; the model's curve
                // starts there by itself.
                if (points.Count >= 2 && !worked)
                {
                    DrawLine(ToPad(arrival), ToPad(points[0]));
                }

                for (int i = 1; i < points.Count; i++)
                {
                    DrawLine(ToPad(points[i - 1]), ToPad(points[i]));
                }

                GUI.color = wasColour;
            }

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Clear (the worked-out winding)"))
            {
                h.StreamShape = string.Empty;
                GUI.changed = true;
            }

            // Copies the model into StreamShape at 64 points, so it can be edited from there.
            if (model.HasValue && GUILayout.Button("Start from the worked-out one"))
            {
                h.StreamShape = StreamShape.Format(StreamShape.FromSpiral(model.Value, 64));
                GUI.changed = true;
            }

            if (!string.IsNullOrEmpty(h.StreamShape) && GUILayout.Button("Smooth"))
            {
                h.StreamShape = StreamShape.Format(StreamShape.Smooth(StreamShape.Parse(h.StreamShape), 2));
                GUI.changed = true;
            }
            GUILayout.EndHorizontal();
            // The same shape as text, for typing points directly. TextRow trims it and sets
            // GUI.changed when it is edited.
            h.StreamShape = TextRow("      As points (x towards the star, y the way it orbits):", h.StreamShape);
        }

        /// <summary>
        /// Draws a filled square, or with hollow set, its outline as four 1 px strips of the white
        /// texture.
        /// </summary>
        private static void Dot(Vector2 at, float size, bool hollow = false)
        {
            float s = size * 0.5f;
            if (!hollow)
            {
                GUI.DrawTexture(new Rect(at.x - s, at.y - s, size, size), Texture2D.whiteTexture);
                return;
            }

            GUI.DrawTexture(new Rect(at.x - s, at.y - s, size, 1f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(at.x - s, at.y + s - 1f, size, 1f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(at.x - s, at.y - s, 1f, size), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(at.x + s - 1f, at.y - s, 1f, size), Texture2D.whiteTexture);
        }

        private static void DrawLine(Vector2 a, Vector2 b)
        {
            // Places a dot at least every 1.5 px, so the line has no gaps. Example: 30 px gives 20
            // steps and 21 dots. The floor of 1 keeps a zero-length line from dividing by zero.
            int steps = Mathf.Max(1, Mathf.CeilToInt((b - a).magnitude / 1.5f));
            for (int i = 0; i <= steps; i++)
            {
                Dot(Vector2.Lerp(a, b, i / (float)steps), 2.5f);
            }
        }

        // The texture the disk is drawn from: a GameData path without its extension, and how it
        // goes over the disk.
        private static void DrawTexture(BlackHoleDefinition h)
        {
            // Everything below the path is hidden until a path is given.
            h.Texture = TextRow("    Texture (GameData path, no extension):", h.Texture);
            if (string.IsNullOrEmpty(h.Texture))
            {
                return;
            }

            // The label reports whether TextureOf could load the path.
            GUILayout.Label(BlackHoleRenderer.TextureOf(h.Texture) != null
                ? "      Found." : "      Not in GameData.");
            // The grid index is the mode minus one, and adding one turns it back into the mode.
            // The mode is written, and the change flagged, only when it differs.
            int mode = GUILayout.SelectionGrid((int)h.TextureMapping - 1, TextureModeNames, 2) + 1;
            if (mode != (int)h.TextureMapping)
            {
                h.TextureMapping = (TextureMode)mode;
                GUI.changed = true;
            }

            h.TextureStrength = Slider("      Its colours", h.TextureStrength, 0d, 1d);
            h.TextureShape = Slider("      Its brightness shapes it", h.TextureShape, 0d, 1d);
        }

        /// <summary>
        /// The label differs by caller, while the detail sliders are the same for every kind. A
        /// strength of 0 or less hides them.
        /// </summary>
        private static void DrawFieldLines(BlackHoleDefinition h, string label)
        {
            h.FieldLines = Slider(label, h.FieldLines, 0d, 5d);
            if (h.FieldLines <= 0d)
            {
                return;
            }

            h.FieldLineCount = Slider("      Loops round the axis", h.FieldLineCount, 1d, 64d, "0");
            h.FieldShells = Slider("      Nested shells", h.FieldShells, 1d, 16d, "0");
            h.FieldShellRatio = Slider("      Each shell bigger by", h.FieldShellRatio, 1.05d, 4d, "0.00");
            h.FieldLineWidth = Slider("      Thickness", h.FieldLineWidth, 0.001d, 0.1d, "0.000");
            h.ColorA = ColorSliders("      Field line colour", h.ColorA);
        }

        /// <summary>
        /// Null is shown as empty. When the text is unchanged, the original value comes back as it
        /// was, null included, so drawing alone never flags a change. An edit sets GUI.changed and
        /// returns the text trimmed, so typing "Kerbin " stores "Kerbin".
        /// </summary>
        private static string TextRow(string label, string value)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(300f));
            string text = GUILayout.TextField(value ?? string.Empty, GUILayout.Width(170f));
            GUILayout.EndHorizontal();
            if (text == (value ?? string.Empty))
            {
                return value;
            }

            GUI.changed = true;
            return text.Trim();
        }

        /// <summary>
        /// Controls for every kind not handled by its own drawer. Sizes here are in length units,
        /// whose size in metres DrawPlacement sets.
        /// </summary>
        private static void DrawDustyDisk(BlackHoleDefinition h)
        {
            h.Brightness = Slider("    Brightness", h.Brightness, 0d, 50d);
            h.StarTemperature = Slider("    Star temperature (K)", h.StarTemperature, 1000d, 50000d, "0");
            h.LightFalloff = Slider("    Light falloff (2 = physical; lower lights the outer parts)",
                h.LightFalloff, 0d, 3d);

            h.DiskInner = Slider("    Inner edge (length units)", h.DiskInner, 0d, 1000d, "0.0");
            // The outer edge stays at least 0.1 units beyond the inner edge.
            h.DiskOuter = Slider("    Outer edge (length units)", h.DiskOuter, h.DiskInner + 0.1d, 5000d, "0.0");
            h.DiskThickness = Slider("    Thickness (fraction of radius)", h.DiskThickness, 0.001d, 0.5d, "0.000");
            h.Flaring = Slider("    Flaring (thicker outward)", h.Flaring, 0d, 2d);
            h.Dust = Slider("    Dust", h.Dust, 0d, 2d, "0.000");
            h.DustColor = ColorSliders("    Dust colour (inner)", h.DustColor);
            h.OuterDustColor = ColorSliders("    Dust colour (outer edge)", h.OuterDustColor);
            h.DensityFalloff = Slider("    Thinning outward (density ~ r^-this)", h.DensityFalloff, 0d, 3d);
            h.EdgeSoftness = Slider("    Edge softness", h.EdgeSoftness, 0.1d, 5d);

            GUILayout.Label("    Rings: gaps spread over the disk, or placed one by one:");
            h.Rings = Slider("      Number of gaps (rings between them)", h.Rings, 0d, 16d, "0");
            h.RingDepth = Slider("      Gap depth", h.RingDepth, 0d, 1d, "0.00");
            h.RingWidth = Slider("      Gap width (fraction of outer edge)", h.RingWidth, 0.001d, 0.1d, "0.000");
            h.Gaps = TextRow("      Gaps by hand: radii (fractions of outer edge)", h.Gaps);
            // Widths and depths go with hand-placed gaps, so they are asked for only once radii
            // are given.
            if (!string.IsNullOrEmpty(h.Gaps))
            {
                h.GapWidths = TextRow("      ...their widths (fractions of outer edge)", h.GapWidths);
                h.GapDepths = TextRow("      ...their depths (0..1)", h.GapDepths);
            }

            h.SpiralArms = Slider("    Spiral arms", h.SpiralArms, 0d, 16d, "0");
            if (h.SpiralArms > 0d)
            {
                h.SpiralStrength = Slider("      Arm contrast", h.SpiralStrength, 0d, 1d);
                h.SpiralWinding = Slider("      Winding", h.SpiralWinding, -20d, 20d);
            }

            h.Clumps = Slider("    Clumpiness", h.Clumps, 0d, 2d, "0.00");
            h.ClumpSize = Slider("    Clump size (more = smaller)", h.ClumpSize, 0.1d, 10d);
            h.StarGlow = Slider("    Star's glow in the gas (fraction of outer edge)", h.StarGlow, 0d, 0.5d, "0.000");
            h.ScatterAsymmetry = Slider("    Forward scattering of the grains (0.45 = dust)",
                h.ScatterAsymmetry, -0.9d, 0.9d);
            h.RimGlow = Slider("    Inner rim glow", h.RimGlow, 0d, 10d);
            if (h.RimGlow > 0d)
            {
                h.RimTemperature = Slider("      Rim temperature (K)", h.RimTemperature, 500d, 5000d, "0");
            }

            // Rocks, and whether a craft can hit them.
            h.Rocks = Slider("    Rocks (share of places holding one)", h.Rocks, 0d, 1d, "0.000");
            // All the rock settings, including the collision settings, are shown only when some
            // places hold a rock.
            if (h.Rocks > 0d)
            {
                h.RockSize = Slider("      Rock size", h.RockSize, 0d, 5d);
                h.RockSizeSpread = Slider("      Size variety", h.RockSizeSpread, 0d, 3d);
                h.RockSpacing = Slider("      Rock spacing (fraction of outer edge)", h.RockSpacing, 0.001d, 0.05d, "0.0000");
                h.RockSpread = Slider("      Spread above and below (x thickness)", h.RockSpread, 0d, 5d);
                h.RockAlbedo = Slider("      Rock brightness (albedo)", h.RockAlbedo, 0d, 2d);
                h.RockMaxAngle = Slider("      Largest a rock looks up close (deg; 0 = no limit)", h.RockMaxAngle, 0d, 5d);
                h.RockColor = ColorSliders("      Rock colour", h.RockColor);

                GUILayout.Label("      Rocks a craft can hit:");
                // The grid index is the RockCollisions value. It is written, and the change
                // flagged, only when it changes.
                RockCollisions now = (RockCollisions)GUILayout.SelectionGrid((int)h.RockCollisions, RockCollisionNames, 3);
                if (now != h.RockCollisions)
                {
                    h.RockCollisions = now;
                    GUI.changed = true;
                }

                // Spacing and largest size apply only to AsDrawn. The range below applies to
                // every setting but Off.
                if (h.RockCollisions == RockCollisions.AsDrawn)
                {
                    h.SolidRockSpacing = Slider("        Spacing of the solid rocks (m)", h.SolidRockSpacing, 50d, 20000d, "0");
                    h.SolidRockSize = Slider("        Largest solid rock (radius, m)", h.SolidRockSize, 1d, 2000d, "0");
                }

                if (h.RockCollisions != RockCollisions.Off)
                {
                    h.SolidRockRange = Slider("        How far round the craft they are solid (m)",
                        h.SolidRockRange, 1000d, 50000d, "0");
                    GUILayout.Label(h.RockCollisions == RockCollisions.Realistic
                        ? "        As many as a real belt: rocks millions of km apart, so a hit is as rare as in reality."
                        : "        Solid rocks round your craft, drawn as they are: what you see you can hit. None in on-rails time warp.");
                }
            }

            h.RotationSpeed = Slider("    Spin speed", h.RotationSpeed, 0d, 1d, "0.000");
            h.Spin = Toggle("    Reverse spin", h.Spin < 0d) ? -1d : 1d;
            DrawTexture(h);
            DrawFieldLines(h, "    Star's magnetic field lines");
            // The magnetic axis is offered only when field lines are drawn.
            if (h.FieldLines > 0d)
            {
                DrawMagneticAxis(h);
            }
        }

        /// <summary>
        /// A nebula reuses shared fields: DiskOuter as its radius, Dust as the amount of gas, and
        /// ColorA and ColorB as its two gas colours.
        /// </summary>
        private static void DrawNebula(BlackHoleDefinition h)
        {
            h.Brightness = Slider("    Brightness", h.Brightness, 0d, 50d);

            GUILayout.Label("    Gas:");
            // The grid index is the NebulaGas value, in three columns. It is written, and the
            // change flagged, only when it changes.
            int gas = GUILayout.SelectionGrid((int)h.GasType, GasNames, 3);
            if (gas != (int)h.GasType)
            {
                h.GasType = (NebulaGas)gas;
                GUI.changed = true;
            }

            h.DiskOuter = Slider("    Radius (length units)", h.DiskOuter, 1d, 100000d, "0");
            h.Dust = Slider("    Gas", h.Dust, 0d, 5d);
            h.ColorA = ColorSliders("    Gas colour (hydrogen)", h.ColorA);
            h.ColorB = ColorSliders("    Other gas colour (oxygen)", h.ColorB);
            h.Filaments = Slider("    Filaments", h.Filaments, 0d, 5d);
            h.DustLanes = Slider("    Dark dust lanes", h.DustLanes, 0d, 5d);

            h.CloudScale = Slider("    Billow size (more = smaller)", h.CloudScale, 0.1d, 5d);
            h.CloudWarp = Slider("    Swirl", h.CloudWarp, 0d, 3d);
            h.Shell = Slider("    Shell (a planetary nebula)", h.Shell, 0d, 1d);
            h.CloudStretch = Slider("    Stretch along the normal (1 = round)", h.CloudStretch, 0.2d, 5d);
            h.CloudRagged = Slider("    Ragged outline", h.CloudRagged, 0d, 4d);
            h.CloudFill = Slider("    Emptiness between clouds (lower fills it)", h.CloudFill, -1d, 2d);
            DrawTexture(h);
            h.StarGlow = Slider("    A star inside: its glow (fraction of the radius)", h.StarGlow, 0d, 1d, "0.000");
            if (h.StarGlow > 0d)
            {
                h.StarTemperature = Slider("      Its temperature (K)", h.StarTemperature, 1000d, 100000d, "0");
            }

            h.RotationSpeed = Slider("    Turning speed", h.RotationSpeed, 0d, 0.1d, "0.0000");
            DrawFieldLines(h, "    Central star's magnetic field lines");
        }

        /// <summary>
        /// A galaxy reuses the colour fields: InnerColor for the bulge, ColorA for the arms, ColorB
        /// for the knots and OuterColor for the disk.
        /// </summary>
        private static void DrawGalaxy(BlackHoleDefinition h)
        {
            h.Brightness = Slider("    Brightness", h.Brightness, 0d, 50d);
            h.DiskOuter = Slider("    Radius (length units)", h.DiskOuter, 1d, 200000d, "0");
            h.DiskThickness = Slider("    Disk thickness (fraction of radius)", h.DiskThickness, 0.002d, 0.3d, "0.000");
            h.BulgeSize = Slider("    Bulge size (fraction of radius)", h.BulgeSize, 0.01d, 1d, "0.000");
            h.BulgeBrightness = Slider("    Bulge brightness", h.BulgeBrightness, 0d, 5d);
            h.InnerColor = ColorSliders("    Bulge colour (old stars)", h.InnerColor);

            h.BarLength = Slider("    Bar length (fraction of radius; 0 = none)", h.BarLength, 0d, 0.6d, "0.000");
            h.SpiralArms = Slider("    Spiral arms (0 = an elliptical or lenticular galaxy)", h.SpiralArms, 0d, 8d, "0");
            if (h.SpiralArms > 0d)
            {
                h.SpiralWinding = Slider("      Winding (tighter = more)", h.SpiralWinding, -15d, 15d);
                h.SpiralStrength = Slider("      Arm contrast", h.SpiralStrength, 0d, 1d);
                h.ColorA = ColorSliders("      Arm colour (young stars)", h.ColorA);
            }

            h.OuterColor = ColorSliders("    Disk colour", h.OuterColor);
            h.StarClusters = Slider("    Star-forming knots", h.StarClusters, 0d, 5d);
            if (h.StarClusters > 0d)
            {
                h.ColorB = ColorSliders("      Knot colour", h.ColorB);
            }

            h.DustLanes = Slider("    Dust lanes", h.DustLanes, 0d, 5d);
            h.Clumps = Slider("    Star clouds (mottling)", h.Clumps, 0d, 2d, "0.00");
            h.CloudWarp = Slider("    Irregularity", h.CloudWarp, 0d, 2d);

            DrawTexture(h);
            h.RotationSpeed = Slider("    Turning speed", h.RotationSpeed, 0d, 0.1d, "0.0000");
        }

        /// <summary>
        /// A comet uses ColorA for its ion tail and ColorB for its dust tail. LightSource names the
        /// star that drives it, and an empty name means the star it orbits.
        /// </summary>
        private static void DrawComet(BlackHoleDefinition h)
        {
            h.Brightness = Slider("    Brightness", h.Brightness, 0d, 50d);
            h.Activity = Slider("    Activity (0 = dormant)", h.Activity, 0d, 5d);
            h.ComaSize = Slider("    Coma size (length units)", h.ComaSize, 0.01d, 50d);
            h.ComaColor = ColorSliders("    Coma colour", h.ComaColor);
            h.ComaBrightness = Slider("    Coma brightness", h.ComaBrightness, 0d, 5d);
            h.NucleusBrightness = Slider("    Nucleus brightness", h.NucleusBrightness, 0d, 5d);

            h.IonTailLength = Slider("    Ion tail length (length units)", h.IonTailLength, 1d, 1000d, "0");
            h.IonTailWidth = Slider("    Ion tail width", h.IonTailWidth, 0.1d, 5d);
            h.IonBrightness = Slider("    Ion tail brightness", h.IonBrightness, 0d, 5d);
            h.Streamers = Slider("    Ion tail streamers & knots", h.Streamers, 0d, 3d);
            h.ColorA = ColorSliders("    Ion tail colour", h.ColorA);

            h.DustTailLength = Slider("    Dust tail length (length units)", h.DustTailLength, 1d, 1000d, "0");
            h.DustTailCurve = Slider("    Dust tail curve", h.DustTailCurve, 0d, 3d);
            h.DustTailWidth = Slider("    Dust tail spread", h.DustTailWidth, 0d, 5d);
            h.DustBrightness = Slider("    Dust tail brightness", h.DustBrightness, 0d, 5d);
            h.Striae = Slider("    Dust tail bands (striae)", h.Striae, 0d, 3d);
            h.ColorB = ColorSliders("    Dust tail colour", h.ColorB);

            h.LightSource = TextRow("    Driven by (a star; empty = the one it orbits):", h.LightSource);
        }

        // The magnetic axis's own sweep; the disk's is set with the spin above.
        private static void DrawMagneticAxis(BlackHoleDefinition h)
        {
            // Writes the same BeamPeriod and BeamTilt that DrawHole uses for the jet sweep, here
            // with a range of up to 30 seconds.
            h.BeamPeriod = Slider("    Magnetic axis: seconds per sweep (0 = along the normal)",
                h.BeamPeriod, 0d, 30d, "0.00");
            if (h.BeamPeriod > 0d)
            {
                h.BeamTilt = Slider("    Magnetic axis: tilt from the spin axis (deg)", h.BeamTilt, 0d, 90d, "0");
            }
        }

        // The object's own placement: its length unit, its orientation, its quality and how far
        // out it is drawn.
        private static void DrawPlacement(BlackHoleDefinition h)
        {
            // Black holes set their horizon radius in DrawHole, so only other kinds show the
            // length unit here. When the body is known, the size in metres is shown beside it.
            if (!h.IsBlackHole)
            {
                // The unit in meters, with what it works out to beside it.
                CelestialBody placed = h.Body;
                string unit = placed != null ? " = " + FormatLength(h.HorizonMeters(placed)) : string.Empty;
                h.HorizonRadiusMeters = Slider("    Length unit (m; 0 = automatic)" + unit,
                    h.HorizonRadiusMeters, 0d, 1e11, "0");
            }

            // A normal of near-zero length (squared under 1e-24) is shown as straight up. The
            // sliders show the normalized components.
            Vector3d n = h.Normal.sqrMagnitude > 1e-24 ? h.Normal.normalized : Vector3d.up;
            double x = Slider("    Orientation: normal X", n.x, -1d, 1d, "0.000");
            double y = Slider("    Orientation: normal Y", n.y, -1d, 1d, "0.000");
            double z = Slider("    Orientation: normal Z", n.z, -1d, 1d, "0.000");
            // A new normal is stored only when a slider moved, and unnormalized. Example: from
            // (0,1,0), moving X to 0.5 stores (0.5,1,0), which shows next frame as
            // (0.447,0.894,0). A vector of near-zero length is rejected.
            if (x != n.x || y != n.y || z != n.z)
            {
                if (x * x + y * y + z * z > 1e-12)
                {
                    h.Normal = new Vector3d(x, y, z);
                }
            }

            // The slider runs from 16 to 5000. The result is then clamped to 1..1e6 and cut to an
            // int.
            h.Steps = (int)Math.Max(1d, Math.Min(Slider("    Quality (ray steps; lower = faster)",
                h.Steps, 16d, 5000d, "0"), 1e6d));
            h.BoundRadius = Slider("    Drawn out to (units; 0 = automatic)", h.BoundRadius, 0d, 5000d, "0");
        }

        // A length in the units a reader of the settings knows it by: AU (from a tenth of one),
        // km and m.
        private static string FormatLength(double meters)
        {
            // Example: 3e10 m gives "0.201 AU", 25000 m gives "25 km", and 950 m gives "950 m".
            // Kilometres get thousands separators, as in "12,346 km" for 12345678 m.
            const double MetersPerAU = 1.495978707e11;
            if (meters >= 1.495978707e10)
            {
                return (meters / MetersPerAU).ToString("0.###", CultureInfo.InvariantCulture) + " AU";
            }

            return meters >= 10000d
                ? (meters / 1000d).ToString("#,0", CultureInfo.InvariantCulture) + " km"
                : meters.ToString("0.#", CultureInfo.InvariantCulture) + " m";
        }

        /// <summary>
        /// Each channel runs from 0 to 2, so a colour can be brighter than white. A new value is
        /// always returned, so the caller's field is reassigned on every draw.
        /// </summary>
        private static Double3 ColorSliders(string label, Double3 c)
        {
            GUILayout.Label(label + ":");
            double r = Slider(label + "  red", c.X, 0d, 2d);
            double g = Slider(label + "  green", c.Y, 0d, 2d);
            double b = Slider(label + "  blue", c.Z, 0d, 2d);
            return new Double3(r, g, b);
        }

        // The procedural family's rules: belts, Kuiper belts and comet tails placed round every
        // star by rule. "Place them again" plans them anew.
        private void DrawProcedural()
        {
            // The rules are read here. Every change goes back through SetProceduralRule as a key
            // and a string, never written into rules directly.
            SettingsValues rules = BlackHoles.ProceduralRules;
            GUILayout.Label("  Procedural objects: belts, Kuiper belts and comet tails placed "
                + "round every star by rule:");
            RuleToggle("    On", ProceduralObjects.Enabled, rules);
            if (!rules.Get(ProceduralObjects.Enabled))
            {
                return;
            }

            int seed = rules.Get(ProceduralObjects.Seed);
            // The seed is shown as a double and cut back to an int. It is written only when the
            // whole number changes, so dragging within one integer does nothing.
            double newSeed = Slider("    Seed (varies them all)", seed, 0d, 1000d, "0");
            if ((int)newSeed != seed)
            {
                BlackHoles.SetProceduralRule(ProceduralObjects.Seed.Key, ((int)newSeed).ToString(CultureInfo.InvariantCulture));
            }

            RuleToggle("    Asteroid belts in the widest gap", ProceduralObjects.Belts, rules);
            RuleSlider("      Share of stars with one", ProceduralObjects.BeltChance, rules, 0d, 1d);
            RuleSlider("      Least gap (ratio of orbits)", ProceduralObjects.BeltMinGap, rules, 1.1d, 5d);
            RuleSlider("      Planets are at least (radius, m)", ProceduralObjects.PlanetMinRadius, rules, 0d, 1e6d, "0");

            RuleToggle("    Kuiper belts beyond the outermost planet", ProceduralObjects.OuterDisks, rules);
            RuleSlider("      Share of stars with one", ProceduralObjects.OuterDiskChance, rules, 0d, 1d);

            RuleToggle("    Comet tails", ProceduralObjects.Comets, rules);
            RuleSlider("      On bodies up to (radius, m)", ProceduralObjects.CometMaxRadius, rules, 0d, 2e5d, "0");
            RuleSlider("      With eccentricity at least", ProceduralObjects.CometMinEccentricity, rules, 0d, 1d);

            RuleSlider("    Variety", ProceduralObjects.Variety, rules, 0d, 1d);
            RuleSlider("    Stars' temperature (K)", ProceduralObjects.StarTemperature, rules, 1000d, 40000d, "0");

            // Counts the definitions marked procedural, whether placed by rule or kept.
            int made = BlackHoles.Definitions.FindAll(d => d.Procedural).Count;
            GUILayout.BeginHorizontal();
            GUILayout.Label("    " + made + " placed.", GUILayout.Width(200f));
            if (GUILayout.Button("Place them again"))
            {
                BlackHoles.PlanProcedural();
            }

            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// When clicked, writes the opposite of the current value as "True" or "False".
        /// </summary>
        private static void RuleToggle(string label, BoolSetting setting, SettingsValues r)
        {
            bool value = r.Get(setting);
            if (Toggle(label, value) != value)
            {
                BlackHoles.SetProceduralRule(setting.Key, value ? "False" : "True");
            }
        }

        /// <summary>
        /// Writes only when the slider moved. The value is first clamped to the setting's own Min
        /// and Max, which can be narrower than the slider's range, then written in round-trip "R"
        /// form with the invariant culture so a comma never replaces the decimal point.
        /// </summary>
        private static void RuleSlider(string label, DoubleSetting setting, SettingsValues r,
            double min, double max, string format = "0.00")
        {
            double value = r.Get(setting);
            double next = Slider(label, value, min, max, format);
            if (next != value)
            {
                double clamped = Math.Min(Math.Max(next, setting.Min), setting.Max);
                BlackHoles.SetProceduralRule(setting.Key,
                    clamped.ToString("R", CultureInfo.InvariantCulture));
            }
        }

        // Adding one to the game: a body, then the kind. Its own settings open for it, and Save
        // keeps it.
        private void DrawAddObject()
        {
            // Nothing is offered until FlightGlobals exists and lists at least one body.
            var bodies = FlightGlobals.fetch != null ? FlightGlobals.Bodies : null;
            if (bodies == null || bodies.Count == 0)
            {
                return;
            }

            GUILayout.Label("  Add an object round a body (no vessels; drawn by the shader):");
            // The clamp keeps the index in range if the body list shrank.
            _addBody = Math.Min(Math.Max(_addBody, 0), bodies.Count - 1);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("<", GUILayout.Width(30f)))
            {
                // The arrows wrap around. Example: with 5 bodies, "<" at index 0 gives (0 + 4) % 5
                // = 4, and ">" at 4 gives 0.
                _addBody = (_addBody + bodies.Count - 1) % bodies.Count;
            }

            CelestialBody body = bodies[_addBody];
            GUILayout.Label("    " + (body != null ? body.bodyName : "?"), GUILayout.Width(200f));
            if (GUILayout.Button(">", GUILayout.Width(30f)))
            {
                _addBody = (_addBody + 1) % bodies.Count;
            }

            GUILayout.EndHorizontal();

            _addKind = GUILayout.SelectionGrid(_addKind, SpaceObjects.KindNames, 3);
            if (body != null && GUILayout.Button("Add a " + SpaceObjects.KindName((SpaceObjectKind)_addKind)
                + " round " + body.bodyName))
            {
                BlackHoles.Add(body.bodyName, (SpaceObjectKind)_addKind);
                // The new object is taken to be the last definition and is opened at once, so its
                // settings appear right away.
                _openHole = BlackHoles.Definitions.Count - 1;
                _status = "Added; set it up below its name and Save to keep it";
            }
        }

        /// <summary>
        /// Every header, toggle and slider in this window goes through these three wrappers around
        /// Gui.
        /// </summary>
        private static void Header(string text)
        {
            Gui.Header(text);
        }

        private static bool Toggle(string label, bool value)
        {
            return Gui.Toggle(label, value);
        }

        private static double Slider(string label, double value, double min, double max, string format = "0.00")
        {
            return Gui.Slider(label, value, min, max, format);
        }
    }
}
