using System;
using KSPVE.Pure.Space;

namespace KSPVE.Pure.Stars
{
    /// <summary>
    /// Counter-based random stream: the state is a hash of (seed, a, b, stream), and each draw
    /// hashes the next count (SplitMix64). The same four numbers always give the same draws, so
    /// any slot or event can be regenerated on its own.
    /// </summary>
    public sealed class StarRandom
    {
        const ulong Golden = 0x9E3779B97F4A7C15UL;
        ulong _state;

        public StarRandom(ulong seed, long a, long b, int stream)
        {
            _state = Mix(Mix(Mix(seed + ((ulong)stream * Golden)) ^ (ulong)a) ^ (ulong)b);
        }

        /// <summary>Uniform in [0, 1), 53 bits: Rng.U of the state before the step, which is
        /// SplitMix64's output for the stepped state.</summary>
        public double Next()
        {
            double u = Rng.U(_state, 0);
            _state += Golden;
            return u;
        }

        /// <summary>Standard normal by Box-Muller; always two draws.</summary>
        public double Gauss()
        {
            double u = 1.0 - Next();
            return Math.Sqrt(-2.0 * Math.Log(u)) * Math.Cos(2.0 * Math.PI * Next());
        }

        /// <summary>Log-normal with the given median and the sigma of its logarithm.</summary>
        public double LogNormal(double median, double sigma)
        {
            return median * Math.Exp(sigma * Gauss());
        }

        /// <summary>Poisson count: Knuth's product of uniforms up to a mean of 30, a rounded
        /// normal above (where exp(-mean) would underflow for large means).</summary>
        public int Poisson(double mean)
        {
            if (mean > 30.0)
                return Math.Max(0, (int)Math.Round(mean + (Math.Sqrt(mean) * Gauss())));
            double limit = Math.Exp(-mean), p = Next();
            int k = 0;
            for (; p > limit; k++)
                p *= Next();
            return k;
        }

        /// <summary>One uniform draw of the stream (seed, a, 0, stream).</summary>
        public static double Unit(ulong seed, long a, int stream)
        {
            return Unit(seed, a, 0, stream);
        }

        /// <summary>One uniform draw of the stream (seed, a, b, stream).</summary>
        public static double Unit(ulong seed, long a, long b, int stream)
        {
            return new StarRandom(seed, a, b, stream).Next();
        }

        /// <summary>SplitMix64's finaliser alone: Rng.Mix takes the step first.</summary>
        static ulong Mix(ulong z)
        {
            return Rng.Mix(z - Golden);
        }
    }
}
