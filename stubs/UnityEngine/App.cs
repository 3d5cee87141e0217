// Stand-in of the engine's API, written from the plug-in's calls: time, log, application,
// system info and input.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Clocks the host advances, one fixed step a frame (StandIn.RunFrame).</summary>
    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    public enum LogType { Error, Warning, Log, Exception }

    public static class Debug
    {
        public static void Log(object message) => Raise(message, "", LogType.Log);
        public static void LogWarning(object message) => Raise(message, "", LogType.Warning);
        public static void LogError(object message) => Raise(message, "", LogType.Error);

        internal static void Raise(object message, string stackTrace, LogType type) =>
            Application.Raise(message?.ToString() ?? "Null", stackTrace, type);
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        /// <summary>Every Debug.Log* call; the host writes them out through it.</summary>
        public static event LogCallback logMessageReceived;

        public static int targetFrameRate { get; set; } = -1;
        public static string unityVersion => "stand-in";

        /// <summary>Sets StandIn.QuitRequested; the host ends its loop.</summary>
        public static void Quit() => StandIn.QuitRequested = true;

        internal static void Raise(string condition, string stackTrace, LogType type) =>
            logMessageReceived?.Invoke(condition, stackTrace, type);
    }

    public enum KeyCode { None, V, RightControl, LeftControl, RightAlt, LeftAlt }

    /// <summary>Keys the host holds (StandIn.Hold) for one frame.</summary>
    public static class Input
    {
        internal static HashSet<KeyCode> Held = new HashSet<KeyCode>(), HeldBefore = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Held.Contains(key) && !HeldBefore.Contains(key);
    }

    public static class SystemInfo
    {
        public static string graphicsDeviceName => "stand-in";
        public static string graphicsDeviceVersion => "stand-in (nothing is rasterised)";
        public static bool supportsComputeShaders => true;
        public static bool supportsAsyncGPUReadback => false;
        public static bool usesReversedZBuffer => true;
    }

    /// <summary>Only named by the plug-in (an alias); no member is called.</summary>
    public static class Random { }
}
