// Stand-in of the game itself: builds the solar system from system.cfg, loads the plug-in and
// creates its [KSPAddon] classes as their scenes load, runs frames and the script's commands, and
// writes the log to standard output and KSP.log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

public static class Host
{
    /// <summary>Floating-origin threshold: a move farther than this shifts the origin.</summary>
    private const double ShiftDistance = 6000;
    /// <summary>Specific gas constant of the atmospheres (dry air), J/(kg K).</summary>
    private const double Gas = 287.053;

    private static readonly List<Type> Addons = new List<Type>();
    private static readonly HashSet<Type> Created = new HashSet<Type>();
    /// <summary>Sea-level pressure (kPa) and temperature (K) of each body.</summary>
    private static readonly Dictionary<CelestialBody, (double Pressure, double Temperature)> Air = new();
    private static readonly Vessel Ship = new Vessel { vesselName = "Kerbal X", vesselSize = new Vector3(3.8f, 14f, 3.8f) };
    private static bool _placed;
    private static Camera _scaled, _near;

    /// <summary>A fresh copy of the game folder beside the host, in a temporary folder.</summary>
    public static string NewGame()
    {
        string from = Path.Combine(AppContext.BaseDirectory, "game"), to = Directory.CreateTempSubdirectory("kspve-game-").FullName;
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        return to;
    }

