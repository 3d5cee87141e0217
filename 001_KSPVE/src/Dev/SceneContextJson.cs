/*
 * Serializes one SceneContext into a JsonWriter as a single object. Scalar fields come first:
 * frame, scene, view, vessel, main body and flight state. These are followed by a "stars" array
 * and a "bodies" array with one object per entry, in list order. Vectors are written as one
 * comma-separated string rather than as nested objects.
 */
using System.Globalization;
using KSPVE.Core;
using KSPVE.Pure;

namespace KSPVE.Dev
{
    internal static class SceneContextJson
    {
        public static void Write(JsonWriter w, SceneContext c)
        {
            // The writer must be at a position where a value is allowed, such as inside an array
            // or after Name, because this starts a new object.
            w.BeginObject()
                .Property("frame", c.FrameIndex)
                .Property("scene", c.Scene.ToString())
                .Property("view", c.View.ToString())
                .Property("activeVessel", c.ActiveVesselName)
                .Property("mainBody", c.MainBodyName)
                .Property("altitude", c.AltitudeMeters)
                .Property("inAtmosphere", c.InAtmosphere)
                .Property("atmosphereDensity", c.AtmosphereDensity)
                .Property("mach", c.Mach)
                .Property("originShiftsThisFrame", c.OriginShiftsThisFrame)
                .Property("krakensbaneVelocity", Format(c.KrakensbaneVelocity));

            // An empty star list produces an empty array, not a missing member.
            w.Name("stars").BeginArray();
            foreach (StarInfo s in c.Stars)
                w.BeginObject()
                    .Property("name", s.Name)
                    .Property("distance", s.DistanceMeters)
                    .Property("flux", s.FluxWattsPerM2)
                    .Property("illuminanceLux", s.IlluminanceLux)
                    .Property("direction", Format(s.DirectionFromVessel))
                 .EndObject();
            w.EndArray();

            w.Name("bodies").BeginArray();
            foreach (BodyInfo b in c.Bodies)
                w.BeginObject()
                    .Property("name", b.Name)
                    .Property("radius", b.RadiusMeters)
                    .Property("albedo", b.Albedo)
                    .Property("atmosphere", b.HasAtmosphere)
                    .Property("atmosphereDepth", b.AtmosphereDepthMeters)
                    .Property("isStar", b.IsStar)
                 .EndObject();
            w.EndArray();

            w.EndObject();
        }

        /// <summary>
        /// With "R" and the invariant culture, each component parses back exactly and commas appear
        /// only between components. For example, (1.5, 0, -2) gives "1.5,0,-2".
        /// </summary>
        private static string Format(Vector3d v)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:R},{1:R},{2:R}", v.x, v.y, v.z);
        }
    }
}
