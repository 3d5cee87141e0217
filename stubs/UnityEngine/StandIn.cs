// Stand-in of the engine's API: the one host-facing class. It keeps the live objects, runs
// frames in the engine's order and holds what the host scripts (keys, clicks, typing) and reads
// back (the last frame's controls and draws).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class StandIn
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        private static readonly Dictionary<(System.Type, string), MethodInfo> Methods = new Dictionary<(System.Type, string), MethodInfo>();
        private static HashSet<KeyCode> _next = new HashSet<KeyCode>();

        internal static string PendingClick, PendingLabel, PendingValue;
        internal static bool TypeArmed;

        /// <summary>The last frame's GUI: a line a control, in order ("Window title", then
        /// "  Kind text = value" for each control inside it).</summary>
        public static readonly List<string> Controls = new List<string>();

        /// <summary>What the plug-in asked the renderer for in the last frame, a line a draw:
        /// camera, event, command buffer and command; DrawMesh; each mesh renderer.</summary>
        public static readonly List<string> Draws = new List<string>();

        /// <summary>The click or typing of the last frame that met no control, else null.</summary>
        public static string Missed { get; private set; }

        /// <summary>Set by Application.Quit.</summary>
        public static bool QuitRequested { get; set; }

        /// <summary>Holds these keys for the next frame.</summary>
        public static void Hold(params KeyCode[] keys) => _next.UnionWith(keys);

        /// <summary>In the next OnGUI, clicks the Button, Toggle or SelectionGrid entry whose
        /// trimmed text is this.</summary>
        public static void Click(string text) => PendingClick = text;

        /// <summary>In the next OnGUI, the TextField after the Label whose trimmed text is label
        /// gets value.</summary>
        public static void Type(string label, string value)
        {
            PendingLabel = label;
            PendingValue = value;
        }

        /// <summary>One frame: Start, FixedUpdate, Update, coroutines, LateUpdate, cameras,
        /// OnGUI, end-of-frame coroutines, then pending destroys. Clocks advance by one fixed
        /// step.</summary>
        public static void RunFrame()
        {
            Input.HeldBefore = Input.Held;
            Input.Held = _next;
            _next = new HashSet<KeyCode>();
            Draws.Clear();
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
            Render();
            Gui();
            Resume(true);
            DestroyPending();
        }

        /// <summary>A scene change: every object not kept by DontDestroyOnLoad is destroyed.</summary>
        public static void UnloadScene()
        {
            foreach (GameObject go in Objects.ToArray()) if (!Kept(go.transform)) go.DestroyNow();
            DestroyPending();
        }

        private static bool Kept(Transform t) => t != null && (t.gameObject.KeepOnLoad || Kept(t.parent));

        /// <summary>OnApplicationQuit on every behaviour, then every object is destroyed.</summary>
        public static void Quit()
        {
            foreach (MonoBehaviour b in Live()) Send(b, "OnApplicationQuit");
            foreach (GameObject go in Objects.ToArray()) go.DestroyNow();
            PendingDestroy.Clear();
        }

        /// <summary>Calls a message method (private as a rule) if the type has one; an
        /// exception is logged, as the engine does, and the caller goes on.</summary>
        internal static object Send(object target, string message)
        {
            System.Type type = target.GetType();
            if (!Methods.TryGetValue((type, message), out MethodInfo method))
            {
                for (System.Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, System.Type.EmptyTypes, null);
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

        internal static IEnumerable<T> Components<T>() => Objects.ToArray().SelectMany(go => go.Components).OfType<T>();

        internal static void Control(string kind, string text, string value) =>
            Controls.Add((kind == "Window" ? "" : "  ") + kind + (text == null ? "" : " " + text.Trim()) + (value == null ? "" : " = " + value));

        private static List<MonoBehaviour> Live() => Components<MonoBehaviour>().ToList();

        /// <summary>Each enabled camera: OnPreRender of its behaviours, its command buffers
        /// listed, OnPostRender; then every mesh renderer.</summary>
        private static void Render()
        {
            foreach (Camera cam in Camera.Enabled().ToList())
            {
                var own = cam.gameObject.Components.OfType<MonoBehaviour>().ToList();
                foreach (MonoBehaviour b in own) if (b.enabled && !b.Destroyed) Send(b, "OnPreRender");
                foreach (var pair in cam.Buffers)
                    foreach (CommandBuffer buffer in pair.Value)
                        foreach (string command in buffer.Commands)
                            Draws.Add(cam.name + " " + pair.Key + " " + buffer.name + ": " + command);
                foreach (MonoBehaviour b in own) if (b.enabled && !b.Destroyed) Send(b, "OnPostRender");
            }
            foreach (MeshRenderer r in Components<MeshRenderer>())
                Draws.Add(string.Format("MeshRenderer {0} at {1}: {2} shader {3} {4}", r.name, r.transform.position,
                    r.GetComponent<MeshFilter>()?.sharedMesh, r.sharedMaterial, r.Properties));
        }

        /// <summary>The pointer rests at the centre of a 1280 x 720 screen.</summary>
        private static readonly Vector2 Pointer = new Vector2(640f, 360f);

        /// <summary>OnGUI once, as a Repaint event; then a click or typing that met no control
        /// goes to Missed.</summary>
        private static void Gui()
        {
            Controls.Clear();
            Event.current = new Event { type = EventType.Repaint, mousePosition = Pointer };
            GUI.changed = false;
            Each("OnGUI");
            Missed = PendingClick ?? PendingLabel;
            PendingClick = PendingLabel = PendingValue = null;
            TypeArmed = false;
        }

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
