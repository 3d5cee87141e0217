// The particle structures: StructureWorld holds and computes the scenes,
// StructureRenderer draws them on the ScaledCamera.
//
// Gated like every feature: the structures switched off, nothing
// configured, or the feature not allowed, and the renderer is not
// attached or is disabled.
using System;
using System.Collections.Generic;
using KSPVE.Core;
using KSPVE.Pure.Config;
using KSPVE.Pure.Numerics;
using KSPVE.Pure.Space.Particles;
using KSPVE.UI;
using UnityEngine;
using Random = UnityEngine.Random;

namespace KSPVE.Space
{
    /// <summary>
    /// Runs the particle-structure feature: Load hands config issues to StructureWorld, and Update
    /// advances StructureWorld every frame, then adds, enables or disables a StructureRenderer on
    /// the scaled-space camera. DrawSettings builds the in-game panel: a master switch, one
    /// collapsible editor per entry of StructureWorld.Instances, and a row for adding a structure.
    /// Editors change each instance's StructureConfig in place and call Changed on it, which marks
    /// it edited and bumps its Version. The panel keeps its state between frames in four fields:
    /// the index of the open editor, the typed body name, the chosen kind and a status line.
    /// UserNode and ResetToDefaults pass straight through to StructureWorld.
    /// </summary>
    internal sealed class StructuresFeature : Feature
    {
        private const string ScaledCameraName = "Camera ScaledSpace";

        public override string Name { get { return "Structures"; } }
        public override int Order { get { return 55; } }
        public override string SettingsTitle { get { return "Particle structures: evaporating planets, impact debris, synestias, super-puffs, ringed moons, rubble piles"; } }

        public override void Load(List<ConfigIssue> issues)
        {
            StructureWorld.Load(issues);
        }

        public override void Update(bool allowed)
        {
            // The world is updated before the gate is checked, so it keeps running even when
            // drawing is not allowed.
            StructureWorld.Update();

            // The renderer should run only when the feature is allowed, structures are switched on
            // and at least one instance exists.
            var shouldAttach = allowed && StructureWorld.Enabled && StructureWorld.Instances.Count > 0;

            var count = Camera.allCamerasCount;
            // The shared array grows only when it is too small, to twice the camera count, so
            // later frames allocate nothing. For example, 40 cameras with a 32-long array gives an
            // 80-long array.
            if (_cameras.Length < count)
            {
                _cameras = new Camera[count * 2];
            }
            // GetAllCameras returns how many cameras it wrote, and only that many entries are read
            // below.
            count = Camera.GetAllCameras(_cameras);

            for (var i = 0; i < count; i++)
            {
                var camera = _cameras[i];
                // Only the camera with this exact name gets the renderer; every other camera is
                // skipped.
                if (camera == null || camera.name != ScaledCameraName)
                {
                    continue;
                }

                var renderer = camera.GetComponent<StructureRenderer>();
                if (renderer == null)
                {
                    // No component is added just to be switched off. With no renderer and nothing
                    // to draw, the search simply ends.
                    if (!shouldAttach)
                    {
                        break;
                    }

                    renderer = camera.gameObject.AddComponent<StructureRenderer>();
                    Log.Info("Structure renderer attached to " + camera.name + ".");
                }

                // Disabling the renderer runs its OnDisable, which takes its command buffer off
                // the camera.
                if (renderer.enabled != shouldAttach)
                {
                    renderer.enabled = shouldAttach;
                }
                // Only the first camera with the matching name is handled.
                break;
            }
        }

        public override CfgNode UserNode()
        {
            return StructureWorld.UserNode();
        }

        public override void ResetToDefaults()
        {
            StructureWorld.ResetAll();
        }

