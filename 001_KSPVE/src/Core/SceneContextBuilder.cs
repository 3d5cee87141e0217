/*
 * Copies per-frame scene state into a caller-owned SceneContext. Fill stamps the frame index,
 * scene, view mode and origin-shift data, and refreshes the body list. It then either resets the
 * vessel fields or fills them from the active vessel, adding one StarInfo per star. ResolveView
 * maps the loaded scene to a ViewMode. FillStars measures each star from the vessel's world
 * position, so it runs only when a vessel exists.
 */
using KSPVE.Pure.Lighting;
using UnityEngine;

namespace KSPVE.Core
{
    /// <summary>
    /// Fills a SceneContext from the live KSP singletons once per frame.
    /// </summary>
    internal static class SceneContextBuilder
    {
        /// <summary>
        /// ctx is reused across frames and overwritten in place, so every vessel field is assigned
        /// on both paths below and no value from an earlier frame leaks through.
        /// </summary>
        public static void Fill(SceneContext ctx, long frameIndex, FrameOfReference frame)
        {
            ctx.FrameIndex        = frameIndex;
            ctx.Scene             = HighLogic.LoadedScene;
            ctx.View              = ResolveView(ctx.Scene);
            ctx.OriginShiftsThisFrame = frame.ShiftsThisFrame;
            ctx.KrakensbaneVelocity   = frame.KrakensbaneVelocity;

            // The list is cleared before the vessel check, so with no active vessel it ends up
            // empty instead of holding the previous frame's stars.
            ctx.Stars.Clear();
            FillBodies(ctx);

            // ActiveVessel is read only in flight once FlightGlobals reports ready; any other
            // scene takes the no-vessel path.
            Vessel v = (HighLogic.LoadedSceneIsFlight && FlightGlobals.ready) ? FlightGlobals.ActiveVessel : null;
            if (v == null || v.mainBody == null)
            {
                ctx.ActiveVesselName           = null;
                ctx.MainBodyName               = null;
                ctx.AltitudeMeters             = double.NaN;
                ctx.InAtmosphere               = false;
                ctx.AtmosphereDensity          = 0.0;
                ctx.Mach                       = 0.0;
                return;
            }

            CelestialBody body             = v.mainBody;
            ctx.ActiveVesselName           = v.vesselName;
            ctx.MainBodyName               = body.bodyName;
            ctx.AltitudeMeters             = v.altitude;
            // A body without an atmosphere is never InAtmosphere; with a depth of 70000 m, 69999 m
            // counts as inside and 70000 m as outside.
            ctx.InAtmosphere               = body.atmosphere && (v.altitude < body.atmosphereDepth);
            ctx.AtmosphereDensity          = v.atmDensity;
            ctx.Mach                       = v.mach;
            FillStars(ctx, v.GetWorldPos3D());
        }

        private static ViewMode ResolveView(GameScenes scene)
        {
            switch (scene)
            {
                case GameScenes.FLIGHT:
                    // Map view is checked first, so it wins over an IVA or Internal camera mode.
                    if (MapView.MapIsEnabled) return ViewMode.Map;
                    CameraManager cm = CameraManager.Instance;
                    if (cm != null && (cm.currentCameraMode == CameraManager.CameraMode.IVA || cm.currentCameraMode == CameraManager.CameraMode.Internal)) return ViewMode.Iva;
                    return ViewMode.Flight;
                case GameScenes.EDITOR:         return ViewMode.Editor;
                case GameScenes.SPACECENTER:    return ViewMode.SpaceCenter;
                case GameScenes.TRACKSTATION:   return ViewMode.TrackingStation;
                case GameScenes.MAINMENU:       return ViewMode.MainMenu;
                default:                        return ViewMode.Other;
            }
        }

        private static void FillBodies(SceneContext ctx)
        {
            // Without FlightGlobals the list is emptied, so the next scene with bodies rebuilds
            // it.
            if (FlightGlobals.fetch == null) { ctx.Bodies.Clear(); return; }
            var bodies = FlightGlobals.Bodies;
            // The list is rebuilt only when the body count differs from the cached one; with an
            // equal count, the earlier build's entries are kept unchanged.
            if (ctx.Bodies.Count == bodies.Count) return;
            ctx.Bodies.Clear();
            foreach (CelestialBody b in bodies)
            {
                if (b == null) continue;
                ctx.Bodies.Add(new BodyInfo
                {
                    Name                  = b.bodyName,
                    RadiusMeters          = b.Radius,
                    Albedo                = b.albedo,
                    HasAtmosphere         = b.atmosphere,
                    AtmosphereDepthMeters = b.atmosphereDepth,
                    IsStar                = b.isStar,
                });
            }
        }

        private static void FillStars(SceneContext ctx, Vector3d from)
        {
            // With no Planetarium the Sun is null, so no star counts as the Sun and every flux
            // stays NaN.
            CelestialBody sun = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
            foreach (CelestialBody b in FlightGlobals.Bodies)
            {
                if (b == null || !b.isStar) continue;

                Vector3d toStar = b.position - from;
                double distance = toStar.magnitude;
                bool isSun      = (b == sun);

                // Only the Sun's flux is computed, from PhysicsGlobals.SolarLuminosity; any other
                // star leaves flux and illuminance NaN.
                double fluxSun = isSun && distance > 0.0
                    ? Photometry.FluxAtDistance(PhysicsGlobals.SolarLuminosity, distance)
                    : double.NaN;

                // A star at zero distance gets a zero direction instead of a division by zero, and
                // its flux stays NaN.
                var star = new StarInfo
                {
                    Name                  = b.bodyName,
                    DirectionFromVessel   = distance > 0.0 ? toStar / distance : Vector3d.zero,
                    DistanceMeters        = distance,
                    FluxWattsPerM2        = fluxSun,
                    IlluminanceLux        = double.IsNaN(fluxSun) ? double.NaN : Photometry.IlluminanceLux(fluxSun, 93.0),
                };
                // The Sun stays first in the list.
                if (isSun) ctx.Stars.Insert(0, star);
                else       ctx.Stars.Add(star);
            }
        }
    }
}
