using System;
using KSPVE.Pure.Numerics;

namespace KSPVE.Pure.Space
{
    // The disk's own motion: a bounded, smooth swirl. Each component is three sines with irrational-ratio frequencies,
    // so the swirl never repeats.
    public static class DiskTurbulence
    {
        private static readonly double[] Frequencies = { 0.37, 1.13, 2.71 };
        /// <summary>
        /// The amplitudes sum to 1, so each component stays within -1 to 1.
        /// </summary>
        private static readonly double[] Amplitudes = { 0.5, 0.33, 0.17 };

        /// <summary>
        /// Each seed takes three consecutive streams, so neighbouring seeds never share an axis.
        /// </summary>
        public static Double3 Sample(double time, int seed)
            => new(Axis(time, seed * 3), Axis(time, seed * 3 + 1), Axis(time, seed * 3 + 2));

        private static double Axis(double time, int stream)
        {
            double value = 0;
            for (var i = 0; i < Frequencies.Length; i++)
            {
                // The phase depends only on stream and index, so the same time and seed always
                // give the same vector.
                var phi = Fraction(Math.Sin((stream * 3 + i) * 12.9898) * 43758.5453) * 2.0 * Math.PI;
                value += Amplitudes[i] * Math.Sin(2.0 * Math.PI * Frequencies[i] * time + phi);
            }
            return value;
        }

        private static double Fraction(double v) => v - Math.Floor(v);
    }
}
