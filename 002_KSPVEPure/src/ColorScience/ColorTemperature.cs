using System;

namespace KSPVE.Pure.ColorScience
{
    /// <summary>
    /// The colour of a black body.
    /// </summary>
    public static class ColorTemperature
    {
        /// <summary>
        /// The Planck spectrum at the temperature (K, held to 1000..40000), integrated against
        /// the CIE 1931 colour matching functions and turned into linear Rec. 709 primaries, with
        /// luminance Y = 1. A channel can be negative where the colour lies outside the gamut.
        /// </summary>
        public static Rgb ToLinearRec709(double kelvin)
        {
            double t = Math.Min(Math.Max(kelvin, 1000), 40000);
            double x = 0, y = 0, z = 0;
            for (double nm = 380; nm <= 780; nm += 5)
            {
                // Planck's law without its constant factor; the second radiation constant is in m K.
                double m = nm * 1e-9;
                double b = 1 / (Math.Pow(m * 1e6, 5) * (Math.Exp(1.4388e-2 / (m * t)) - 1));
                // Multi-lobe Gaussian fits of the 1931 2-degree observer.
                x += b * (1.056 * Lobe(nm, 599.8, 37.9, 31.0) + 0.362 * Lobe(nm, 442.0, 16.0, 26.7) - 0.065 * Lobe(nm, 501.1, 20.4, 26.2));
                y += b * (0.821 * Lobe(nm, 568.8, 46.9, 40.5) + 0.286 * Lobe(nm, 530.9, 16.3, 31.1));
                z += b * (1.217 * Lobe(nm, 437.0, 11.8, 36.0) + 0.681 * Lobe(nm, 459.0, 26.0, 13.8));
            }
            x /= y;
            z /= y;
            return new Rgb(3.2406 * x - 1.5372 - 0.4986 * z,
                -0.9689 * x + 1.8758 + 0.0415 * z,
                0.0557 * x - 0.2040 + 1.0570 * z);
        }

        /// <summary>
        /// A Gaussian with different widths below and above its peak.
        /// </summary>
        private static double Lobe(double nm, double peak, double below, double above)
        {
            double d = (nm - peak) / (nm < peak ? below : above);
            return Math.Exp(-0.5 * d * d);
        }
    }
}
