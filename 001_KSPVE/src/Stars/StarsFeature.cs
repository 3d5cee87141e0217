/*
 * Hooks the star effects into the feature system: loading the star configuration, keeping a
 * StarRenderer on the scaled-space camera, and drawing the settings panel. Update refreshes the
 * wind's reference distance every five seconds. It then enables or disables the renderer according
 * to the feature and user switches, adding the renderer only when it is needed. DrawSettings shows
 * the user's controls, then a readout of the current body's star. The readout is rebuilt at most
 * twice a second from the activity, wind and CME forecasts. Buttons there inject a test CME aimed
 * at that body or clear the injected ones.
 */
using System;
using System.Collections.Generic;
using KSPVE.Core;
using KSPVE.Pure.Config;
using KSPVE.Pure.Numerics;
using UnityEngine;

namespace KSPVE.Stars
{
    /// <summary>The interactive star effects: magnetic prominences and coronal loops on the star, with a
    /// readout of the star's activity and solar wind and a test eruption.</summary>
    internal sealed class StarsFeature : Feature
    {
        /// <summary>
        /// Starts in the past so the first Update refreshes the reference at once.
        /// </summary>
        private float _referenceChecked = -100f;
        private const string ScaledCameraName = "Camera ScaledSpace";
        // Reused buffer for the camera list; GetAllCameras needs an array at least allCamerasCount long.
        private static Camera[] _cameras = new Camera[32];

        public override string Name { get { return "Stars"; } }
        public override int Order { get { return 50; } }
        public override string SettingsTitle { get { return "Stars: prominences and loops"; } }

        public override void Load(List<ConfigIssue> issues)
        {
            StarWorld.Load(issues);
        }

        public override void Update(bool allowed)
        {
            if (Time.realtimeSinceStartup - _referenceChecked > 5f)
            {
                _referenceChecked = Time.realtimeSinceStartup;
                // A failure is logged and swallowed, so the renderer is still attached below.
                try { StarWorld.UpdateReference(); }
                catch (Exception e) { Log.Exception("Setting the wind's reference distance failed", e); }
            }
            AttachRenderer(allowed && StarSettings.Enabled);
        }

        private static void AttachRenderer(bool enabled)
        {
            int count = Camera.allCamerasCount;
            // Grown to twice the current count, so a slowly rising camera count does not
            // reallocate each frame.
            if (_cameras.Length < count) _cameras = new Camera[count * 2];
            // The returned count is the number actually written, which is what the loop uses.
            count = Camera.GetAllCameras(_cameras);
            for (int i = 0; i < count; i++)
            {
                Camera camera = _cameras[i];
                // Only the first camera with this exact name is handled. The method returns after
                // it.
                if (camera == null || camera.name != ScaledCameraName) continue;
                StarRenderer renderer = camera.GetComponent<StarRenderer>();
                if (renderer == null)
                {
                    // When disabled and no renderer exists yet, none is created.
                    if (!enabled) return;
                    renderer = camera.gameObject.AddComponent<StarRenderer>();
                    Log.Info("Star renderer attached to " + camera.name + ".");
                }
                // Disabling the component runs its OnDisable, which detaches its command buffer.
                if (renderer.enabled != enabled) renderer.enabled = enabled;
                return;
            }
        }

        public override CfgNode UserNode()
        {
            return StarSettings.ToNode();
        }

        public override void ResetToDefaults()
        {
            // Built-in defaults are restored first. Every game database node under
            // StarWorld.NodeName is then read over them, in the order returned.
            StarSettings.Reset();
            if (GameDatabase.Instance != null)
            {
                foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes(StarWorld.NodeName))
                    StarSettings.Read(KspConfig.ToCfg(node));
            }
        }

        private static readonly string[] ViewNames = { "Eye (realistic)", "H-alpha telescope", "Extreme UV" };

