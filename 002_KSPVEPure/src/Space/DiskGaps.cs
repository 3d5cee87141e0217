using System;
using System.Collections.Generic;
using System.Globalization;
using KSPVE.Pure.Numerics;

namespace KSPVE.Pure.Space
{
    // Gaps for a disk: either its own listed rings, or a number of generated ones spread over it. The generated rings
    // are the same every time.
    public static class DiskGaps
    {
        public const int Max = 16;

        // Choose a disk's gaps: its own list when it has one, else its rings setting worth of ring-like bands. Writes the
        // chosen gaps into the supplied buffer, which needs Max slots.
        public static int Fill(double inner, double outer, double rings, double depth, double width, string radii, string widths, string depths, DiskGap[] into)
        {
            var n = 0;
            var own = ParseList(radii);
            // Listed radii are fractions of outer. A missing width or depth falls back to the
            // shared setting.
            if (own.Count > 0)
            {
                var ownWidths = ParseList(widths);
                var ownDepths = ParseList(depths);
                // Listed radii beyond Max are dropped.
                for (var i = 0; i < own.Count && n < Max; i++)
                {
                    var w = i < ownWidths.Count ? ownWidths[i] : width;
                    var dp = i < ownDepths.Count ? ownDepths[i] : depth;
                    // The width floor keeps every ring non-zero wide.
                    into[n++] = new DiskGap(own[i] * outer, Math.Max(w, 1e-6) * outer, Math.Min(Math.Max(dp, 0), 1));
                }
                return n;
            }

            // Rings may be fractional: 2.5 gives two rings, and zero or less gives none.
            for (var i = 1; i <= Max && i <= rings; i++)
            {
                // Example: rings 4, i 1 and hash 0.5 give (1 / 4.6)^1.25 ≈ 0.149. The power pushes
                // rings inward, and frac stays below 1.
                var frac = Math.Pow((i + 0.5 * (Hash(i * 7.31) - 0.5)) / (rings + 0.6), 1.25);
                // Rings span from twice inner toward outer.
                var r = inner * 2 + (outer - inner * 2) * frac;
                var w = outer * Math.Max(width, 1e-6) * (0.6 + 0.8 * Hash(i * 3.17));
                into[n++] = new DiskGap(r, w, Math.Min(Math.Max(depth, 0), 1) * (0.65 + 0.35 * Hash(i * 5.9)));
            }
            return n;
        }

        public static List<double> ParseList(string? text)
        {
            var values = new List<double>();
            if (string.IsNullOrEmpty(text)) return values;
            // Unparsable, NaN or infinite entries are skipped, so later values move up a place.
            foreach (var part in text.Split(new[] { ',', ' ', '\t', ';' }, StringSplitOptions.RemoveEmptyEntries))
                if (double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && !double.IsNaN(value) && !double.IsInfinity(value))
                    values.Add(value);
            return values;
        }

        /// <summary>
        /// Always in [0, 1).
        /// </summary>
        private static double Hash(double n) { var s = Math.Sin(n) * 43758.5453; return s - Math.Floor(s); }
    }
}
