using System.Collections.Generic;
using KSPVE.Pure.Space;

namespace KSPVE.Core {
    /// <summary>
    /// Snapshot of stock game state for one frame, shared by every feature. Filled by
    /// SceneContextBuilder from LateUpdate; features read only.
    /// The lists are refreshed, not reallocated, so they keep their capacity.
    /// </summary>
    public sealed class SceneContext {
        /// <summary>
        /// Taken from the engine's frame counter, which starts at 1.
        /// </summary>
        public long FrameIndex;
        public GameScenes Scene;
        public ViewMode View;
        public string ActiveVesselName;

        // Active vessel state
        public string MainBodyName;
        public bool InAtmosphere;
        /// <summary>
        /// NaN until a value is written.
        /// </summary>
        public double AltitudeMeters = double.NaN;
        public double AtmosphereDensity;
        public double Mach;
        /// <summary>
        /// The self-test treats Stars[0] as the home star.
        /// </summary>
        public readonly List<StarInfo> Stars = new List<StarInfo>();

        public readonly List<BodyInfo> Bodies = new List<BodyInfo>();

        // Floating origin diagnostics
        public int OriginShiftsThisFrame;
        public Vector3d KrakensbaneVelocity;
    }
}
