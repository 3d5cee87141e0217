// Stand-in of the game's API, written from the plug-in's calls: scenes, add-ons, events, the flight
// state and vessel, cameras, time warp, messages, input locks, saves and launches. The host sets
// the plain fields and acts on HighLogic.RequestedScene.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public enum GameScenes
{
    MAINMENU,
    SPACECENTER,
    EDITOR,
    FLIGHT,
    TRACKSTATION,
}

public class HighLogic
{
    public static GameScenes LoadedScene;
    public static bool LoadedSceneIsFlight => LoadedScene == GameScenes.FLIGHT;
    /// <summary>In a save, past the main menu.</summary>
    public static bool LoadedSceneIsGame => LoadedScene != GameScenes.MAINMENU;
    public static GUISkin Skin = new GUISkin();
    public static string SaveFolder;
    public static Game CurrentGame;
    /// <summary>For the host: the scene a start or launch asked for, to be loaded and cleared.</summary>
    public static GameScenes? RequestedScene;
}

/// <summary>A class the game creates when its scene loads (once: only the first time).</summary>
[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    /// <summary>Each value is that of the scene it starts in.</summary>
    public enum Startup
    {
        MainMenu = (int)GameScenes.MAINMENU,
    }

    public Startup startup;
    public bool once;

    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

public class EventData<T1, T2>
{
    public delegate void OnEvent(T1 data0, T2 data1);

    private readonly List<OnEvent> _handlers = new List<OnEvent>();

    public void Add(OnEvent evt) { _handlers.Add(evt); }
    public void Remove(OnEvent evt) { _handlers.Remove(evt); }

    /// <summary>Calls each handler added, in order; one removed meanwhile is still called this time.</summary>
    public void Fire(T1 data0, T2 data1)
    {
        foreach (OnEvent evt in _handlers.ToArray()) evt(data0, data1);
    }
}

public static class GameEvents
{
    public static EventData<Vector3d, Vector3d> onFloatingOriginShift = new EventData<Vector3d, Vector3d>();
}

public class FlightGlobals
{
    public static FlightGlobals fetch;
    public static List<CelestialBody> Bodies = new List<CelestialBody>();
    public static bool ready;
    public static Vessel ActiveVessel;

    public static CelestialBody currentMainBody => ActiveVessel?.mainBody;
    /// <summary>The active vessel, the only one loaded.</summary>
    public static List<Vessel> VesselsLoaded => ActiveVessel != null ? new List<Vessel> { ActiveVessel } : new List<Vessel>();

    public static CelestialBody GetHomeBody() => Planetarium.fetch?.Home;
}

public static class Krakensbane
{
    public static Vector3d GetFrameVelocity() => Vector3d.zero;
}

public class Vessel
{
    public string vesselName;
    public Guid id = Guid.NewGuid();
    public uint persistentId;
    public CelestialBody mainBody;
    /// <summary>For the host: where the vessel is, from mainBody's centre (m, world axes).</summary>
    public Vector3d offset;
    public Vector3d obt_velocity;
    public bool packed;
    public double atmDensity, mach;
    public Vector3 vesselSize;
    public List<Part> parts = new List<Part>();

    public Part rootPart => parts.Count > 0 ? parts[0] : null;
    public Vector3d CoMD => mainBody.position + offset;
    public Vector3 CoM => CoMD;
    public double altitude => offset.magnitude - mainBody.Radius;

    public Vector3d GetWorldPos3D() => CoMD;
}

public class Part
{
    public Rigidbody rb;

    public void explode() { Debug.Log("[Part] explode"); }
}

public class MapView
{
    public static bool MapIsEnabled;
}

public class CameraManager
{
    public enum CameraMode
    {
        Flight,
        IVA,
        Internal,
    }

    public static CameraManager Instance;

    public CameraMode currentCameraMode;
}

public class PlanetariumCamera
{
    public static Camera Camera;
}

public class TimeWarp
{
    public enum Modes
    {
        LOW,
        HIGH,
    }

    public static Modes WarpMode;
    public static float CurrentRate = 1f;
}

public enum ScreenMessageStyle
{
    UPPER_CENTER,
}

public class ScreenMessage
{
}

public class ScreenMessages
{
    /// <summary>Logged; the handle is only given back to RemoveMessage.</summary>
    public static ScreenMessage PostScreenMessage(string message, float duration, ScreenMessageStyle style)
    {
        Debug.Log("[ScreenMessage] " + message);
        return new ScreenMessage();
    }

    public static void RemoveMessage(ScreenMessage message) { }
}

[Flags]
public enum ControlTypes : ulong
{
    EDITOR_LOCK = 1,
}

public static class InputLockManager
{
    /// <summary>The locks set, by id.</summary>
    public static readonly Dictionary<string, ControlTypes> Locks = new Dictionary<string, ControlTypes>();

    /// <summary>Logged when the lock is new.</summary>
    public static ControlTypes SetControlLock(ControlTypes controlTypes, string lockID)
    {
        if (!Locks.ContainsKey(lockID)) Debug.Log("Input lock " + lockID + " set: " + controlTypes);
        return Locks[lockID] = controlTypes;
    }

    /// <summary>Logged when there was such a lock.</summary>
    public static void RemoveControlLock(string lockID)
    {
        if (Locks.Remove(lockID)) Debug.Log("Input lock " + lockID + " removed");
    }
}

public class Game
{
    public GameScenes startScene;

    public void Start() { HighLogic.RequestedScene = startScene; }
}

public class GamePersistence
{
    /// <summary>A game when saves/saveFolder/filename.sfs exists under the game's folder, else null.</summary>
    public static Game LoadGame(string filename, string saveFolder, bool nullIfIncompatible, bool suppressIncompatibleMessage) =>
        File.Exists(Path.Combine(Path.Combine(Path.Combine(KSPUtil.ApplicationRootPath, "saves"), saveFolder), filename + ".sfs"))
            ? new Game() : null;
}

public class VesselCrewManifest
{
    public static VesselCrewManifest FromConfigNode(ConfigNode node) => new VesselCrewManifest();
}

public class FlightDriver
{
    /// <summary>Asks the host for the flight scene; the host puts the vessel on the launch pad.</summary>
    public static void StartWithNewLaunch(string fullFilePath, string missionFlagURL, string launchSiteName, VesselCrewManifest manifest)
    {
        HighLogic.RequestedScene = GameScenes.FLIGHT;
    }
}
