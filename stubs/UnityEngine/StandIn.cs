// Stand-in of the engine's API: the one host-facing class. It keeps the live objects, runs
// frames in the engine's order and holds what the host scripts (keys, clicks, typing) and reads
// back (the last frame's controls and draws).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class StandIn
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();
        private static HashSet<KeyCode> _next = new HashSet<KeyCode>();

        /// <summary>Set by Application.Quit.</summary>
        public static bool QuitRequested { get; set; }

        /// <summary>Holds these keys for the next frame.</summary>
        public static void Hold(params KeyCode[] keys) => _next.UnionWith(keys);

        /// <summary>One frame: Start, FixedUpdate, Update, coroutines, LateUpdate, cameras,
        /// OnGUI, end-of-frame coroutines, then pending destroys. Clocks advance by one fixed
        /// step.</summary>
        public static void RunFrame()
        {
            Input.HeldBefore = Input.Held;
            Input.Held = _next;
            _next = new HashSet<KeyCode>();
            float dt = Time.fixedDeltaTime;
            Time.frameCount++;
            Time.time += dt;
            Time.unscaledTime += dt;
            Time.realtimeSinceStartup += dt;

            foreach (MonoBehaviour b in Enabled())
            {
                if (b.Started) continue;
                b.Started = true;
                if (Send(b, "Start") is IEnumerator routine) b.StartCoroutine(routine);
            }
            Each("FixedUpdate");
            Each("Update");
            Resume(false);
            Each("LateUpdate");
            Resume(true);
            DestroyPending();
        }

        /// <summary>A scene change: every object not kept by DontDestroyOnLoad is destroyed.</summary>
        public static void UnloadScene()
        {
            foreach (GameObject go in Objects.ToArray()) if (!go.KeepOnLoad) go.DestroyNow();
            DestroyPending();
        }

        /// <summary>OnApplicationQuit on every behaviour, then every object is destroyed.</summary>
        public static void Quit()
        {
            Each("OnApplicationQuit");
            foreach (GameObject go in Objects.ToArray()) go.DestroyNow();
            PendingDestroy.Clear();
        }

        /// <summary>Calls a message method (private as a rule) if the type has one; an
        /// exception is logged, as the engine does, and the caller goes on.</summary>
        internal static object Send(object target, string message)
        {
            Type type = target.GetType();
            if (!Methods.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                Methods[(type, message)] = method;
            }
            try
            {
                return method?.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.Raise(e.InnerException.GetType().Name + ": " + e.InnerException.Message, e.InnerException.StackTrace, LogType.Exception);
                return null;
            }
        }

        private static List<MonoBehaviour> Live() =>
            Objects.ToArray().SelectMany(go => go.Components).OfType<MonoBehaviour>().ToList();

        private static IEnumerable<MonoBehaviour> Enabled() => Live().Where(b => b.enabled && !b.Destroyed);

        private static void Each(string message)
        {
            foreach (MonoBehaviour b in Enabled()) Send(b, message);
        }

        /// <summary>Steps the routines waiting for a frame, or for its end; one started or
        /// resumed in this frame waits for the next.</summary>
        private static void Resume(bool endOfFrame)
        {
            foreach (MonoBehaviour b in Live())
                foreach (Coroutine co in b.Routines.ToArray())
                    if (co.AtEndOfFrame == endOfFrame && co.Frame != Time.frameCount && !b.Destroyed && b.Routines.Contains(co))
                        b.Step(co);
        }

        private static void DestroyPending()
        {
            while (PendingDestroy.Count > 0)
            {
                Object o = PendingDestroy[0];
                PendingDestroy.RemoveAt(0);
                o.DestroyNow();
            }
        }
    }
}
