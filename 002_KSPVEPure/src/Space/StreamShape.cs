using System;
using System.Collections.Generic;
using System.Globalization;
using KSPVE.Pure.Numerics;

namespace KSPVE.Pure.Space
{
    /// <summary>
    /// A stream's winding drawn by hand, in units of the radius where it strikes: points as text
    /// "x y; x y; ...", x towards the companion, y the way it orbits.
    /// </summary>
    public static class StreamShape
    {
        /// <summary>The points of the text; null or empty gives none, and a point that does not read is skipped.</summary>
        public static List<Double3> Parse(string text)
        {
            var points = new List<Double3>();
            if (string.IsNullOrEmpty(text))
            {
                return points;
            }

            foreach (string point in text.Split(';'))
            {
                string[] xy = point.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (xy.Length == 2
                    && double.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double x)
                    && double.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double y))
                {
                    points.Add(new Double3(x, y, 0.0));
                }
            }

            return points;
        }

        public static string Format(List<Double3> points)
        {
            var parts = new string[points.Count];
            for (int i = 0; i < parts.Length; i++)
            {
                parts[i] = points[i].X.ToString("0.####", CultureInfo.InvariantCulture) + " "
                    + points[i].Y.ToString("0.####", CultureInfo.InvariantCulture);
            }

            return string.Join("; ", parts);
        }

        /// <summary><paramref name="n"/> points evenly spaced along the line; fewer than two points come back as they are.</summary>
        public static List<Double3> Resample(List<Double3> points, int n)
        {
            return points.Count < 2 ? points : RocheStream.Resample(points, n);
        }

        /// <summary><paramref name="n"/> points along the spiral, scaled so that it starts at radius 1.</summary>
        public static List<Double3> FromSpiral(RocheStream.StreamSpiral spiral, int n)
        {
            var points = new List<Double3>(n);
            for (int i = 0; i < n; i++)
            {
                points.Add(spiral.At((double)i / (n - 1)) / spiral.R0);
            }

            return points;
        }

        /// <summary>Each inner point moved to a quarter of each neighbour plus half itself, <paramref name="passes"/> times; the ends stay.</summary>
        public static List<Double3> Smooth(List<Double3> points, int passes)
        {
            var result = new List<Double3>(points);
            for (int pass = 0; pass < passes; pass++)
            {
                var previous = new List<Double3>(result);
                for (int i = 1; i < result.Count - 1; i++)
                {
                    result[i] = (previous[i - 1] + (previous[i] * 2.0) + previous[i + 1]) * 0.25;
                }
            }

            return result;
        }
    }
}