        public override void DrawSettings()
        {
            // The toggle returns the current value when it is not clicked, so writing it back
            // every frame changes nothing until the user clicks.
            StructureWorld.Enabled = Gui.Toggle(string.Format(
                "Particle structures ({0} configured)", StructureWorld.Instances.Count), StructureWorld.Enabled);

            if (!StructureWorld.Enabled)
            {
                return;
            }

            Gui.Note("Clumps, puffs and grains on real orbits about their body (and its star): their places follow from the game's time, so the shapes are exact. Brightness is physical unless a setting says it is a display aid.");

            for (var i = 0; i < StructureWorld.Instances.Count; i++)
            {
                // DrawInstance returns true when it removed its instance. The list has then
                // shifted, so the loop stops for this frame instead of indexing past the change.
                if (DrawInstance(i))
                {
                    break;
                }
            }

            Gui.Header("Add a structure");

            GUILayout.BeginHorizontal();
            GUILayout.Label("Body:", GUILayout.Width(50f));

            // Pre-fill with the body currently in flight.
            if (string.IsNullOrEmpty(_newBody) && FlightGlobals.fetch != null)
            {
                // The field is filled with the current main body, or else the home body, only
                // while it is empty. Clearing it in flight refills it on the next frame.
                _newBody = (FlightGlobals.currentMainBody ?? FlightGlobals.GetHomeBody())?.bodyName ?? string.Empty;
            }

            _newBody = GUILayout.TextField(_newBody, GUILayout.Width(180f));
            GUILayout.EndHorizontal();

            _newKind = (StructureKind)Gui.Choice("What", (int)_newKind, StructureSettings.KindNames, 2);

            // A blank or all-space name adds nothing. The trimmed name is used, and the new
            // instance's editor is opened by storing its index.
            if (GUILayout.Button("Add") && !string.IsNullOrEmpty(_newBody.Trim()))
            {
                var instance = StructureWorld.Add(_newBody.Trim(), _newKind);
                _open = StructureWorld.Instances.IndexOf(instance);
                _status = instance.Title + " added (Save to keep)";
            }

            if (!string.IsNullOrEmpty(_status))
            {
                Gui.Note(_status);
            }
        }

        /// <summary>
        /// The index in StructureWorld.Instances of the one open editor, or -1 when none is open.
        /// It is an index, so a removal resets it to -1.
        /// </summary>
        private int _open = -1;
        private string _newBody = string.Empty;
        private string _status = string.Empty;
        private StructureKind _newKind;

