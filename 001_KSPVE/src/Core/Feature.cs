/*
 * Feature is the base for independent rendering pieces, and every one of its hooks defaults to
 * doing nothing. Features finds each concrete Feature subclass in this assembly that has a public
 * parameterless constructor and creates one instance of each. It sorts them by Order, then by
 * Name, and loads them with the shared config-issue list. Engine then passes Update, FixedUpdate,
 * Shutdown, user-node saving and resets out to them in that order, each call through Guard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using KSPVE.Pure.Config;

namespace KSPVE.Core {
    /// <summary>
    /// A self-contained piece of KSPVE rendering. Features are discovered by reflection
    /// (Features.Create) and are independent of each other.
    /// </summary>
    internal abstract class Feature {
        public abstract string Name { get; }
        /// <summary>
        /// Lower values run first; equal values fall back to ordinal name order.
        /// </summary>
        public virtual int Order { get { return 0; } }
        public virtual void Load(List<ConfigIssue> issues) { }
        // allowed = Engine.RenderingAllowed for this frame (safe mode/disabled/shaders off)
        public virtual void Update(bool allowed) { }
        public virtual void FixedUpdate() { }
        public virtual string SettingsTitle { get { return null; } }
        public virtual void DrawSettings() { }
        // The node saved to user.cfg, or null for none.
        public virtual CfgNode UserNode() { return null; }
        public virtual void ResetToDefaults() { }
        // OnApplicationQuit
        public virtual void Shutdown() { }
    }

    internal static class Features {
        /// <summary>
        /// Static for the whole process; Create fills it once.
        /// </summary>
        private static readonly List<Feature> List = new List<Feature>();
        /// <summary>
        /// Holds keys of the form Name.hook for failures already logged.
        /// </summary>
        private static readonly HashSet<string> Failed = new HashSet<string>();

        public static IReadOnlyList<Feature> All { get { return List; } }

        public static T Get<T>() where T : Feature {
            // Returns the first match in sorted order, or null when no such feature was created.
            return List.OfType<T>().FirstOrDefault();
        }

        public static void Create(List<ConfigIssue> issues) {
            // A second call does nothing, unless the first call found no features.
            if (List.Count > 0) return;
            IEnumerable<Type> types;
            try {
                // If some types fail to load, ex.Types holds null in their places.
                types = typeof(Feature).Assembly.GetTypes();
            } catch (ReflectionTypeLoadException ex) {
                // Skip types whose dependencies are missing
                types = ex.Types.Where(t => t != null);
            }
            foreach (Type t in types) {
                if (t.IsAbstract || !typeof(Feature).IsAssignableFrom(t)) continue;
                // Only public instance constructors count here, so a feature with only a private
                // or parameterized constructor is skipped without a log entry.
                if (t.GetConstructor(Type.EmptyTypes) == null) continue;
                try {
                    List.Add((Feature)Activator.CreateInstance(t));
                } catch (Exception ex) {
                    Log.Exception("Creating the feature " + t.Name + " failed", ex);
                }
            }
            // For example, Order -1 named Z runs before Order 0 named A; between two Order 0
            // features, Beta precedes alpha because ordinal comparison puts uppercase first.
            List.Sort((a, b) => a.Order == b.Order ? string.CompareOrdinal(a.Name, b.Name) : a.Order.CompareTo(b.Order));
            // A feature whose Load throws stays in the list and still receives every later hook.
            foreach (Feature f in List) Guard(f, "Load", () => f.Load(issues));
            Log.Info("Features: " + string.Join(", ", List.Select(f => f.Name).ToArray()));
        }

        public static void Update(bool allowed) {
            foreach (Feature f in List) Guard(f, "Update", () => f.Update(allowed));
        }

        public static void FixedUpdate() {
            foreach (Feature f in List) Guard(f, "FixedUpdate", f.FixedUpdate);
        }

        public static void Shutdown() {
            foreach (Feature f in List) Guard(f, "Shutdown", f.Shutdown);
        }

        /// <summary>
        /// Lazy: each feature is asked only as the caller enumerates.
        /// </summary>
        public static IEnumerable<CfgNode> UserNodes() {
            foreach (Feature f in List) {
                CfgNode node = null;
                // If UserNode throws, node stays null and that feature contributes nothing.
                Guard(f, "UserNode", () => node = f.UserNode());
                if (node != null) yield return node;
            }
        }

        public static void ResetToDefaults() {
            foreach (Feature f in List) Guard(f, "ResetToDefaults", f.ResetToDefaults);
        }

        // One failing feature never breaks the others and never floods the log:
        // its failures are logged once, then swallowed.
        public static void Guard(Feature f, string what, Action call) {
            try {
                call();
            } catch (Exception ex) {
                // Keyed by name and hook, so a feature that fails in Update every frame logs once
                // and raises ErrorLogged once; its later failures are dropped without a trace.
                if (Failed.Add(f.Name + "." + what)) Log.Exception(f.Name + ": " + what + " failed (logged once)", ex);
            }
        }
    }
}
