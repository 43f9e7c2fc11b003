// Stand-in of KSP's game state (bodies, orbits, planetarium, scaled space) and of its addon attribute,
// for running the plug-in without the game. StandIn.Game fills these in when it enters flight.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class KSPUtil
{
    // The game folder, ending in a directory separator; set by the host.
    public static string ApplicationRootPath { get; internal set; }
}

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup
    {
        Instantly,
        MainMenu,
        Flight,
    }

    public Startup startup;
    public bool once;

    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
        this.once = once;
    }
}

public class FlightGlobals
{
    internal FlightGlobals()
    {
    }

    public static FlightGlobals fetch { get; internal set; }
    public static List<CelestialBody> Bodies { get; internal set; }
    public static CelestialBody currentMainBody { get; internal set; }
}

public class CelestialBody : MonoBehaviour
{
    public string bodyName;
    public double Radius;
    public GameObject scaledBody;
    public Orbit orbit;
    public CelestialBody referenceBody;
}

public class Orbit
{
    private readonly Vector3d velocity;

    internal Orbit(Vector3d velocity)
    {
        this.velocity = velocity;
    }

    /// <summary>
    /// This stub's GetVel always returns the fixed velocity given to the constructor, whereas KSP's
    /// Orbit computes the velocity from the orbit's current state.
    /// </summary>
    public Vector3d GetVel()
    {
        return velocity;
    }
}

public class Planetarium
{
    internal Planetarium()
    {
    }

    public static Planetarium fetch { get; internal set; }
    public static QuaternionD Rotation { get; internal set; } = QuaternionD.identity;

    public CelestialBody Sun;
}

public static class ScaledSpace
{
    public static double InverseScaleFactor
    {
        get { return 1.0 / 6000.0; }
    }
}

public struct Vector3d
{
    public double x;
    public double y;
    public double z;

    public Vector3d(double x, double y, double z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static implicit operator Vector3d(Vector3 v)
    {
        return new Vector3d(v.x, v.y, v.z);
    }

    public static explicit operator Vector3(Vector3d v)
    {
        return new Vector3((float)v.x, (float)v.y, (float)v.z);
    }
}

public struct QuaternionD
{
    public double x;
    public double y;
    public double z;
    public double w;

    public QuaternionD(double x, double y, double z, double w)
    {
        this.x = x;
        this.y = y;
        this.z = z;
        this.w = w;
    }

    public static QuaternionD identity
    {
        get { return new QuaternionD(0.0, 0.0, 0.0, 1.0); }
    }

    // v' = v + 2w (u x v) + 2 u x (u x v), u the vector part.
    public static Vector3d operator *(QuaternionD q, Vector3d v)
    {
        double tx = 2.0 * (q.y * v.z - q.z * v.y);
        double ty = 2.0 * (q.z * v.x - q.x * v.z);
        double tz = 2.0 * (q.x * v.y - q.y * v.x);
        return new Vector3d(
            v.x + q.w * tx + (q.y * tz - q.z * ty),
            v.y + q.w * ty + (q.z * tx - q.x * tz),
            v.z + q.w * tz + (q.x * ty - q.y * tx));
    }
}