        // One structure's editor: its switch, its kind (switching keeps the
        // settings they share), the presets of this kind, the parameters in
        // sections as StructureParam says, its colours, its lighting star,
        // the physics readout, and the reset and remove buttons.
        private bool DrawInstance(int index)
        {
            var instance = StructureWorld.Instances[index];
            var config = instance.Config;

            var open = _open == index;
            if (Gui.Toggle("  " + instance.Title + (config.Enabled ? string.Empty : " (off)") +
                (instance.Edited ? " (edited)" : string.Empty), open) != open)
            {
                // Clicking a header toggles it. Because only one index is stored, opening one
                // editor closes any other.
                _open = open ? -1 : index;
                open = !open;
            }

            if (!open)
            {
                return false;
            }

            GUI.changed = false;

            var drawn = Gui.Toggle("    Drawn", config.Enabled);
            if (drawn != config.Enabled)
            {
                config.Enabled = drawn;
                instance.Changed();
            }

            GUILayout.Label("    What it is (switching keeps the settings they share):");
            var kind = GUILayout.SelectionGrid((int)config.Kind, StructureSettings.KindNames, 2);
            if (kind != (int)config.Kind)
            {
                config.Kind = (StructureKind)kind;
                instance.Changed();
            }

            if (config.Kind == StructureKind.ToroidalPlanet)
            {
                Gui.Note("SPECULATIVE: no such planet is known, and a torus is unstable (Liu 2012). It is drawn only with the switch below on.");
            }

            GUILayout.Label("    Presets:");
            // Only presets of the instance's current kind are offered. Applying one counts as an
            // edit.
            foreach (var preset in StructureSettings.Presets)
            {
                if (preset.Kind != config.Kind)
                {
                    continue;
                }

                if (GUILayout.Button(new GUIContent("    " + preset.Name, preset.Description)))
                {
                    StructureSettings.Apply(preset, config);
                    instance.Changed();
                    _status = instance.Title + ": " + preset.Name + " (Save to keep)";
                }
            }

            var section = (string)null;

            // A header is drawn whenever a knob's Section differs from the one before it, so knobs
            // of one section must sit next to each other in Params or the header repeats.
            foreach (var knob in StructureSettings.Params)
            {
                if (!knob.UsedBy(config.Kind))
                {
                    continue;
                }

                if (knob.Section != section)
                {
                    section = knob.Section;
                    Gui.Header(section);
                }

                var value = config.N(knob.Key);
                double next;

                if (knob.Toggle)
                {
                    // Toggles are stored as 1.0 or 0.0 and read back as on when above 0.5.
                    next = Gui.Toggle("    " + knob.Label, value > 0.5) ? 1.0 : 0.0;
                }
                else
                {
                    // Log sliders: two decades either side of the default,
                    // capped at the knob's own bounds.
                    var lo = knob.Min;
                    var hi = knob.Max;

                    if (knob.Log)
                    {
                        // On a log knob the range runs from the default divided by 100 to the
                        // default times 100, kept within Min and Max. For example, default 0.5,
                        // Min 0.001 and Max 1000 give 0.005 to 50. With a default of 0, the 1e-12
                        // floor keeps the upper end above zero.
                        lo = Math.Max(knob.Min, knob.Default / 100.0);
                        hi = Math.Min(knob.Max, Math.Max(knob.Default, 1e-12) * 100.0);
                    }

                    // If clamping empties the range, the full bounds are used. For example, Min
                    // 10, Max 20 and default 0.05 give lo 10 and hi 5, so the slider uses 10 to
                    // 20.
                    if (hi <= lo)
                    {
                        lo = knob.Min;
                        hi = knob.Max;
                    }

                    // Four decimals are shown when the knob reaches 1000 or goes below 0.01,
                    // otherwise two.
                    next = Gui.Slider("    " + knob.Label, value, lo, hi, knob.Max >= 1000 || knob.Min < 0.01 ? "0.####" : "0.##");
                }

                if (next != value)
                {
                    // The value is written only when it changed, and it is clamped to the knob's
                    // own bounds whatever range the slider used.
                    config.Set(knob.Key, Math.Min(Math.Max(next, knob.Min), knob.Max));
                    instance.Changed();
                }
            }

            foreach (var colorKnob in StructureSettings.Colors)
            {
                if (!colorKnob.UsedBy(config.Kind))
                {
                    continue;
                }

                // Colours go through the same path: write only on change, then mark the instance
                // changed.
                var color = config.C(colorKnob.Key);
                var next = ColorSliders("    " + colorKnob.Label, color);

                if (next != color)
                {
                    config.Set(colorKnob.Key, next);
                    instance.Changed();
                }
            }

            // The star lighting the structure: empty means the nearest star
            // above it.
            var star = TextRow("    Star lighting it (empty = the nearest star above it)", config.LightSource);
            if (star != config.LightSource)
            {
                config.LightSource = star;
                instance.Changed();
            }

            DrawReadout(instance);

            GUILayout.BeginHorizontal();
            // Only an instance that came from a .cfg entry has a config to reset to, so the button
            // appears only then.
            if (instance.FromConfig != null && GUILayout.Button("Reset " + instance.Title + " to its config"))
            {
                StructureWorld.ResetToConfig(instance);
                _status = instance.Title + " reset to its config (Save to keep)";
            }

            var removed = false;
            // Only instances added from the panel can be removed. The caller is told through the
            // return value, and the open index is cleared because the list has shifted.
            if (instance.AddedInGame && GUILayout.Button("Remove " + instance.Title))
            {
                StructureWorld.Remove(instance);
                _open = -1;
                // The instance object is still held here, so its Title can be used after it leaves
                // the list.
                _status = instance.Title + " removed (Save to keep)";
                removed = true;
            }
            GUILayout.EndHorizontal();

            return removed;
        }

        private static Double3 ColorSliders(string label, Double3 color)
        {
            GUILayout.Label(label);
            var red = Gui.Slider("      red", color.X, 0.0, 2.0, "0.00");
            var green = Gui.Slider("      green", color.Y, 0.0, 2.0, "0.00");
            var blue = Gui.Slider("      blue", color.Z, 0.0, 2.0, "0.00");
            // The sliders run from 0 to 2, and any negative result is raised to 0.
            return new Double3(Math.Max(red, 0.0), Math.Max(green, 0.0), Math.Max(blue, 0.0));
        }

