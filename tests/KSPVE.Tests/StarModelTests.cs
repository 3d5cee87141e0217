/*
 * Checks the star model apart from the game. It covers the scene and CME lists that StarActivity
 * builds from a StarProfile, the arrival forecasts of StarWind, the drag law of a single Cme, the
 * seeded draws of StarRandom and the letter class of a flare. One test routes a wind through
 * StarWindSource into the global SpaceWeather.Source and queries it by star name. That global is
 * shared with other test classes, so the test restores it to null in a finally block.
 */
using System;
using System.Linq;
using KSPVE.Pure.Config;
using KSPVE.Pure.Numerics;
using KSPVE.Pure.SpaceWeather;
using KSPVE.Pure.Stars;
using Xunit;

namespace KSPVE.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, so sharing the name with the
    /// feature tests keeps them from racing on the static game state.
    /// </summary>
    [Collection("Game state")] // sets SpaceWeather.Source
    public class StarModelTests
    {
        const double Day = 86400.0;
        /// <summary>
        /// Metres, so a body at (AU, 0, 0) lies one AU out along x, which is where a CME aimed at
        /// longitude 0 arrives and a CME at longitude π misses.
        /// </summary>
        const double AU = 1.495978707e11;

        // Near cycle maximum, so every kind of event turns up.
        static StarProfile Profile(ulong seed = 7) => new StarProfile { Seed = seed, CyclePhase = 0.36 };

        /// <summary>
        /// Only the id, launch time, longitude and launch speed vary between test CMEs. The wind
        /// speed of 4e5 m/s is the speed the drag-law test expects every CME to tend to.
        /// </summary>
        static Cme Aimed(long id, double launch, double longitude, double speed) => new Cme {
            Id = id, LaunchTime = launch, Longitude = longitude, LaunchSpeed = speed, HalfWidth = 0.6,
            Drag = 2e-11, WindSpeed = 4e5, StarRadius = 6.957e8, Helicity = 1.0, AxisAngle = -1.4,
            Impact = 0.1, CloudField = 2e-8, Source = "Test launch",
        };

        /// <summary>
        /// With Cmes off the activity generates no CMEs of its own, so forecasts and space weather
        /// see only what a test injects.
        /// </summary>
        static StarActivity Quiet()
        {
            var p = Profile();
            p.Cmes = false;
            return new StarActivity(p);
        }

        [Fact]
        public void SnapshotIsTheSameSceneForTheSameProfileSeedAndTime()
        {
            // An arbitrary viewing direction, the same for both snapshots, so only the profile and
            // the time could make them differ.
            var view = new Double3(0.3, 0.2, 1.0);
            var a = new StarActivity(Profile()).Snapshot(40 * Day, view);
            var b = new StarActivity(Profile()).Snapshot(40 * Day, view);
            Assert.NotEmpty(a.Spots);
            Assert.NotEmpty(a.Structures);
            Assert.Equal(a.Spots, b.Spots);
            Assert.Equal(a.Structures, b.Structures);
            Assert.Equal(a.Shells, b.Shells);
            // Changing only the seed from 7 to 8 must change the spots, so the scene really
            // depends on the seed.
            Assert.NotEqual(a.Spots, new StarActivity(Profile(8)).Snapshot(40 * Day, view).Spots);
        }

        [Fact]
        public void CmesOverAWindowAndATestCmeInjectedAndCleared()
        {
            var activity = new StarActivity(Profile());
            // Sixty days near cycle maximum is expected to hold more than three CMEs, listed in
            // launch order.
            var all = activity.CmesBetween(0.0, 60 * Day);
            Assert.True(all.Count > 3);
            Assert.Equal(all.OrderBy(c => c.LaunchTime), all);
            // The oldest edge of the trailing window too, whatever the ten-minute bucket.
            foreach (var cme in all.Take(5)) {
                // The window [ut - Day, ut] starts one second before this CME's launch, so the CME
                // sits right at the oldest edge of the trailing window, and CmesAt must agree id
                // for id with the explicit range query.
                double ut = cme.LaunchTime + Day - 1.0;
                Assert.Equal(activity.CmesBetween(ut - Day, ut).Select(c => c.Id), activity.CmesAt(ut, Day).Select(c => c.Id));
            }

            // A test CME launched at day 10 towards longitude 0 at 1500 km/s.
            var test = Aimed(1, 10 * Day, 0.0, 1.5e6);
            activity.Inject(test);
            // Inject flags the CME as injected. That flag is what lets ClearInjected remove it
            // later without touching generated CMEs.
            Assert.True(test.Injected);
            // One minute after launch the CME must show in the trailing one-day window as well as
            // in the explicit range.
            Assert.Contains(test, activity.CmesAt(10 * Day + 60.0, Day));
            Assert.Contains(test, activity.CmesBetween(9 * Day, 11 * Day));
            activity.ClearInjected();
            Assert.DoesNotContain(test, activity.CmesAt(10 * Day + 60.0, Day));
        }

        [Fact]
        public void IncomingCmesAreSortedByArrivalAndMissesAreMisses()
        {
            var activity = Quiet();
            var wind = new StarWind(activity, AU);
            var toBody = new Double3(AU, 0.0, 0.0);
            // The slow CME leaves first at 500 km/s, and the fast one leaves half a day later at
            // 2000 km/s yet still arrives first. The CME at longitude π heads away from the body.
            var slow = Aimed(1, 0.0, 0.0, 5e5);
            var fast = Aimed(2, 0.5 * Day, 0.0, 2e6);
            var away = Aimed(3, 0.0, Math.PI, 2e6);
            activity.Inject(slow);
            activity.Inject(fast);
            activity.Inject(away);

            // The arguments are a time of one day and a span of thirty days.
            var incoming = wind.Incoming(toBody, Day, 30 * Day);
            // The list is ordered by arrival, not launch, so fast precedes slow, and the CME
            // heading away is not listed at all.
            Assert.Equal(new[] { fast, slow }, incoming.Select(f => f.Cme));
            Assert.True(incoming[0].Arrival > Day && incoming[0].Departure > incoming[0].Arrival);
            // HasArrived is false before the arrival time and true exactly at it, so the
            // comparison includes the arrival instant.
            Assert.False(incoming[0].HasArrived(Day));
            Assert.True(incoming[0].HasArrived(incoming[0].Arrival));
            Assert.NotEqual("none", incoming[0].StormClass);
            // A CME that misses gets a NaN arrival. Any comparison with NaN is false, so
            // HasArrived stays false at every time.
            var miss = wind.Forecast(away, toBody);
            Assert.True(double.IsNaN(miss.Arrival));
            Assert.False(miss.HasArrived(10 * Day));
        }

        [Fact]
        public void SpaceWeatherThroughTheStarWindSourceIsRaisedInsideACmeAndQuietElsewhere()
        {
            var activity = Quiet();
            var wind = new StarWind(activity, AU);
            var source = new StarWindSource();
            // The wind is registered under the star's name, and SpaceWeather.At looks it up by
            // that name, so the query for "Other" below falls back to quiet.
            source.Set("Sun", wind);
            var cme = Aimed(1, 0.0, 0.0, 1.5e6);
            activity.Inject(cme);
            var toBody = new Double3(AU, 0.0, 0.0);
            var forecast = wind.Forecast(cme, toBody);
            // Sample ten minutes after the shock arrives and halfway between arrival and
            // departure, both inside the cloud.
            double[] during = { forecast.Arrival + 600.0, 0.5 * (forecast.Arrival + forecast.Departure) };
            // Quiet conditions at one AU with a reference distance of one AU, the baseline that
            // every raised value must exceed.
            var quiet = SolarWindState.Quiet(AU, AU);
            // One AU along -z, off the line of a CME aimed at longitude 0.
            var elsewhere = new Double3(0.0, 0.0, -AU);
            // The global is set inside try, so the finally block clears it even when an assertion
            // fails.
            SpaceWeather.Source = source;
            try {
                foreach (double ut in during) {
                    var state = SpaceWeather.At("Sun", toBody, ut);
                    Assert.Equal(1.0, state.InCme);
                    Assert.True(state.Speed > quiet.Speed && state.Density > quiet.Density && state.FieldStrength > quiet.FieldStrength);
                }
                // At mid-passage this CME's cloud field must point south, giving a negative north
                // component.
                Assert.True(SpaceWeather.At("Sun", toBody, during[1]).FieldNorth < 0.0);
                // Off the CME's path, a day after departure, and for an unregistered star name,
                // the result equals the quiet state exactly.
                Assert.Equal(quiet, SpaceWeather.At("Sun", elsewhere, during[1]));
                Assert.Equal(quiet, SpaceWeather.At("Sun", toBody, forecast.Departure + Day));
                Assert.Equal(quiet, SpaceWeather.At("Other", toBody, during[1]));
            } finally {
                SpaceWeather.Source = null;
            }
        }

        [Fact]
        public void FromLaysANodeOverABasisWithoutChangingIt()
        {
            var basis = new StarProfile();
            // The activity value "lots" does not parse, so the basis keeps its activity of 1.0.
            // cyclePeriodYears is converted at 365.25 days a year, so 2 years gives 63,115,200 s.
            var node = new CfgNode("STAR").Add("temperature", "3500").Add("seed", "42")
                .Add("cyclePeriodYears", "2").Add("cmes", "false").Add("activity", "lots");
            var p = StarProfile.From(node, basis);
            Assert.Equal((3500.0, 42UL, 2 * 365.25 * Day, false, 1.0), (p.Temperature, p.Seed, p.CyclePeriod, p.Cmes, p.Activity));
            // Keys the node omits keep the basis values.
            Assert.Equal(basis.EquatorialRotationPeriod, p.EquatorialRotationPeriod);
            // The basis itself is left untouched, with the defaults 5772 K, seed 1 and CMEs on.
            Assert.Equal((5772.0, 1UL, true), (basis.Temperature, basis.Seed, basis.Cmes));
        }

        [Fact]
        public void DragLawTendsToTheWindSpeedFromEitherSide()
        {
            // One launch faster than the 4e5 m/s wind and one slower, so the approach is tested
            // from both sides.
            foreach (double launch in new[] { 2e6, 2.5e5 }) {
                // Prepare returns the CME, and Distance, Speed and ArrivalTime are read from the
                // prepared result.
                var cme = Aimed(1, 0.0, 0.0, launch).Prepare();
                // At its launch time the front starts at the star's surface.
                Assert.Equal(cme.StarRadius, cme.Distance(0.0));
                // Speed must match the distance gained over the surrounding second to within 0.1%,
                // so Speed is the derivative of Distance.
                Assert.Equal(cme.Speed(Day), cme.Distance(Day + 0.5) - cme.Distance(Day - 0.5), 1e-3 * cme.Speed(Day));
                // After one day the speed is still at least 1 m/s from the wind speed but has
                // moved at least 1 m/s towards it without overshooting. For a 2e6 m/s launch, the
                // gap must lie between 1 and 1,599,999 m/s.
                Assert.InRange(Math.Abs(cme.Speed(Day) - 4e5), 1.0, Math.Abs(launch - 4e5) - 1.0);
                // After ten thousand days the speed is within 400 m/s, or 0.1%, of the wind.
                Assert.Equal(4e5, cme.Speed(1e4 * Day), 400.0);
                // ArrivalTime inverts Distance: feeding it the distance reached at one day gives
                // back one day, to a millisecond.
                Assert.Equal(Day, cme.ArrivalTime(cme.Distance(Day)), 1e-3);
            }
        }

        [Fact]
        public void StarRandomIsDeterministicAndHasItsDistributions()
        {
            // Two generators built from the same four values must yield the same sequence.
            var a = new StarRandom(9, 3, 4, 11);
            var b = new StarRandom(9, 3, 4, 11);
            var draws = Enumerable.Range(0, 8).Select(_ => a.Next()).ToArray();
            Assert.Equal(draws, Enumerable.Range(0, 8).Select(_ => b.Next()));
            // The static Unit with the same four values gives the generator's first draw.
            Assert.Equal(draws[0], StarRandom.Unit(9, 3, 4, 11));
            // The three-value form equals the four-value form with 0 in the third place.
            Assert.Equal(StarRandom.Unit(9, 3, 0, 11), StarRandom.Unit(9, 3, 11));
            Assert.NotEqual(draws[0], StarRandom.Unit(9, 3, 4, 12));

            var r = new StarRandom(1, 0, 0, 0);
            // Of 4001 sorted samples, index 2000 is the median, which must fall within 74 to 86
            // for a first argument of 80.
            var logNormal = Enumerable.Range(0, 4001).Select(_ => r.LogNormal(80.0, 1.0)).OrderBy(x => x).ToArray();
            Assert.InRange(logNormal[2000], 74.0, 86.0);
            // Each sample mean of 4000 Poisson draws must be within 3% of the requested mean, for
            // both a small and a large mean.
            foreach (double mean in new[] { 4.0, 200.0 })
                Assert.InRange(Enumerable.Range(0, 4000).Average(_ => r.Poisson(mean)), mean * 0.97, mean * 1.03);
        }

        [Fact]
        public void FlareClassIsTheLetterAndNumber()
        {
            // The classes follow the letter scale where C starts at 1e-6, M at 1e-5 and X at 1e-4.
            // 9.99e-6 gives C9.9, so the number is cut rather than rounded up to C10.0 or M1.0.
            // 3e-3 gives X30.0, so the number is not capped below 10.
            Assert.Equal(new[] { "C1.0", "M2.3", "C9.9", "X30.0" },
                new[] { 1e-6, 2.3e-5, 9.99e-6, 3e-3 }.Select(f => new StarFlare { Flux = f }.Class));
        }
    }
}
