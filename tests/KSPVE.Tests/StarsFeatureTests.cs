using System;
using System.Collections.Generic;
using System.IO;
using KSPVE.Core;
using KSPVE.Pure.Config;
using KSPVE.Pure.Numerics;
using KSPVE.Pure.SpaceWeather;
using KSPVE.Pure.Stars;
using KSPVE.Stars;
using Xunit;

namespace KSPVE.Tests
{
    /// <summary>The Stars feature in the running game: config, drawing, space weather, the settings section.</summary>
    [Collection("Game state")]
    public class StarsFeatureTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "kspve-stars-" + Guid.NewGuid().ToString("N"));
        private readonly CelestialBody _sun, _kerbin, _mun;

        public StarsFeatureTests()
        {
            Directory.CreateDirectory(Path.Combine(_root, "GameData"));
            KSPUtil.ApplicationRootPath = _root;
            _sun = new CelestialBody { bodyName = "Sun", isStar = true, Radius = 2.616e8, gravParameter = 1.17e18, rotates = true, rotationPeriod = 432000 };
            _kerbin = Orbiting("Kerbin", _sun, 1.36e10);
            _mun = Orbiting("Mun", _kerbin, 1.2e7);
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
            StarWorld.Load(null);
            Directory.Delete(_root, true);
        }

        private static CelestialBody Orbiting(string name, CelestialBody parent, double sma) =>
            new CelestialBody { bodyName = name, Radius = 6e5, gravParameter = 3.5e12, orbit = new Orbit { referenceBody = parent, semiMajorAxis = sma } };

        /// <summary>The configs given as files under GameData, read by the feature as Features.Create finds it.</summary>
        private List<ConfigIssue> Load(params string[] configs)
        {
            for (int i = 0; i < configs.Length; i++) File.WriteAllText(Path.Combine(_root, "GameData", i + ".cfg"), configs[i]);
            GameDatabase.Instance = new GameDatabase();
            GameDatabase.Instance.Load(Path.Combine(_root, "GameData"));
            var issues = new List<ConfigIssue>();
            Features.Create(new List<ConfigIssue>());
            Features.Get<StarsFeature>().Load(issues);
            return issues;
        }

        [Fact]
        public void ConfigLaysDefaultThenStarOverTheBuiltInProfileAndReportsAStarWithoutBody()
        {
            var issues = Load("KSPVE_STARS\n{\n view = Euv\n DEFAULT { activity = 2 }\n STAR { temperature = 1 }\n STAR\n {\n body = Sun\n temperature = 6000\n }\n}\n",
                "KSPVE_STARS\n{\n DEFAULT { drag = 3e-11 }\n STAR\n {\n body = Sun\n seed = 42\n }\n}\n");

            Assert.Equal("Error KSPVE_STARS/STAR: a STAR needs a body", Assert.Single(issues).ToString());
            StarProfile p = StarWorld.Entry(_sun).Profile;
            Assert.Equal(6000, p.Temperature);
            Assert.Equal(2, p.Activity);
            Assert.Equal(3e-11, p.Drag);
            Assert.Equal(42UL, p.Seed);
            Assert.Equal(432000, p.EquatorialRotationPeriod);
            Assert.Equal(StarView.Euv, StarSettings.View);
        }
    }
}
