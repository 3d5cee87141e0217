/*
 * Exercises engine-free maths one call at a time: eclipses, ice halos, scattering phase functions,
 * planetshine, refraction, coronas, the frame-budget governor, the scheduler, Kepler orbits and
 * the default solar wind. Most checks compare against a closed-form value or a physical identity
 * rather than a stored answer. The space-weather test reads the static SpaceWeather.Source, so the
 * class joins the "Game state" collection.
 */
using System;
using KSPVE.Pure.Atmospherics;
using KSPVE.Pure.Numerics;
using KSPVE.Pure.Pipeline;
using KSPVE.Pure.Space.Orbits;
using KSPVE.Pure.SpaceWeather;
using Xunit;

namespace KSPVE.Tests
{
    /// <summary>Engine-free calls no part of the plug-in makes yet, each as a caller would.</summary>
    [Collection("Game state")] // SpaceWeather.Source is shared with the star tests
    public class PureLibraryTests
    {
        [Fact]
        public void EclipseCoversTheBrightCentreMoreThanItsArea()
        {
            // With radii 1 and 1 and centres 2.5 apart the disks do not touch, so the fraction is
            // 1. A larger occulter at zero separation covers everything, giving 0. A half-size
            // occulter removes 0.5² of the area, leaving 0.75.
            Assert.Equal(1, Eclipse.VisibleFractionUniform(1, 1, 2.5));
            Assert.Equal(0, Eclipse.VisibleFractionUniform(1, 1.05, 0));
            Assert.Equal(0.75, Eclipse.VisibleFractionUniform(1, 0.5, 0), 12);
            // With limb darkening the covered centre is the brightest part, so the visible
            // fraction drops below the 0.75 area fraction.
            Assert.InRange(Eclipse.VisibleFractionLimbDarkened(1, 0.5, 0, 0.6, 200), 0.6, 0.74);
        }

        [Fact]
        public void IceHaloIsTwentyTwoDegreesAndParheliaWidenAsTheSunRises()
        {
            // Minimum deviation 2·asin(n·sin(A/2)) − A: asin(1.31 × 0.5) ≈ 40.92°, and 2 × 40.92 −
            // 60 ≈ 21.84°.
            Assert.Equal(21.84, IceHalo.MinimumDeviationDegrees(1.31, 60), 2);
            // With the Sun on the horizon, the parhelion sits at the halo radius. At 30° altitude
            // it moves out past 24°.
            Assert.Equal(IceHalo.MinimumDeviationDegrees(1.31, 60), IceHalo.ParhelionOffsetDegrees(0, 1.31), 12);
            Assert.True(IceHalo.ParhelionOffsetDegrees(30, 1.31) > 24);
        }

        [Fact]
        public void PhaseFunctionsIntegrateToOneOverTheSphere()
        {
            // A midpoint rule over mu in [-1, 1] with 20,000 strips, each weighted by 2π·(2/n); a
            // normalised phase function sums to 1. Henyey-Greenstein at g = 0.7 peaks sharply
            // forward, so it is held to only 3 digits.
            double hg = 0, rayleigh = 0, n = 20000;
            for (int i = 0; i < n; i++)
            {
                double mu = -1 + (i + 0.5) * 2 / n;
                hg += 2 * Math.PI * PhaseFunctions.HenyeyGreenstein(mu, 0.7) * 2 / n;
                rayleigh += 2 * Math.PI * PhaseFunctions.Rayleigh(mu) * 2 / n;
            }
            Assert.Equal(1, hg, 3);
            Assert.Equal(1, rayleigh, 6);
            // Cornette-Shanks with g = 0 reduces to Rayleigh.
            Assert.Equal(PhaseFunctions.Rayleigh(0.3), PhaseFunctions.CornetteShanks(0.3, 0), 12);
            // The Lambert sphere gives 1 at full phase and 0 at phase angle π.
            Assert.Equal(1, PhaseFunctions.LambertSphere(0), 12);
            Assert.Equal(0, PhaseFunctions.LambertSphere(Math.PI), 12);
        }

        [Fact]
        public void PlanetshineFallsWithDistanceAndPhase()
        {
            // A full planet seen from twice its radius: 1e5 lx * (2/3 * 0.3) * 0.25.
            Assert.Equal(5000, Planetshine.IlluminanceLux(1e5, 0.3, 6e5, 1.2e6, 0), 6);
            // At phase angle π the lit side faces away, so no light arrives.
            Assert.Equal(0, Planetshine.IlluminanceLux(1e5, 0.3, 6e5, 1.2e6, Math.PI), 6);
        }

        [Fact]
        public void RefractionAtTheHorizonIsAboutHalfADegree()
        {
            // At an apparent altitude of 0 the refraction is about 34.5 arcminutes.
            double bennett = Refraction.BennettArcminutes(0);
            Assert.InRange(bennett, 34, 35);
            // The true-altitude formula agrees with the apparent-altitude one at the same ray.
            double trueAltitude = 0.5;
            // Adding Saemundsson's refraction, in degrees, to the true altitude gives the apparent
            // altitude. Bennett's formula there must return the same refraction to the nearest
            // arcminute.
            double apparent = trueAltitude + Refraction.SaemundssonArcminutes(trueAltitude) / 60;
            Assert.Equal(Refraction.SaemundssonArcminutes(trueAltitude), Refraction.BennettArcminutes(apparent), 0);
            // 50,500 Pa and 283 K give 50500 / 101000 × 283 / 283 = 0.5.
            Assert.Equal(0.5, Refraction.PressureTemperatureScale(50500, 283), 12);
            Assert.InRange(Refraction.SunVerticalFlattening(0, 0.27, 1), 0.7, 0.95);
        }

