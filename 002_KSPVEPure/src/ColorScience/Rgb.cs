/*
 * Holds a linear red, green and blue triple as doubles and gives the largest of the three
 * components.
 */
using System;

namespace KSPVE.Pure.ColorScience
{
    /// <summary>
    /// A linear RGB triple.
    /// </summary>
    public readonly struct Rgb
    {
        public Rgb(double r, double g, double b)
        {
            R = r;
            G = g;
            B = b;
        }

        public double R { get; }
        public double G { get; }
        public double B { get; }
        public double MaxComponent => Math.Max(R, Math.Max(G, B));
    }
}
