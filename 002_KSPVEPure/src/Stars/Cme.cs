using System;
using KSPVE.Pure.Numerics;

namespace KSPVE.Pure.Stars
{
    /// <summary>
    /// A coronal mass ejection: a cone of HalfWidth about the launch direction, whose front moves
    /// out by the drag-based model. Behind the front lie the sheath, then the magnetic cloud, a
    /// flux rope whose axis lies at AxisAngle from east toward north across the direction of
    /// travel. Angles in radians, in the star's non-rotating frame (Y the pole); SI units.
    /// </summary>
    public sealed class Cme
    {
        /// <summary>Sheath depth behind the front, as a fraction of the front's distance.</summary>
        const double SheathDepth = 0.06;
        /// <summary>Cloud depth behind the sheath, per unit sine of HalfWidth, likewise.</summary>
        const double CloudDepth = 0.4;

        public long Id;
        public double LaunchTime;
        public double Latitude;
        public double Longitude;
        public double LaunchSpeed;
        public double HalfWidth;
        /// <summary>Drag parameter gamma, 1/m.</summary>
        public double Drag;
        public double WindSpeed;
        /// <summary>The front's distance from the star's centre at launch, m.</summary>
        public double StarRadius;
        /// <summary>Peak flux of the flare that launched it, W/m^2; 0 for a filament eruption.</summary>
        public double FlareFlux;
        /// <summary>Handedness of the flux rope's twist, +1 or -1.</summary>
        public double Helicity;
        public double AxisAngle;
        /// <summary>Closest approach to the rope's axis, as a fraction of the rope's radius.</summary>
        public double Impact;
        /// <summary>Field at the rope's axis at the reference distance, T.</summary>
        public double CloudField;
        public string Source;
        public bool Injected;

        /// <summary>Unit launch direction; set by Prepare.</summary>
        public Double3 Direction { get; private set; }
        Double3 _axis, _across;

        /// <summary>Works out the direction and the rope's frame; returns this CME. Idempotent.</summary>
        public Cme Prepare()
        {
            StarActivity.Tangents(Latitude, Longitude, out var dir, out var east, out var north);
            Direction = dir;
            _axis = (east * Math.Cos(AxisAngle)) + (north * Math.Sin(AxisAngle));
            _across = Double3.Cross(dir, _axis);
            return this;
        }

        /// <summary>
        /// Distance of the front from the star's centre, m. The drag-based model,
        /// dv/dt = -Drag (v - w) |v - w|, gives v = w + dv0 / (1 + Drag |dv0| t) and
        /// r = StarRadius + w t + sign(dv0) ln(1 + Drag |dv0| t) / Drag, so the speed tends to the
        /// wind speed w. Before launch the front is at StarRadius.
        /// </summary>
        public double Distance(double ut)
        {
            double t = Math.Max(ut - LaunchTime, 0.0);
            double dv = LaunchSpeed - WindSpeed;
            double k = Drag * Math.Abs(dv);
            if (k == 0.0) return StarRadius + (LaunchSpeed * t);
            return StarRadius + (WindSpeed * t) + (Math.Sign(dv) * Math.Log(1.0 + (k * t)) / Drag);
        }

        /// <summary>Speed of the front, m/s.</summary>
        public double Speed(double ut)
        {
            double dv = LaunchSpeed - WindSpeed;
            return WindSpeed + (dv / (1.0 + (Drag * Math.Abs(dv) * Math.Max(ut - LaunchTime, 0.0))));
        }

        /// <summary>The time the front reaches a distance, by bisection: the front never moves
        /// slower than the lesser of the launch and wind speeds, which bounds the search.</summary>
        public double ArrivalTime(double distance)
        {
            double lo = 0.0, hi = Math.Max(distance - StarRadius, 0.0) / Math.Min(LaunchSpeed, WindSpeed);
            for (int i = 0; i < 60; i++) {
                double mid = 0.5 * (lo + hi);
                if (Distance(LaunchTime + mid) < distance) lo = mid; else hi = mid;
            }
            return LaunchTime + hi;
        }

        /// <summary>Depth of sheath and cloud together, as a fraction of the front's distance.</summary>
        public double Thickness => SheathDepth + (CloudDepth * Math.Sin(HalfWidth));

        /// <summary>
        /// Where a point lies in the CME: Offset is its angle from the launch direction over
        /// HalfWidth, Fraction how far it is through its zone from the front side (0) to the back
        /// (1). Outside beyond the cone, ahead of the front or behind the cloud.
        /// </summary>
        public CmeSample Sample(Double3 position, double ut)
        {
            double r = position.Length;
            var s = new CmeSample { LeadRadius = Distance(ut), LeadSpeed = Speed(ut) };
            s.Offset = Math.Acos(Math.Max(-1.0, Math.Min(1.0, Double3.Dot(position.Normalized(), Direction)))) / HalfWidth;
            double depth = (s.LeadRadius - r) / s.LeadRadius;
            if (ut < LaunchTime || s.Offset > 1.0 || depth < 0.0 || depth > Thickness) return s;
            s.Zone = depth < SheathDepth ? CmeZone.Sheath : CmeZone.Cloud;
            s.Fraction = s.Zone == CmeZone.Sheath ? depth / SheathDepth : (depth - SheathDepth) / (Thickness - SheathDepth);
            return s;
        }

        /// <summary>
        /// The cloud's field, per unit CloudField, at a fraction of the way through it: a
        /// uniform-twist (Gold-Hoyle) rope, B = (axis + Helicity axis x rho) / (1 + |rho|^2), where
        /// rho runs from the front (+1 along the direction) to the back (-1), offset by Impact
        /// across the axis.
        /// </summary>
        public Double3 CloudFieldAt(double fraction)
        {
            double x = 1.0 - (2.0 * fraction);
            var rho = (Direction * x) + (_across * Impact);
            return (_axis + (Double3.Cross(_axis, rho) * Helicity)) / (1.0 + rho.LengthSquared);
        }
    }

    /// <summary>
    /// Outside is zero and therefore the default zone.
    /// </summary>
    public enum CmeZone { Outside, Sheath, Cloud }

    public struct CmeSample
    {
        public CmeZone Zone;
        public double Fraction;
        public double Offset;
        public double LeadRadius;
        public double LeadSpeed;
    }

    /// <summary>
    /// A struct, so assignment copies it, including Id.
    /// </summary>
    public struct CmeShell
    {
        public Double3 Dir;
        public double Apex;
        public double HalfWidth;
        public double Seed;
        public double Core;
        public long Id;
    }
}