        private static string TextRow(string label, string value)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(300f));
            var next = GUILayout.TextField(value ?? string.Empty, GUILayout.Width(160f));
            GUILayout.EndHorizontal();
            return next;
        }

        // What the shared physics says this structure is: the evaporation
        // state, the density and envelope lambda, the Roche limit, the
        // corotation limit, the break-up spin, the escape speed. An
        // exception is printed rather than killing the panel.
        private static void DrawReadout(StructureInstance s)
        {
            // The readout needs both the computed context and a resolved body. Without either, the
            // section is left out.
            if (s.Context == null || s.Body == null)
            {
                return;
            }

            var c = s.Config;
            var ctx = s.Context;
            Gui.Header("What the physics says");

            try
            {
                switch (c.Kind)
                {
                    case StructureKind.EvaporatingPlanet:
                    {
                        var state = Structures.EvaporationNow(c, ctx);
                        GUILayout.Label(string.Format(
                            "    Atmosphere left {0:0.#}%; mass {1:0.###e+0} kg, radius {2:0} km, {3:0.###} million km from its star",
                            state.AtmosphereLeft * 100.0, state.Mass, state.Radius / 1e3, state.Distance / 1e9));
                        GUILayout.Label(string.Format(
                            "    Star's XUV flux at the planet {0:0.###e+0} W/m^2; Roche lobe {1:0} km, planet fills {2:0}% of it (Hill radius, where L1 and L2 are: {3:0} km)",
                            state.XuvFlux, state.LobeRadius / 1e3, state.FillFactor * 100.0, state.HillRadius / 1e3));
                        GUILayout.Label(string.Format(
                            "    Loss: energy-limited {0:0.###e+0} kg/s (Erkaev K {1:0.##}); Roche overflow {2:0.###e+0} kg/s; dust sublimation {3:0.###e+0} kg/s at {4:0} K; in use {5:0.###e+0} kg/s",
                            state.EnergyLimited, state.ErkaevK, state.RocheOverflow, state.DustSublimation,
                            state.SubstellarTemperature, state.Total));
                        break;
                    }

                    case StructureKind.SuperPuff:
                    {
                        // The density uses the visible radius, which is puffRadius times the
                        // body's radius. Below 100 kg/m^3 it is called a super-puff.
                        var meanDensity = Structures.MeanDensity(ctx.BodyMass,
                            c.N("puffRadius") * ctx.BodyRadius);
                        GUILayout.Label(string.Format(
                            "    Mean density {0:0.#} kg/m^3 over its visible radius ({1}); lambda = {2:0.#}",
                            meanDensity, meanDensity < 100.0 ? "a super-puff" : "denser than a super-puff",
                            Structures.EnvelopeLambda(ctx.BodyMass, ctx.BodyRadius,
                                c.N("atmTemperature"), c.N("envelopeMu"))));
                        break;
                    }

                    case StructureKind.RingingMoon:
                    {
                        // The body's mean density is its mass over a sphere's volume. For example,
                        // 4.19e21 kg over a 100 km radius (4.19e15 m^3) gives 1000 kg/m^3.
                        var density = ctx.BodyMass /
                            (4.0 / 3.0 * Math.PI * ctx.BodyRadius * ctx.BodyRadius * ctx.BodyRadius);
                        var roche = Structures.RocheLimit(ctx.BodyRadius, density, c.N("moonDensity"));
                        GUILayout.Label(string.Format(
                            "    Fluid Roche limit {0:0} km from the centre; the moon orbits at {1:0} km ({2})",
                            roche / 1e3, c.N("moonDistanceRoche") * roche / 1e3,
                            c.N("moonDistanceRoche") < 1.0 ? "inside it: it comes apart" : "outside it: it holds together"));
                        break;
                    }

                    case StructureKind.Synestia:
                    {
                        var corotation = c.N("corotation") * ctx.BodyRadius;
                        GUILayout.Label(string.Format(
                            "    Corotation limit {0:0} km: the inner structure turns once in {1:0.#} hours",
                            corotation / 1e3, 2.0 * Math.PI / Math.Sqrt(ctx.BodyMu /
                                (corotation * corotation * corotation)) / 3600.0));
                        break;
                    }

                    case StructureKind.RubblePile:
                    {
                        // This is the period of a circular orbit at the surface. A body spinning
                        // faster than this cannot hold loose material at its equator by gravity
                        // alone.
                        var breakup = 2.0 * Math.PI / Math.Sqrt(ctx.BodyMu /
                            (ctx.BodyRadius * ctx.BodyRadius * ctx.BodyRadius));
                        GUILayout.Label(string.Format(
                            "    Break-up spin: one turn in {0:0.##} hours at the equator", breakup / 3600.0));
                        break;
                    }

                    case StructureKind.ImpactDebris:
                    {
                        GUILayout.Label(string.Format(
                            "    Escape speed {0:0.##} km/s; {1} blobs still flying (the rest have fallen back)",
                            Math.Sqrt(2.0 * ctx.BodyMu / ctx.BodyRadius) / 1e3, s.Set.Count));
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                // Only the exception's message is shown in place of the readout, and the rest of
                // the panel keeps drawing.
                GUILayout.Label("    (" + e.Message + ")");
            }
        }

        /// <summary>
        /// One array shared by every instance of this class, reused across frames for the camera
        /// list and grown in Update when needed.
        /// </summary>
        private static Camera[] _cameras = new Camera[32];
    }
}
