using System;

namespace KSPVE.Pure.Space
{
    /// <summary>Physics near compact objects.</summary>
    public static class Relativity
    {
        public static class AccretionDisk
        {
            /// <summary>
            /// Temperature of a thin (Shakura-Sunyaev) disk at radius <paramref name="r"/>, in the
            /// units of the inner edge <paramref name="rInner"/>: T ∝ [x⁻³(1 − x^-½)]^¼ with
            /// x = r / rInner, scaled so that its peak, at x = 49/36, is <paramref name="peakTemperature"/>.
            /// Zero at and inside the inner edge.
            /// </summary>
            public static double ShakuraSunyaevTemperature(double r, double rInner, double peakTemperature)
            {
                double x = r / rInner;
                if (!(x > 1.0))
                {
                    return 0.0;
                }

                // (36/49)³ / 7 is the peak of x⁻³(1 − x^-½).
                double peak = Math.Pow(36.0 / 49.0, 3.0) / 7.0;
                return peakTemperature * Math.Pow((1.0 - (1.0 / Math.Sqrt(x))) / (x * x * x * peak), 0.25);
            }
        }
    }
}
