using System;
using KSPVE.Pure.Numerics;

namespace KSPVE.Pure.Space
{
    /// <summary>
    /// Counter-based random numbers: a key hashed from a seed and indices, and numbered draws from
    /// it. The same arguments always give the same value, so particles and rocks are a function of
    /// their seed, index and time alone.
    /// </summary>
    public static class Rng
    {
        /// <summary>The key of item <paramref name="index"/>, sub-item <paramref name="sub"/> under <paramref name="seed"/>.</summary>
        public static ulong Key(ulong seed, long index, long sub)
        {
            // Each index is mixed in turn, so a change in any one index changes every key bit.
            return Mix(Mix(seed ^ (ulong)index) ^ (ulong)(sub * -7046029254386353131L));
        }

        /// <summary>Uniform in [0, 1); draw <paramref name="channel"/> of the key.</summary>
        public static double U(ulong key, int channel)
        {
            // The top 53 bits are scaled to [0, 1).
            return (Mix(key + (ulong)channel * 7146057691288625177UL) >> 11) * (1.0 / (1L << 53));
        }

        /// <summary>Standard normal, from channels <paramref name="channel"/> and the next (Box-Muller).</summary>
        public static double Gauss(ulong key, int channel)
        {
            return Math.Sqrt(-2.0 * Math.Log(1.0 - U(key, channel))) * Math.Cos(2.0 * Math.PI * U(key, channel + 1));
        }

        /// <summary>A unit vector uniform over the sphere, from channels <paramref name="channel"/> and the next.</summary>
        public static Double3 Direction(ulong key, int channel)
        {
            double z = (2.0 * U(key, channel)) - 1.0;
            double phi = 2.0 * Math.PI * U(key, channel + 1);
            double r = Math.Sqrt(Math.Max(1.0 - (z * z), 0.0));
            return new Double3(r * Math.Cos(phi), r * Math.Sin(phi), z);
        }

        /// <summary>SplitMix64's finaliser.</summary>
        internal static ulong Mix(ulong z)
        {
            z += 11400714819323198485UL;
            z = (z ^ (z >> 30)) * 13787848793156543929UL;
            z = (z ^ (z >> 27)) * 10723151780598845931UL;
            return z ^ (z >> 31);
        }
    }
}
