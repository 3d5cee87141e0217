using System;
using System.Collections.Generic;
using KSPVE.Pure.Numerics;
using KSPVE.Pure.SpaceWeather;

namespace KSPVE.Pure.Stars
{
    /// <summary>
    /// A star's wind: the quiet wind scaled to the reference distance, with the CMEs of its
    /// activity laid over it, and forecasts of their arrival at a body.
    /// </summary>
    public sealed class StarWind
    {
        /// <summary>How far back CMEs are looked for: 30 days takes a 300 km/s one past 5 AU.</summary>
        const double Lookback = 30.0 * 86400.0;

        readonly StarActivity _activity;
        readonly double _reference;

        public StarWind(StarActivity activity, double referenceDistance)
        {
            _activity = activity;
            _reference = referenceDistance;
        }

        /// <summary>
        /// The wind at a position in the star's frame, m. In a CME's sheath the quiet wind is
        /// compressed four times and moves at the front's speed; in its cloud the density is
        /// doubled and the field is the rope's, falling off as distance^-1.6 from the reference.
        /// A later CME overrides an earlier one at the same point.
        /// </summary>
        public SolarWindState At(Double3 position, double ut)
        {
            double r = position.Length;
            var quiet = SolarWindState.Quiet(r, _reference);
            quiet.Speed = _activity.Profile.WindSpeed;
            var state = quiet;
            foreach (var cme in _activity.CmesAt(ut, Lookback)) {
                var s = cme.Sample(position, ut);
                if (s.Zone == CmeZone.Outside) continue;
                state = quiet;
                state.Speed = s.LeadSpeed;
                state.InCme = 1.0;
                state.EnergeticParticles = Particles(cme, s.LeadSpeed);
                if (s.Zone == CmeZone.Sheath) {
                    state.Density = 4.0 * quiet.Density;
                    state.FieldStrength = 4.0 * quiet.FieldStrength;
                } else {
                    var b = cme.CloudFieldAt(s.Fraction) * CloudScale(cme, r);
                    state.Density = 2.0 * quiet.Density;
                    state.FieldStrength = b.Length;
                    state.FieldNorth = b.Y;
                }
            }
            return state;
        }

        /// <summary>CMEs launched in the last 30 days that reach the body before ut + horizon
        /// and have not yet passed it, soonest first.</summary>
        public List<CmeForecast> Incoming(Double3 toBody, double ut, double horizon)
        {
            var result = new List<CmeForecast>();
            foreach (var cme in _activity.CmesAt(ut, Lookback)) {
                var f = Forecast(cme, toBody);
                if (f.Arrival <= ut + horizon && f.Departure > ut)
                    result.Add(f);
            }
            result.Sort((a, b) => a.Arrival.CompareTo(b.Arrival));
            return result;
        }

        /// <summary>
        /// When the CME's front reaches the body and its cloud has passed, the front's speed there
        /// and the storm it brings; Arrival and Departure are NaN when the body lies outside the
        /// cone. The storm class follows the electric field speed x southward field through the
        /// cloud: G1 from 3 mV/m, then 5, 8, 12, and G5 from 20 mV/m.
        /// </summary>
        public CmeForecast Forecast(Cme cme, Double3 toBody)
        {
            var f = new CmeForecast { Cme = cme, Arrival = double.NaN, Departure = double.NaN, StormClass = "none" };
            double d = toBody.Length;
            // Sample works out the angular offset even at launch, before any zone exists.
            if (cme.Sample(toBody, cme.LaunchTime).Offset > 1.0) return f;
            f.Arrival = cme.ArrivalTime(d);
            f.Departure = cme.ArrivalTime(d / (1.0 - cme.Thickness));
            f.Speed = cme.Speed(f.Arrival);
            double south = 0.0;
            for (int i = 0; i <= 16; i++)
                south = Math.Max(south, -cme.CloudFieldAt(i / 16.0).Y);
            double field = f.Speed * south * CloudScale(cme, d) * 1e3;
            double[] limits = { 3.0, 5.0, 8.0, 12.0, 20.0 };
            for (int g = 0; g < limits.Length && field >= limits[g]; g++)
                f.StormClass = "G" + (g + 1);
            return f;
        }

        double CloudScale(Cme cme, double distance)
        {
            return cme.CloudField * Math.Pow(_reference / distance, 1.6);
        }

        static double Particles(Cme cme, double speed)
        {
            // Quiet is 1; a shock faster than the wind raises it, the more so after a big flare.
            return 1.0 + ((1.0 + (cme.FlareFlux / 1e-6)) * Math.Max((speed / cme.WindSpeed) - 1.0, 0.0));
        }
    }

    /// <summary>
    /// A CME's passage at a body: times in seconds of ut, NaN for a miss; Speed at the front, m/s.
    /// </summary>
    public struct CmeForecast
    {
        public Cme Cme;
        public double Arrival;
        public double Departure;
        public double Speed;
        /// <summary>"none" or a geomagnetic storm class, "G1" to "G5".</summary>
        public string StormClass;

        public bool HasArrived(double ut)
        {
            return ut >= Arrival;
        }
    }
}