        [Fact]
        public void CoronaRingOfCloudDroplets()
        {
            // First ring at about 1.22·λ/d: 1.22 × 500e-9 / 10e-6 = 0.061 rad.
            Assert.Equal(0.061, Corona.FirstRingAngularRadiusRadians(10e-6, 500e-9), 6);
        }

        [Fact]
        public void GovernorCutsTheMostExpendableKnobAndRestoresIt()
        {
            // Setting MinDwellFrames and SmoothingAlpha to 1 makes each Update act at once on the
            // raw frame time.
            var governor = new FrameBudgetGovernor(16.67, new[]
            {
                new GovernorKnob("clouds", 3, 0, 3, 2), new GovernorKnob("halo", 2, 0, 2, 1),
            }) { MinDwellFrames = 1, SmoothingAlpha = 1 };
            // 30 ms is over the 16.67 ms budget, so one knob is lowered a step, and halo is the
            // one cut first.
            GovernorDecision cut = governor.Update(30);
            Assert.Equal(GovernorAction.Lowered, cut.Action);
            Assert.Equal("halo", cut.KnobId);
            Assert.Equal(1, cut.Level);
            // A frame exactly at budget changes nothing.
            Assert.Equal(GovernorAction.Hold, governor.Update(16.67).Action);
            // A 5 ms frame leaves room, so halo is raised back. The next fast frame finds nothing
            // left to raise.
            GovernorDecision back = governor.Update(5);
            Assert.Equal(GovernorAction.Raised, back.Action);
            Assert.Equal("halo", back.KnobId);
            Assert.Equal(GovernorAction.AtCeiling, governor.Update(5).Action);
        }

        [Fact]
        public void SchedulerLetsAWaitingJobRiseUntilGranted()
        {
            // A budget of 1 grants one job per frame. Registering "A" a second time is refused.
            var scheduler = new BudgetedScheduler(1);
            Assert.True(scheduler.Register("A", 1, 3));
            Assert.True(scheduler.Register("B", 1, 1));
            Assert.False(scheduler.Register("A", 1, 1));
            string frames = "";
            // NextFrame returns the ids granted that frame. A wins three frames while B waits,
            // then B is granted on the fourth.
            for (int i = 0; i < 4; i++) frames += string.Join("+", scheduler.NextFrame());
            Assert.Equal("AAAB", frames);
        }

        [Fact]
        public void OrbitStateKeepsEnergyAndMomentumAndRepeatsEachPeriod()
        {
            const double mu = 3.986e14, a = 7e6, e = 0.1;
            // T = 2π·√(a³/μ) = 2π·√(3.43e20 / 3.986e14) ≈ 2π × 927.6 ≈ 5829 s.
            Assert.Equal(5829, OrbitMath.PeriodSeconds(mu, a), 0);
            var el = new OrbitalElements(a, e, 0.5, 1.0, 2.0, 0.3, 100);
            var (r, v) = OrbitMath.StateAt(el, mu, 1234);
            // Vis-viva: the specific energy v²/2 − μ/r equals −μ/(2a) at any time.
            Assert.Equal(-mu / (2 * a), v.LengthSquared / 2 - mu / r.Length, 3);
            // The angular momentum |r × v| equals √(μ·a·(1 − e²)) along the whole orbit.
            Assert.Equal(Math.Sqrt(mu * a * (1 - e * e)), Double3.Cross(r, v).Length, 0);
            // One period later the position repeats to within a millimetre.
            var (later, _) = OrbitMath.StateAt(el, mu, 1234 + OrbitMath.PeriodSeconds(mu, a));
            Assert.True((later - r).Length < 1e-3);
            // The solution must satisfy Kepler's equation M = E − e·sin E, here with M = 2 and e =
            // 0.9.
            double E = KeplerSolver.SolveEccentricAnomaly(2.0, 0.9);
            Assert.Equal(2.0, E - 0.9 * Math.Sin(E), 12);
        }

        [Fact]
        public void SpaceWeatherWithNoSourceIsTheQuietWind()
        {
            // The test expects no other test in the collection to have left a Source set.
            Assert.Null(SpaceWeather.Source);
            SolarWindState oneAu = SpaceWeather.At("Sun", new Double3(SpaceWeather.ReferenceDistance, 0, 0), 0);
            SolarWindState twoAu = SpaceWeather.At("Sun", new Double3(0, 2 * SpaceWeather.ReferenceDistance, 0), 0);
            Assert.Equal(400e3, oneAu.Speed);
            // At twice the reference distance the density falls by the inverse square, 5e6 / 4.
            Assert.Equal(5e6 / 4, twoAu.Density, 3);
            // ρv² with proton mass: 5e6 × 1.6726e-27 × (4e5)² ≈ 1.34e-9 Pa.
            Assert.Equal(1.34e-9, oneAu.DynamicPressure, 11);
            Assert.Equal(0, twoAu.Coupling);
        }
    }
}
