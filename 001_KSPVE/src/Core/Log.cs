/*
 * Adds the KSPVE tag to each message and forwards it to the Unity console. MinLevel filters Debug,
 * Info and Warning, while Error and Exception always log and raise ErrorLogged.
 */
using System;
using KSPVE.Pure;
using UnityEngine;

namespace KSPVE.Core {
    internal static class Log {
        private const string Prefix = "[KSPVE] ";

        /// <summary>
        /// Engine replaces this default with the configured level after loading settings.
        /// </summary>
        public static LogLevel MinLevel = LogLevel.Info;

        // Errors and exceptions only; feeds the session marker that decides safe mode
        // on the next launch.
        public static event Action ErrorLogged;

        public static void Debug(string message) { if (MinLevel <= LogLevel.Debug) UnityEngine.Debug.Log(Prefix + message); }
        public static void Info(string message) { if (MinLevel <= LogLevel.Info) UnityEngine.Debug.Log(Prefix + message); }
        public static void Warning(string message) { if (MinLevel <= LogLevel.Warning) UnityEngine.Debug.LogWarning(Prefix + message); }
        public static void Error(string message) { UnityEngine.Debug.LogError(Prefix + message); OnErrorLogged(); }
        public static void Exception(string context, Exception ex) { UnityEngine.Debug.LogError(Prefix + context + ": " + ex); OnErrorLogged(); }

        /// <summary>
        /// Raised after the Unity call, so the message is already in the console when the marker
        /// counts it.
        /// </summary>
        private static void OnErrorLogged() { if (ErrorLogged != null) ErrorLogged(); }
    }
}
