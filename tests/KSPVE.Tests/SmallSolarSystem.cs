using System;
using System.Collections.Generic;
using System.IO;
using KSPVE.Core;
using KSPVE.Pure.Config;

namespace KSPVE.Tests
{
    /// <summary>
    /// A feature's tests in this process, each on its own small solar system (the Sun, Kerbin, the
    /// Mun) over a temporary game folder; after each, the game's statics are cleared, the feature's
    /// state reset and the folder deleted.
    /// </summary>
    public abstract class SmallSolarSystem : IDisposable
    {
        protected readonly string _root = Path.Combine(Path.GetTempPath(), "kspve-system-" + Guid.NewGuid().ToString("N"));
        protected readonly CelestialBody _sun, _kerbin, _mun;

        protected SmallSolarSystem()
        {
            Directory.CreateDirectory(Path.Combine(_root, "GameData"));
            KSPUtil.ApplicationRootPath = _root;
            _sun = new CelestialBody { bodyName = "Sun", isStar = true, rotates = true, rotationPeriod = 432000, Radius = 2.616e8, gravParameter = 1.1723328e18 };
            _kerbin = Orbiting("Kerbin", _sun, 1.36e10, 6e5, 3.5316e12);
            _mun = Orbiting("Mun", _kerbin, 1.2e7, 2e5, 6.5e10);
            FlightGlobals.Bodies = new List<CelestialBody> { _sun, _kerbin, _mun };
            FlightGlobals.fetch = new FlightGlobals();
            Planetarium.fetch = new Planetarium { Sun = _sun, Home = _kerbin };
        }

        public void Dispose()
        {
            FlightGlobals.Bodies = new List<CelestialBody>();
            FlightGlobals.fetch = null;
            Planetarium.fetch = null;
            GameDatabase.Instance = new GameDatabase();
            ResetFeature();
            Directory.Delete(_root, true);
        }

        /// <summary>The feature's own state (and any objects a test made) as no config gives it, with the database emptied.</summary>
        protected abstract void ResetFeature();

        protected static CelestialBody Orbiting(string name, CelestialBody parent, double sma, double radius = 0, double mu = 0) =>
            new CelestialBody { bodyName = name, Radius = radius, gravParameter = mu, orbit = new Orbit { referenceBody = parent, semiMajorAxis = sma } };

        /// <summary>The configs as files under GameData, read by the feature T as Features.Create finds it.</summary>
        private protected List<ConfigIssue> Load<T>(params string[] configs) where T : Feature
        {
            for (int i = 0; i < configs.Length; i++) File.WriteAllText(Path.Combine(_root, "GameData", i + ".cfg"), configs[i]);
            GameDatabase.Instance = new GameDatabase();
            GameDatabase.Instance.Load(Path.Combine(_root, "GameData"));
            var issues = new List<ConfigIssue>();
            Features.Create(new List<ConfigIssue>());
            Features.Get<T>().Load(issues);
            return issues;
        }
    }
}
