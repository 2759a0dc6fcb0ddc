// Stand-in for the Unity engine's objects, components and player loop: not the engine, only
// what the plug-in calls, plus Frames, the small frame loop that the host drives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Every GameObject joins Frames.objects when it is constructed and leaves it when it is
    /// destroyed; the static Find methods, Start, Update and coroutines are all driven from that
    /// list by Frames.
    /// </summary>
    public class Object
    {
        internal bool destroyed;

        public string name { get; set; }

        // As in the engine, a destroyed object compares equal to null
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();

        internal virtual void OnDestroyed() { }

        /// <summary>
        /// Destruction takes effect at once, OnDestroy included, unlike Unity, which defers it
        /// until after the current frame's update.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (target == null) return;
            target.destroyed = true;
            target.OnDestroyed();
        }

        public static void DestroyImmediate(Object target) => Destroy(target);

        // The stand-in has one scene that is never unloaded
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// A component passed as the original throws InvalidCastException here, where Unity clones
        /// its GameObject and returns the copied component.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject copy = ((GameObject)(Object)original).Clone();
            copy.name += "(Clone)";
            copy.transform.SetParent(parent, worldPositionStays);
            return (T)(Object)copy;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        /// <summary>
        /// Only components are searched, so asking for GameObject finds nothing here, unlike Unity.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Frames.objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components).OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            components.Add(transform);
            Frames.objects.Add(this);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes: no Awake, OnEnable or OnDisable runs, as Unity would run them.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public static GameObject Find(string name) =>
            Frames.objects.FirstOrDefault(o => o.name == name && o.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            return component;
        }

        /// <summary>
        /// Awake runs at once even under an inactive object, and OnEnable never runs, unlike Unity,
        /// which waits for activation and calls OnEnable after Awake.
        /// </summary>
        void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour) Frames.Call(behaviour, "Awake");
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => Below(includeInactive).SelectMany(o => o.components).OfType<T>().ToArray();

        IEnumerable<GameObject> Below(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in transform.children.ToList())
                foreach (GameObject below in child.gameObject.Below(includeInactive))
                    yield return below;
        }

        // A copy of this object, its components (field by field) and its children
        internal GameObject Clone()
        {
            GameObject copy = new GameObject(name) { layer = layer, activeSelf = activeSelf };
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            // The memberwise copy shares reference-type fields and keeps references into the
            // original hierarchy, where Unity points such references at the copies.
            foreach (Component component in components.Where(c => !(c is Transform)))
                copy.Attach(component.Copy());
            foreach (Transform child in transform.children)
                child.gameObject.Clone().transform.SetParent(copy.transform, false);
            return copy;
        }

        internal override void OnDestroyed()
        {
            foreach (Transform child in transform.children.ToList()) Destroy(child.gameObject);
            foreach (Component component in components.ToList()) Destroy(component);
            transform.SetParent(null, false);
            Frames.objects.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal Component Copy()
        {
            Component copy = (Component)MemberwiseClone();
            if (copy is MonoBehaviour behaviour) behaviour.started = false;
            return copy;
        }

        internal override void OnDestroyed()
        {
            gameObject.components.Remove(this);
            if (this is MonoBehaviour behaviour) Frames.Call(behaviour, "OnDestroy");
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get; private set; }
        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public Transform Find(string childName) => children.FirstOrDefault(c => c.gameObject.name == childName);

        // Only local placement is kept, so the world position never stays
        public void SetParent(Transform next, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = next;
            next?.children.Add(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        /// <summary>
        /// An inactive owner does not stop the first step here, unlike Unity, which refuses to
        /// start the coroutine.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(this, routine);
            if (Frames.Advance(coroutine)) Frames.coroutines.Add(coroutine);
            return coroutine;
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waiting;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }
    }

    /// <summary>
    /// Only an AsyncOperation holds a coroutine back: this, null or a yielded Coroutine resumes at
    /// the next Step, while Unity resumes this in the same frame and waits out a yielded coroutine.
    /// </summary>
    public sealed class WaitForEndOfFrame { }

    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }

    // The frame loop that the engine runs: Start and Update on every enabled behaviour of an
    // active object, then one step of each coroutine, then the frame's input is spent
    public static class Frames
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Dictionary<string, MethodInfo> methods = new Dictionary<string, MethodInfo>();

        public static void Step()
        {
            foreach (MonoBehaviour behaviour in objects.ToList().SelectMany(o => o.components.OfType<MonoBehaviour>()).ToList())
            {
                if (behaviour.destroyed || !behaviour.enabled || !behaviour.gameObject.activeInHierarchy) continue;
                if (!behaviour.started)
                {
                    behaviour.started = true;
                    Call(behaviour, "Start");
                }
                if (!behaviour.destroyed) Call(behaviour, "Update");
            }
            foreach (Coroutine coroutine in coroutines.ToList())
            {
                if (coroutine.owner == null || !coroutine.owner.gameObject.activeInHierarchy) coroutines.Remove(coroutine);
                else if (!(coroutine.waiting is AsyncOperation operation) || operation.isDone)
                    if (!Advance(coroutine)) coroutines.Remove(coroutine);
            }
            Input.EndFrame();
        }

        public static void Run(int frames)
        {
            for (int i = 0; i < frames; i++) Step();
        }

        // Destroys every object and coroutine, as a new run of the game starts with none
        public static void Clear()
        {
            foreach (GameObject o in objects.ToList()) Object.Destroy(o);
            coroutines.Clear();
            Input.EndFrame();
        }

        // Runs the coroutine to its next wait; false when it has finished or failed
        internal static bool Advance(Coroutine coroutine)
        {
            try
            {
                while (coroutine.stack.Count > 0)
                {
                    IEnumerator top = coroutine.stack.Peek();
                    if (!top.MoveNext())
                    {
                        coroutine.stack.Pop();
                        continue;
                    }
                    if (top.Current is IEnumerator nested)
                    {
                        coroutine.stack.Push(nested);
                        continue;
                    }
                    coroutine.waiting = top.Current;
                    return true;
                }
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine("Exception in a coroutine of " + coroutine.owner.GetType().Name + ": " + exception);
            }
            return false;
        }

        // Calls a message such as Awake or Update as the engine does, private ones included
        internal static void Call(MonoBehaviour behaviour, string message)
        {
            string key = behaviour.GetType().FullName + "." + message;
            if (!methods.TryGetValue(key, out MethodInfo method))
            {
                for (Type type = behaviour.GetType(); method == null && type != null; type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[key] = method;
            }
            try
            {
                method?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException exception)
            {
                Console.Error.WriteLine("Exception in " + key + ": " + exception.InnerException);
            }
        }
    }
}