    /// <summary>As the game starts: the log, the database, the game's own shaders, the solar
    /// system and the plug-in; then the main menu.</summary>
    public static void Start(string game)
    {
        var log = new StreamWriter(Path.Combine(game, "KSP.log")) { AutoFlush = true };
        Application.logMessageReceived += (text, stack, type) =>
        {
            Console.WriteLine("[" + type + "] " + text);
            log.WriteLine("[" + type + "] " + text);
        };
        Debug.Log("Game folder " + game);
        KSPUtil.ApplicationRootPath = game;
        GameDatabase.Instance.Load(Path.Combine(game, "GameData"));
        AssetBundle.LoadFromFile(Path.Combine(game, "shaders.txt"));
        LoadSystem(ConfigNode.Load(Path.Combine(game, "system.cfg")).nodes[0]);
        Addons.AddRange(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "KSPVE.dll")).GetTypes()
            .Where(t => t.GetCustomAttribute<KSPAddon>() != null));
        Load(GameScenes.MAINMENU);
    }

    /// <summary>One script line; true when the run is to end (quit, or Application.Quit).</summary>
    public static bool Command(string line)
    {
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string rest = line.Substring(w.Length > 0 ? w[0].Length : 0).Trim();
        switch (w.FirstOrDefault())
        {
            case null: break;
            case "frames":
                for (int i = int.Parse(w[1]); i > 0; i--)
                    if (Frame()) return true;
                break;
            case "scene": Load(Enum.Parse<GameScenes>(w[1], true)); break;
            case "vessel":
                Vector3d was = Ship.mainBody != null ? Ship.CoMD : Vector3d.zero;
                Place(Body(w[1]), Vector(w, 2), w.Length > 5 ? Vector(w, 5) : Vector3d.zero);
                _placed = true;
                Vector3d shift = Ship.CoMD - was;
                if (HighLogic.LoadedSceneIsFlight && shift.magnitude > ShiftDistance) GameEvents.onFloatingOriginShift.Fire(shift, shift);
                break;
            case "map": MapView.MapIsEnabled = w[1] == "on"; break;
            case "keys": StandIn.Hold(w[1].Split('+').Select(k => Enum.Parse<KeyCode>(k, true)).ToArray()); break;
            case "click": StandIn.Click(rest); break;
            case "type":
                int at = rest.LastIndexOf(' ');
                StandIn.Type(rest.Substring(0, at), rest.Substring(at + 1));
                break;
            case "show": StandIn.Controls.ForEach(Console.WriteLine); break;
            case "draws": StandIn.Draws.ForEach(Console.WriteLine); break;
            case "quit": return true;
            default: Console.Error.WriteLine("Unknown command: " + line); break;
        }
        return false;
    }

    /// <summary>Universal time advances a fixed step; the parts sit at the vessel, the cameras at
    /// the vessel (outside flight the pad; ten times as far out in the map and tracking station)
    /// looking at the sun; the frame runs; then a scene the game asked for loads.</summary>
    private static bool Frame()
    {
        Planetarium.SetUniversalTime(Planetarium.GetUniversalTime() + Time.fixedDeltaTime);
        CelestialBody home = Planetarium.fetch.Home, body = HighLogic.LoadedSceneIsFlight ? Ship.mainBody : home;
        Vector3d eye = HighLogic.LoadedSceneIsFlight ? Ship.offset : new Vector3d(0, home.Radius + 70, 0);
        if (MapView.MapIsEnabled || HighLogic.LoadedScene == GameScenes.TRACKSTATION) eye *= 10;
        eye += body.position;
        Vector3d sun = Planetarium.fetch.Sun.position;
        Aim(_scaled, ScaledSpace.LocalToScaledSpace(eye), ScaledSpace.LocalToScaledSpace(sun));
        if (_near != null) Aim(_near, eye, sun);
        foreach (Part part in Ship.parts)
            if (part.rb != null) part.rb.position = Ship.CoMD;
        StandIn.RunFrame();
        if (StandIn.Missed != null) Console.WriteLine("Missed: " + StandIn.Missed);
        if (HighLogic.RequestedScene is GameScenes scene)
        {
            HighLogic.RequestedScene = null;
            _placed &= scene != GameScenes.FLIGHT; // a launch: on the pad
            Load(scene);
        }
        return StandIn.QuitRequested;
    }

    private static void Aim(Camera camera, Vector3d at, Vector3d target)
    {
        camera.transform.position = at;
        camera.transform.rotation = Quaternion.LookRotation(target - at);
    }

    /// <summary>A scene change: the last scene's objects go; the cameras, the flight state and
    /// the vessel come; then the add-ons of this scene (once: only the first time).</summary>
    private static void Load(GameScenes scene)
    {
        StandIn.UnloadScene();
        HighLogic.LoadedScene = scene;
        bool flight = scene == GameScenes.FLIGHT;
        MapView.MapIsEnabled = false;
        CameraManager.Instance = flight ? new CameraManager() : null;
        _scaled = PlanetariumCamera.Camera = new GameObject("Camera ScaledSpace").AddComponent<Camera>();
        _near = flight ? new GameObject("Camera 00").AddComponent<Camera>() : null;
        if (flight && !_placed) Place(Planetarium.fetch.Home, new Vector3d(0, Planetarium.fetch.Home.Radius + 70, 0), Vector3d.zero);
        Ship.parts = !flight ? new List<Part>() : new[] { "pod", "tank", "engine" }
            .Select(name => new Part { rb = new GameObject(name).AddComponent<Rigidbody>() }).ToList();
        FlightGlobals.ActiveVessel = flight ? Ship : null;
        FlightGlobals.ready = flight;
        foreach (Type type in Addons)
        {
            KSPAddon addon = type.GetCustomAttribute<KSPAddon>();
            if ((int)addon.startup != (int)scene || (addon.once && !Created.Add(type))) continue;
            typeof(GameObject).GetMethod("AddComponent").MakeGenericMethod(type).Invoke(new GameObject(type.Name), null);
        }
        Debug.Log("Loaded scene " + scene);
    }

    /// <summary>The vessel at offset from body's centre; its air density and Mach from an
    /// isothermal exponential atmosphere at the body's sea-level temperature.</summary>
    private static void Place(CelestialBody body, Vector3d offset, Vector3d velocity)
    {
        Ship.mainBody = body;
        Ship.offset = offset;
        Ship.obt_velocity = velocity;
        (double pressure, double temperature) = Air[body];
        bool inside = body.atmosphere && Ship.altitude < body.atmosphereDepth;
        double scaleHeight = Gas * temperature * body.Radius * body.Radius / body.gravParameter;
        Ship.atmDensity = inside ? pressure * 1000 / (Gas * temperature) * Math.Exp(-Ship.altitude / scaleHeight) : 0;
        Ship.mach = inside ? velocity.magnitude / Math.Sqrt(1.4 * Gas * temperature) : 0;
    }

    /// <summary>The bodies, their orbits and scaled bodies, the planetarium and the sun's output.</summary>
    private static void LoadSystem(ConfigNode system)
    {
        PhysicsGlobals.SolarLuminosity = Number(system, "solarLuminosity");
        foreach (ConfigNode n in system.nodes)
        {
            var body = new CelestialBody
            {
                bodyName = Text(n, "name"),
                bodyDisplayName = Text(n, "name") + "^N",
                Radius = Number(n, "radius"),
                gravParameter = Number(n, "gravParameter"),
                rotationPeriod = Number(n, "rotationPeriod"),
                rotates = true,
                isStar = Text(n, "star") == "True",
                atmosphereDepth = Number(n, "atmosphereDepth"),
                atmosphere = Number(n, "atmosphereDepth") > 0,
                scaledBody = new GameObject(Text(n, "name")),
            };
            UnityEngine.Object.DontDestroyOnLoad(body.scaledBody);
            if (body.isStar) body.scaledBody.AddComponent<SunShaderController>();
            Air[body] = (Number(n, "pressureSeaLevel"), Number(n, "temperatureSeaLevel"));
            FlightGlobals.Bodies.Add(body);
        }
        foreach (ConfigNode n in system.nodes)
        {
            ConfigNode o = n.nodes.Find(c => c.name == "ORBIT");
            if (o == null) continue;
            CelestialBody body = Body(Text(n, "name"));
            body.orbit = new Orbit
            {
                referenceBody = Body(Text(o, "referenceBody")),
                semiMajorAxis = Number(o, "semiMajorAxis"),
                eccentricity = Number(o, "eccentricity"),
                inclination = Number(o, "inclination"),
                LAN = Number(o, "LAN"),
                argumentOfPeriapsis = Number(o, "argumentOfPeriapsis"),
                meanAnomalyAtEpoch = Number(o, "meanAnomalyAtEpoch"),
            };
            body.orbitDriver = new OrbitDriver { Renderer = new OrbitRenderer { orbitColor = Color.white } };
        }
        FlightGlobals.fetch = new FlightGlobals();
        Planetarium.fetch = new Planetarium { Sun = FlightGlobals.Bodies.First(b => b.orbit == null), Home = Body(Text(system, "home")) };
        Planetarium.SetUniversalTime(0);
    }

    private static CelestialBody Body(string name) => FlightGlobals.Bodies.First(b => b.bodyName == name);
    private static string Text(ConfigNode node, string key) => node.values.Find(v => v.name == key)?.value;
    private static double Number(ConfigNode node, string key) => double.Parse(Text(node, key) ?? "0", CultureInfo.InvariantCulture);
    private static Vector3d Vector(string[] w, int at) =>
        new Vector3d(double.Parse(w[at], CultureInfo.InvariantCulture), double.Parse(w[at + 1], CultureInfo.InvariantCulture), double.Parse(w[at + 2], CultureInfo.InvariantCulture));
}
