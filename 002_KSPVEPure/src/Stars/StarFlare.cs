using System;
using System.Globalization;

namespace KSPVE.Pure.Stars
{
    /// <summary>
    /// A flare: peak soft X-ray flux in W/m^2 (1-8 A), at a time and a place on the star.
    /// </summary>
    public struct StarFlare
    {
        public long RegionId;
        public double Time;
        public double Flux;
        public double Latitude;
        public double Longitude;

        /// <summary>The letter class, such as "M2.3": A, B, C, M, X for the decades from 1e-8,
        /// the number truncated to one decimal so that it never reads 10.0 below X.</summary>
        public string Class
        {
            get
            {
                int decade = Math.Min(Math.Max((int)Math.Floor(Math.Log10(Flux)) + 8, 0), 4);
                // The 1e-6 keeps a value such as 2.3 from flooring to 2.2 by rounding.
                double value = Math.Floor((Flux / Math.Pow(10.0, decade - 8) * 10.0) + 1e-6) / 10.0;
                return "ABCMX"[decade] + value.ToString("0.0", CultureInfo.InvariantCulture);
            }
        }
    }
}
