// Stand-in of the engine's API, written from the plug-in's calls: objects, game objects,
// components, behaviours, transforms and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        private string _name;
        internal bool Destroyed;

        /// <summary>A component's name is its game object's.</summary>
        internal virtual Object Named => this;
        public string name { get => Named._name; set => Named._name = value; }
        public HideFlags hideFlags { get; set; }

        /// <summary>Destroyed objects, and null, compare equal to null.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aDead = (object)a == null || a.Destroyed, bDead = (object)b == null || b.Destroyed;
            return aDead || bDead ? aDead && bDead : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        /// <summary>
        /// Plain reference equality here; Unity's Equals uses the same destroyed-or-null test as
        /// ==, so a destroyed object equals null there but not here.
        /// </summary>
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Destroyed at the end of the frame, as the engine does.</summary>
        public static void Destroy(Object obj)
        {
            if ((object)obj != null && !StandIn.PendingDestroy.Contains(obj)) StandIn.PendingDestroy.Add(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // Only a game object is marked; a component passed here is ignored, while Unity keeps
            // that component's game object.
            if (target is GameObject go) go.KeepOnLoad = true;
        }

        /// <summary>Marks the object dead; a game object takes its components with it.</summary>
        internal virtual void DestroyNow() => Destroyed = true;
    }

    public struct Scene
    {
        internal bool Valid;
        public bool IsValid() => Valid;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal bool KeepOnLoad;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            StandIn.Objects.Add(this);
        }

        public Transform transform { get; }
        /// <summary>
        /// Only destruction makes this false here, as there is no active flag; in Unity it also
        /// follows SetActive on the object and its parents.
        /// </summary>
        public bool activeInHierarchy => !Destroyed;
        public Scene scene => new Scene { Valid = !Destroyed };
        public int layer { get; set; }

        /// <summary>Attaches a new T; a behaviour gets Awake, then OnEnable, at once.</summary>
        public T AddComponent<T>() where T : Component
        {
            // DisallowMultipleComponent is not checked, so a second such component is added; Unity
            // refuses it.
            var c = (T)Activator.CreateInstance(typeof(T), true);
            c.Attach(this);
            Components.Add(c);
            if (c is Behaviour)
            {
                StandIn.Send(c, "Awake");
                StandIn.Send(c, "OnEnable");
            }
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>()
        {
            T own = GetComponent<T>();
            return own != null ? own : transform.Children.Select(c => c.gameObject.GetComponentInChildren<T>()).FirstOrDefault(c => c != null);
        }

        internal override void DestroyNow()
        {
            if (Destroyed) return;
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in Components.ToArray()) c.DestroyNow();
            transform.parent = null;
            base.DestroyNow();
            StandIn.Objects.Remove(this);
        }
    }

    public class Component : Object
    {
        internal override Object Named => gameObject;
        public GameObject gameObject { get; private set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal void Attach(GameObject go) => gameObject = go;

        internal override void DestroyNow()
        {
            if (Destroyed) return;
            if (this is Behaviour b && b.enabled) StandIn.Send(this, "OnDisable");
            if (this is Behaviour) StandIn.Send(this, "OnDestroy");
            gameObject.Components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        /// <summary>OnEnable and OnDisable fire on a real change only.</summary>
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                StandIn.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public sealed class Coroutine
    {
        /// <summary>The nested enumerators, innermost last.</summary>
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal bool AtEndOfFrame;
        internal int Frame;
    }

    public sealed class WaitForEndOfFrame { }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> Routines = new List<Coroutine>();
        internal bool Started;

        /// <summary>Runs the routine up to its first yield.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine();
            co.Stack.Push(routine);
            Routines.Add(co);
            Step(co);
            return co;
        }

        public void StopAllCoroutines() => Routines.Clear();

        /// <summary>Resumes a routine: a nested IEnumerator runs at once, null waits a frame,
        /// WaitForEndOfFrame waits for the end of this frame.</summary>
        internal void Step(Coroutine co)
        {
            while (co.Stack.Count > 0)
            {
                IEnumerator top = co.Stack.Peek();
                if (!top.MoveNext())
                {
                    co.Stack.Pop();
                    continue;
                }
                if (top.Current is IEnumerator nested)
                {
                    co.Stack.Push(nested);
                    continue;
                }
                co.AtEndOfFrame = top.Current is WaitForEndOfFrame;
                co.Frame = co.AtEndOfFrame ? -1 : Time.frameCount;
                return;
            }
            Routines.Remove(co);
        }
    }

    public class Transform : Component
    {
        private Transform _parent;
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        internal readonly List<Transform> Children = new List<Transform>();

        public Transform parent
        {
            get => _parent;
            set
            {
                Vector3 p = position;
                Quaternion r = rotation;
                _parent?.Children.Remove(this);
                _parent = value;
                value?.Children.Add(this);
                position = p;
                rotation = r;
            }
        }

        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            // Ignores every scale, unlike Unity, which scales the local position by the parent's
            // scale before rotating it.
            get => _parent == null ? _localPosition : _parent.position + _parent.rotation * _localPosition;
            set => _localPosition = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
        }

        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 forward => rotation * new Vector3(0f, 0f, 1f);
        public Vector3 right => rotation * new Vector3(1f, 0f, 0f);
        public Vector3 up => rotation * new Vector3(0f, 1f, 0f);
    }
}
