using System;
using System.Collections.Generic;
using KSPVE.Pure.ColorScience;
using KSPVE.Pure.Numerics;

namespace KSPVE.Pure.Space.Particles
{
    /// <summary>How the structures' particles are lit: star colour, thermal glow and shadows.</summary>
    public static class StructureLight
    {
        /// <summary>A black body's colour in linear Rec. 709 at unit luminance, out-of-gamut channels clipped to 0.</summary>
        public static Double3 Blackbody(double kelvin)
        {
            Rgb c = ColorTemperature.ToLinearRec709(kelvin);
            return new Double3(Math.Max(c.R, 0.0), Math.Max(c.G, 0.0), Math.Max(c.B, 0.0));
        }

        /// <summary>
        /// Thermal emission of material at <paramref name="kelvin"/> relative to a white surface lit
        /// by <paramref name="flux"/> (W/m²), times <paramref name="gain"/> and capped at
        /// <paramref name="cap"/>. 2600 K rock of emissivity 0.9 under 1361 W/m² gives about 1700.
        /// </summary>
        public static Double3 Glow(double kelvin, double emissivity, double flux, double cap, double gain)
        {
            double ratio = gain * emissivity * Evaporation.Sigma * Math.Pow(kelvin, 4.0) / flux;
            return Blackbody(kelvin) * Math.Min(ratio, cap);
        }

        /// <summary>
        /// Darkens each particle's reflected light by what lies between it and the star: the body of
        /// radius <paramref name="bodyRadius"/> at the origin in full, and the particles nearer the
        /// star by <paramref name="mix"/> (0 none, 1 all). Particles are binned in columns along
        /// <paramref name="toStar"/> two mean radii wide and walked from the star side, summing each
        /// column's optical depth.
        /// </summary>
        public static void ApplyShadows(ParticleSet set, Double3 toStar, double mix, double bodyRadius)
        {
            int n = set.Count;
            if (n == 0)
            {
                return;
            }

            StructureParticle[] items = set.Items;
            Double3 u = Structures.Perpendicular(toStar, out Double3 v);
            double mean = 0.0;
            var depth = new double[n];
            var order = new int[n];
            for (int i = 0; i < n; i++)
            {
                mean += items[i].Radius / n;
                depth[i] = -Double3.Dot(items[i].Position, toStar);
                order[i] = i;
            }

            double cell = Math.Max(2.0 * mean, 1e-9);
            Array.Sort(depth, order);
            var columns = new Dictionary<long, double>();
            foreach (int i in order)
            {
                Double3 p = items[i].Position;
                double a = Double3.Dot(p, u);
                double b = Double3.Dot(p, v);
                long column = ((long)Math.Floor(a / cell) << 32) ^ (uint)(long)Math.Floor(b / cell);
                columns.TryGetValue(column, out double tau);
                bool behindBody = Double3.Dot(p, toStar) < 0.0 && (a * a) + (b * b) < bodyRadius * bodyRadius;
                items[i].Reflect *= behindBody ? 0.0 : 1.0 - mix + (mix * Math.Exp(-tau));
                columns[column] = tau + (items[i].Opacity * Math.PI * items[i].Radius * items[i].Radius / (cell * cell));
            }
        }
    }
}
