using KSPVE.Pure.Lighting;
using UnityEngine;

namespace KSPVE.Core
{
    /// <summary>What the active camera is currently showing, for anything view-specific.</summary>
    public enum ViewMode
    {
        /// <summary>
        /// Zero makes default(ViewMode) equal Other, which is also what unrecognised scenes get.
        /// </summary>
        Other = 0,
        MainMenu,
        SpaceCenter,
        Editor,
        TrackingStation,
        Flight,
        Map,
        Iva,
    }

    /// <summary>
    /// One celestial body's state, as plain data: no KSP object reference is held across frames.
    /// </summary>
    public struct BodyInfo
    {
        public string Name;
        public double RadiusMeters;
        public double Albedo;
        public bool   HasAtmosphere;
        public double AtmosphereDepthMeters;
        public bool   IsStar;
    }

    /// <summary>
    /// One star, with its distance from and direction to the active vessel computed each frame.
    /// Only the Sun fills FluxWattsPerM2/IlluminanceLux; other stars leave them NaN.
    /// </summary>
    public struct StarInfo
    {
        public string  Name;
        /// <summary>
        /// This is a zero vector when the vessel is at the star's own position.
        /// </summary>
        public Vector3d DirectionFromVessel;   // unit, world space
        public double  DistanceMeters;
        /// <summary>
        /// This is also NaN for the Sun when the distance is zero.
        /// </summary>
        public double  FluxWattsPerM2;
        public double  IlluminanceLux;
    }
}