        public override void DrawSettings()
        {
            StarSettings.Enabled = KSPVE.UI.Gui.Toggle("Prominences and loops", StarSettings.Enabled);
            if (!StarSettings.Enabled) return;
            int view = KSPVE.UI.Gui.Choice("View of the star's magnetic structures", (int)StarSettings.View, ViewNames, 3);
            // The choice is cast back to the enum only when it falls within the three named views.
            if (view >= 0 && view < ViewNames.Length) StarSettings.View = (KSPVE.Pure.Stars.StarView)view;
            KSPVE.UI.Gui.Note(StarSettings.View == KSPVE.Pure.Stars.StarView.Eye
                ? "Realistic white-light prominences and loops."
                : StarSettings.View == KSPVE.Pure.Stars.StarView.HAlpha
                    ? "A hydrogen-alpha telescope's view (656.3 nm): prominences and loops glow red-orange."
                    : "An extreme-ultraviolet telescope's view (17.1 nm, shown in gold): hot loops appear in gold.");
            // Visibility runs from 0 to 4 and loop size from 0.5 to 5. Loop size scales loop
            // height linearly and width by its square root in the renderer.
            StarSettings.Visibility = KSPVE.UI.Gui.Slider("Magnetic structures visibility", StarSettings.Visibility, 0d, 4d, "0.00");
            StarSettings.LoopSize = KSPVE.UI.Gui.Slider("Prominence and loop size (1 = real)", StarSettings.LoopSize, 0.5, 5d, "0.00");
            KSPVE.UI.Gui.Header("The star now");
            if (FlightGlobals.fetch == null || FlightGlobals.Bodies == null || Planetarium.fetch == null)
            {
                KSPVE.UI.Gui.Note("Available once a game is loaded.");
                return;
            }
            // Falls back to the home body when there is no current main body.
            CelestialBody body = FlightGlobals.currentMainBody ?? FlightGlobals.GetHomeBody();
            CelestialBody star = StarWorld.StarOf(body);
            StarEntry entry = StarWorld.Entry(star);
            if (entry == null) { KSPVE.UI.Gui.Note("No star found."); return; }
            // The readout is rebuilt at most every half second. An exception while building it
            // becomes a single line with its message.
            if (Time.realtimeSinceStartup - _readoutAt > 0.5f)
            {
                _readoutAt = Time.realtimeSinceStartup;
                try { _readout = Readout(entry, body, star); }
                catch (Exception e) { _readout = new[] { "Could not work out the star's state: " + e.Message }; }
            }
            foreach (string line in _readout) GUILayout.Label(line);
            GUILayout.BeginHorizontal();
            // Any "^N" in the display name is removed from the button text.
            if (GUILayout.Button("Launch a CME now (towards " + body.bodyDisplayName.Replace("^N", "") + ")"))
                LaunchTest(entry, body, star);
            if (GUILayout.Button("Clear test CMEs", GUILayout.Width(130f))) entry.Activity.ClearInjected();
            GUILayout.EndHorizontal();
        }

        private string[] _readout = new string[0];
        private float _readoutAt = -100f;

        private string[] Readout(StarEntry entry, CelestialBody body, CelestialBody star)
        {
            var lines = new List<string>();
            double ut = Planetarium.GetUniversalTime();
            KSPVE.Pure.Stars.StarActivity activity = entry.Activity;
            double phase = activity.Phase(ut);
            double level = activity.Level(ut);
            // Cycle period is in seconds and divided by 365.25 days. Example: 3.47e8 s shows as 11
            // years.
            lines.Add(string.Format("{0}: {1:0} K, cycle {2} at {3:0}% ({4}) of {5:0.#} years, activity {6:0.00}",
                star.bodyName, entry.Profile.Temperature, activity.CycleIndex(ut), phase * 100.0,
                PhaseName(phase), entry.Profile.CyclePeriod / (365.25 * 86400.0), level));
            var regions = activity.RegionsAt(ut);
            // Flares of the last 86400 seconds. The biggest is chosen by flux, and the text stays
            // "none" if no flare has positive flux.
            var flares = activity.FlaresBetween(ut - 86400.0, ut);
            string strongest = "none";
            double strongestFlux = 0d;
            foreach (KSPVE.Pure.Stars.StarFlare flare in flares)
            {
                if (flare.Flux > strongestFlux) { strongestFlux = flare.Flux; strongest = flare.Class; }
            }
            lines.Add(string.Format("{0} active regions, {1} flares in the last day (biggest {2})",
                regions.Count, flares.Count, strongest));

            // The body's position relative to the star, in the star's model frame.
            Double3 toBody = StarWorld.ToModel(star, body.position - star.position);
            double distance = toBody.Length;
            CelestialBody windSource;
            KSPVE.Pure.SpaceWeather.SolarWindState state = StarWorld.WindAt(body, ut, out windSource);
            // Units converted for display: metres to AU by 1.495978707e11, m/s to km/s, per m³ to
            // per cm³, and tesla to nanotesla. The CME flag shows when InCme is above 0.5.
            lines.Add(string.Format("Solar wind at {0} ({1:0.00} AU): {2:0} km/s, {3:0.0} /cm3, B {4:0.0} nT (north {5:+0.0;-0.0} nT), particles x{6:0}{7}",
                body.bodyName, distance / 1.495978707e11, state.Speed / 1000.0, state.Density / 1.0e6,
                state.FieldStrength * 1.0e9, state.FieldNorth * 1.0e9, state.EnergeticParticles, state.InCme > 0.5 ? ", INSIDE A CME" : ""));

            KSPVE.Pure.Stars.StarWind wind = entry.Wind;
            // Forecasts within 30 days ahead. Only the first returned entry is shown.
            var incoming = wind.Incoming(toBody, ut, 30.0 * 86400.0);
            if (incoming.Count > 0)
            {
                KSPVE.Pure.Stars.CmeForecast forecast = incoming[0];
                // Once the CME has arrived, the time until it departs is shown, otherwise the time
                // until arrival.
                string when = forecast.HasArrived(ut)
                    ? "passing now, ends in " + Span(forecast.Departure - ut)
                    : "arrives in " + Span(forecast.Arrival - ut);
                lines.Add(string.Format("CME heading for {0}: {1} launched {2} ago at {3:0} km/s, {4:0} deg wide, {5} ({6:0} km/s at the shock; expected storm: {7})",
                    body.bodyName, forecast.Cme.Source, Span(ut - forecast.Cme.LaunchTime), forecast.Cme.LaunchSpeed / 1000.0,
                    forecast.Cme.HalfWidth * 2.0 * 180.0 / Math.PI, when, forecast.Speed / 1000.0, forecast.StormClass));
            }
            else lines.Add("No CME on its way to " + body.bodyName + " within 30 days.");

            var cmes = activity.CmesBetween(ut, ut + 20.0 * 86400.0);
            KSPVE.Pure.Stars.Cme next = null;
            // Takes the first CME in the returned order whose launch is strictly after now, within
            // the next 20 days.
            foreach (KSPVE.Pure.Stars.Cme cme in cmes) if (cme.LaunchTime > ut) { next = cme; break; }
            if (next != null)
            {
                KSPVE.Pure.Stars.CmeForecast forecast = wind.Forecast(next, toBody);
                // A NaN arrival time is read as the CME missing the body.
                string arrives = double.IsNaN(forecast.Arrival) ? "it misses " + body.bodyName
                    : "arrives at " + body.bodyName + " " + Span(forecast.Arrival - ut) + " from now";
                lines.Add(string.Format("Next CME: in {0} from {1}, {2:0} km/s, {3:0} deg wide; {4}",
                    Span(next.LaunchTime - ut), next.Source, next.LaunchSpeed / 1000.0, next.HalfWidth * 2.0 * 180.0 / Math.PI, arrives));
            }
            else lines.Add("Next CME: none in the next 20 days.");
            return lines.ToArray();
        }

