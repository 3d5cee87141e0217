/*
 * Immutable double-precision 3-vector with dot and cross products, unclamped interpolation and
 * component-wise arithmetic by value; equality compares components exactly and hashing mixes the
 * three component hashes.
 */
using System;

namespace KSPVE.Pure.Numerics
{
    /// <summary>
    /// Double-precision 3-vector. Normalized() of the zero vector is the zero vector, so callers can
    /// test LengthSquared == 0 for "no direction".
    /// </summary>
    public readonly struct Double3 : IEquatable<Double3>
    {
        public readonly double X, Y, Z;

        public Double3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static readonly Double3 Zero = new Double3(0, 0, 0);
        public static readonly Double3 UnitX = new Double3(1, 0, 0);
        public static readonly Double3 UnitY = new Double3(0, 1, 0);
        public static readonly Double3 UnitZ = new Double3(0, 0, 1);

        public double LengthSquared => X * X + Y * Y + Z * Z;
        public double Length => Math.Sqrt(LengthSquared);

        public Double3 Normalized()
        {
            double length = Length;
            // A zero length gives Zero instead of dividing by zero into NaN components; a NaN
            // length also fails the test and gives Zero.
            return length > 0.0 ? this / length : Zero;
        }

        public static double Dot(Double3 a, Double3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        /// <summary>
        /// Cross(UnitX, UnitY) is UnitZ; swapping the arguments negates the result.
        /// </summary>
        public static Double3 Cross(Double3 a, Double3 b) =>
            new Double3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        /// <summary>
        /// t is not clamped: a = Zero, b = UnitX and t = 2 give (2, 0, 0).
        /// </summary>
        public static Double3 Lerp(Double3 a, Double3 b, double t) => a + (b - a) * t;

        public static Double3 operator +(Double3 a, Double3 b) => new Double3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Double3 operator -(Double3 a, Double3 b) => new Double3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Double3 operator -(Double3 a) => new Double3(-a.X, -a.Y, -a.Z);
        public static Double3 operator *(Double3 a, double s) => new Double3(a.X * s, a.Y * s, a.Z * s);
        public static Double3 operator /(Double3 a, double s) => new Double3(a.X / s, a.Y / s, a.Z / s);
        public static bool operator ==(Double3 a, Double3 b) => a.Equals(b);
        public static bool operator !=(Double3 a, Double3 b) => !a.Equals(b);

        /// <summary>
        /// Exact comparison: 0.0 equals -0.0, but NaN never equals itself, so a vector with a NaN
        /// component is unequal to itself under == as well.
        /// </summary>
        public bool Equals(Double3 other) => X == other.X && Y == other.Y && Z == other.Z;
        public override bool Equals(object obj) => obj is Double3 other && Equals(other);
        /// <summary>
        /// Multiplying by 397 between components makes permuted vectors such as (1, 2, 3) and (3,
        /// 2, 1) usually hash differently.
        /// </summary>
        public override int GetHashCode() => (X.GetHashCode() * 397 ^ Y.GetHashCode()) * 397 ^ Z.GetHashCode();
    }
}
