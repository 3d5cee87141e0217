// Stand-in of the game's API, written from the plug-in's calls: its double-precision vector and
// quaternion, with the math the plug-in reads back.
using System;
using UnityEngine;

public struct Vector3d
{
    public double x, y, z;

    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

    public static Vector3d zero => new Vector3d(0, 0, 0);
    public static Vector3d right => new Vector3d(1, 0, 0);
    public static Vector3d up => new Vector3d(0, 1, 0);
    public static Vector3d forward => new Vector3d(0, 0, 1);

    public double sqrMagnitude => x * x + y * y + z * z;
    public double magnitude => Math.Sqrt(sqrMagnitude);
    public Vector3d normalized { get { double m = magnitude; return m > 0 ? this / m : zero; } }
    /// <summary>y and z swapped: the game's z-up frame and its world frame into each other.</summary>
    public Vector3d xzy => new Vector3d(x, z, y);

    public static double Dot(Vector3d a, Vector3d b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3d Cross(Vector3d a, Vector3d b) =>
        new Vector3d(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

    public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3d operator -(Vector3d a) => new Vector3d(-a.x, -a.y, -a.z);
    public static Vector3d operator *(Vector3d a, double d) => new Vector3d(a.x * d, a.y * d, a.z * d);
    public static Vector3d operator *(double d, Vector3d a) => a * d;
    public static Vector3d operator /(Vector3d a, double d) => new Vector3d(a.x / d, a.y / d, a.z / d);

    public static implicit operator Vector3(Vector3d v) => new Vector3((float)v.x, (float)v.y, (float)v.z);
}

public struct QuaternionD
{
    public double x, y, z, w;

    public QuaternionD(double x, double y, double z, double w) { this.x = x; this.y = y; this.z = z; this.w = w; }

    public static QuaternionD Inverse(QuaternionD q)
    {
        double n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
        return new QuaternionD(-q.x / n, -q.y / n, -q.z / n, q.w / n);
    }

    /// <summary>v rotated by q: v + 2w(u×v) + 2u×(u×v), u the vector part.</summary>
    public static Vector3d operator *(QuaternionD q, Vector3d v)
    {
        var u = new Vector3d(q.x, q.y, q.z);
        Vector3d t = 2 * Vector3d.Cross(u, v);
        return v + q.w * t + Vector3d.Cross(u, t);
    }
}