        /// <summary>
        /// Maps cycle phase from 0 to 1 onto a name by fixed thresholds. Example: 0.3 falls between
        /// 0.28 and 0.46 and reads "maximum".
        /// </summary>
        private static string PhaseName(double phase)
        {
            if (phase < 0.08) return "minimum";
            if (phase < 0.28) return "rising";
            if (phase < 0.46) return "maximum";
            if (phase < 0.9) return "declining";
            return "approaching minimum";
        }

        /// <summary>
        /// Formats a duration with invariant digits. Negative values become zero. Example: 93784 s
        /// gives "1 d 2 h", 3725 s gives "1 h 2 min", and under an hour only minutes show.
        /// </summary>
        private static string Span(double seconds)
        {
            seconds = Math.Max(seconds, 0d);
            double days = Math.Floor(seconds / 86400.0);
            double hours = Math.Floor((seconds - days * 86400.0) / 3600.0);
            if (days >= 1.0) return days.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " d "
                + hours.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " h";
            // Reached only when under one day, so subtracting whole hours leaves the seconds
            // within the hour.
            double minutes = Math.Floor((seconds - hours * 3600.0) / 60.0);
            if (hours >= 1.0) return hours.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " h "
                + minutes.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " min";
            return minutes.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " min";
        }

        /// <summary>A test eruption: a fast, very wide ejection straight at the body, from wherever the star
        /// is facing it right now. Injected, so it does not disturb the star's natural activity.</summary>
        private static void LaunchTest(StarEntry entry, CelestialBody body, CelestialBody star)
        {
            double ut = Planetarium.GetUniversalTime();
            Double3 toBody = StarWorld.ToModel(star, body.position - star.position);
            // A body less than a metre from the star's centre gives no direction to normalise, so
            // nothing is launched.
            if (toBody.Length < 1.0) return;
            Double3 direction = toBody.Normalized();
            var cme = new KSPVE.Pure.Stars.Cme
            {
                Id = 2000000000L + (long)(ut % 10000000d),
                LaunchTime = ut,
                Latitude = Math.Asin(Math.Max(-1d, Math.Min(1d, direction.Y))),
                Longitude = Math.Atan2(direction.Z, direction.X),
                LaunchSpeed = 1.5e6,
                HalfWidth = 0.6108652381980153,  // 35 degrees: a wide halo event
                Drag = entry.Profile.Drag,
                WindSpeed = entry.Profile.WindSpeed,
                StarRadius = star.Radius > 1.0e6 ? Math.Min(star.Radius, 5.0e10) : 6.957e8,
                FlareFlux = 2e-4,
                Helicity = 1.0,
                AxisAngle = -80.0 * 2.0 * Math.PI / 360.0,
                Impact = 0.10,
                CloudField = 2e-8,
                Source = "Test launch",
            };
            // The test CME is injected into the activity model. The Clear test CMEs button removes
            // it through ClearInjected.
            entry.Activity.Inject(cme);
            Log.Info("Test CME launched from " + star.bodyName + " towards " + body.bodyName + ".");
        }
    }
}
