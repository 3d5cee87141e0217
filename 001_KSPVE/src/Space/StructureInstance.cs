// One instance of a structure: its config, the config entry it started
// from, the body it belongs to, and the particle set drawn about it.
using System;
using KSPVE.Pure.Config;
using KSPVE.Pure.Numerics;
using KSPVE.Pure.Space.Particles;
using KSPVE.UI;

namespace KSPVE.Space
{
    // One instance of whatever its config says it is, edited from the
    // panel or loaded from a config.
    internal sealed class StructureInstance
    {
        public StructureConfig Config;

        // The .cfg entry this instance started from; only instances that
        // have one can be reset to their config from the panel.
        public StructureConfig FromConfig;

        // Added from the panel; only such instances can be removed.
        public bool AddedInGame;

        // Edited from the panel (the panel says so).
        public bool Edited;

        public string Title
        {
            // Slot counts from zero. Slot 1 shows as "#2", and slot 0 shows no number.
            get { return Config.Body + " " + StructureSettings.KindName(Config.Kind) + (Config.Slot > 0 ? " #" + (Config.Slot + 1) : string.Empty); }
        }

        public CelestialBody Body
        {
            get
            {
                // Only a found body is cached. A failed lookup is tried again on the next access.
                if (_body != null)
                {
                    return _body;
                }

                if (FlightGlobals.fetch == null || FlightGlobals.Bodies == null)
                {
                    return null;
                }

                // The internal name is matched first, then the display name with "^N" removed and
                // trimmed.
                _body = FlightGlobals.Bodies.Find(b => b != null && b.bodyName == Config.Body) ??
                    FlightGlobals.Bodies.Find(b => b != null && !string.IsNullOrEmpty(b.bodyDisplayName) &&
                        b.bodyDisplayName.Replace("^N", string.Empty).Trim() == Config.Body);

                return _body;
            }
        }

        private CelestialBody _body;

        public StructureContext Context;

        // The particles drawn about the body. Version bumps on an edit;
        // GeneratedUt/At/Version mark when the set was built and off what.
        public readonly ParticleSet Set = new ParticleSet();
        public int Version;
        /// <summary>
        /// These starting values mean the set has never been built. Version starts at 0, so it
        /// never equals -1.
        /// </summary>
        public double GeneratedUt = double.NaN;
        public float GeneratedAt = -100f;
        public int GeneratedVersion = -1;

        // A panel edit: marks the instance edited and bumps its version.
        public void Changed()
        {
            Edited = true;
            Version++;
        }
    }
}
