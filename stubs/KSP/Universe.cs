// Stand-in of the game's API, written from the plug-in's calls: bodies on Kepler orbits that move
// with universal time, the planetarium's clock and frames, and scaled space.
using System;
using UnityEngine;

public class CelestialBody
{
    public string bodyName, bodyDisplayName;
    public double Radius, gravParameter;
    public bool isStar, atmosphere;
    public double atmosphereDepth, albedo;
    public bool rotates, tidallyLocked;
    public double rotationPeriod, initialRotation;
    public Vector3d RotationAxis = Vector3d.up;
    /// <summary>Null for the root body.</summary>
    public Orbit orbit;
    public OrbitDriver orbitDriver;
    /// <summary>Kept at ScaledSpace.LocalToScaledSpace(position) by Planetarium.SetUniversalTime.</summary>
    public GameObject scaledBody;

    public double Mass => gravParameter / 6.6743e-11;
    /// <summary>The body orbited; the root body is its own.</summary>
    public CelestialBody referenceBody => orbit != null ? orbit.referenceBody : this;
    /// <summary>The world position now; the root body sits at the world origin.</summary>
    public Vector3d position => getTruePositionAtUT(Planetarium.GetUniversalTime());

    public Vector3d getTruePositionAtUT(double UT)
    {
        if (orbit == null) return Vector3d.zero;
        orbit.StateAt(UT, out Vector3d pos, out _);
        return orbit.referenceBody.getTruePositionAtUT(UT) + pos.xzy;
    }
}

/// <summary>
/// A Kepler ellipse round referenceBody. Angles in degrees except the mean anomaly (radians);
/// pos and vel are relative to the parent in the game's z-up frame (world = pos.xzy).
/// </summary>
public class Orbit
{
    public CelestialBody referenceBody;
    public double semiMajorAxis, eccentricity, inclination, LAN, argumentOfPeriapsis;
    public double meanAnomalyAtEpoch, epoch;

    public double period => 2 * Math.PI * Math.Sqrt(semiMajorAxis * semiMajorAxis * semiMajorAxis / referenceBody.gravParameter);
    public Vector3d pos { get { StateAt(Planetarium.GetUniversalTime(), out Vector3d p, out _); return p; } }
    public Vector3d vel { get { StateAt(Planetarium.GetUniversalTime(), out _, out Vector3d v); return v; } }

    internal void StateAt(double ut, out Vector3d pos, out Vector3d vel)
    {
        double a = semiMajorAxis, e = eccentricity, mu = referenceBody.gravParameter;
        double m = meanAnomalyAtEpoch + Math.Sqrt(mu / (a * a * a)) * (ut - epoch);
        double E = m;
        for (int i = 0; i < 30; i++) E -= (E - e * Math.Sin(E) - m) / (1 - e * Math.Cos(E));
        double b = Math.Sqrt(1 - e * e), r = a * (1 - e * Math.Cos(E)), speed = Math.Sqrt(mu * a) / r;
        pos = ToFrame(a * (Math.Cos(E) - e), a * b * Math.Sin(E));
        vel = ToFrame(-speed * Math.Sin(E), speed * b * Math.Cos(E));
    }

    /// <summary>A point of the orbit's plane (x towards periapsis) turned by ω, i and Ω.</summary>
    private Vector3d ToFrame(double x, double y)
    {
        double w = argumentOfPeriapsis * Math.PI / 180, i = inclination * Math.PI / 180, o = LAN * Math.PI / 180;
        double x1 = x * Math.Cos(w) - y * Math.Sin(w), y1 = x * Math.Sin(w) + y * Math.Cos(w);
        double y2 = y1 * Math.Cos(i);
        return new Vector3d(x1 * Math.Cos(o) - y2 * Math.Sin(o), x1 * Math.Sin(o) + y2 * Math.Cos(o), y1 * Math.Sin(i));
    }
}

public class OrbitDriver
{
    public OrbitRenderer Renderer;
}

public class OrbitRenderer
{
    public Color orbitColor;
}

public class Planetarium
{
    /// <summary>Axes of the z-up frame in world space.</summary>
    public struct CelestialFrame
    {
        public Vector3d X, Y, Z;

        public Vector3d WorldToLocal(Vector3d r) => new Vector3d(Vector3d.Dot(r, X), Vector3d.Dot(r, Y), Vector3d.Dot(r, Z));
    }

    public static Planetarium fetch;
    public static QuaternionD Rotation = new QuaternionD(0, 0, 0, 1);
    public static CelestialFrame Zup = new CelestialFrame { X = Vector3d.right, Y = Vector3d.up, Z = Vector3d.forward };

    public CelestialBody Sun, Home;

    private static double _ut;

    public static double GetUniversalTime() => _ut;

    /// <summary>For the host: sets the clock and moves each body's scaledBody to its position.</summary>
    public static void SetUniversalTime(double ut)
    {
        _ut = ut;
        foreach (CelestialBody b in FlightGlobals.Bodies)
            if (b.scaledBody != null) b.scaledBody.transform.position = ScaledSpace.LocalToScaledSpace(b.position);
    }
}

public class ScaledSpace
{
    /// <summary>Scaled units a metre.</summary>
    public static double InverseScaleFactor = 1.0 / 6000;

    public static Vector3d LocalToScaledSpace(Vector3d localSpacePoint) => localSpacePoint * InverseScaleFactor;
}

public class PhysicsGlobals
{
    /// <summary>The sun's output in watts, set by the host.</summary>
    public static double SolarLuminosity;
}

/// <summary>Marks a star's scaled body.</summary>
public class SunShaderController : MonoBehaviour
{
}
