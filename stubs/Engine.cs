// Stand-in for the Unity engine's object model (UnityEngine): game objects, components and a
// transform hierarchy, and a frame loop that the host drives (EngineLoop). Only what the plug-in
// and the other stand-ins call; not Unity's own code. Behaviours' Awake, Start, Update and
// OnDestroy are found by name, as Unity does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// This Object has no == overload, so a destroyed object stays non-null; with Unity's Object, a
    /// destroyed one compares equal to null.
    /// </summary>
    public class Object
    {
        public virtual string name { get; set; }

        public static void DestroyImmediate(Object obj) => Destroy(obj);

        // destroyed at once: the stand-in has no end-of-frame queue
        public static void Destroy(Object obj)
        {
            // A Transform is skipped silently here; Unity refuses to destroy one and logs an
            // error.
            if (obj is GameObject go) go.DestroyHierarchy();
            else if (obj is Component component && !(component is Transform)) component.gameObject.Remove(component);
        }

        // the stand-in never loads another scene, so every object stays
        public static void DontDestroyOnLoad(Object target) { }

        // Clones the hierarchy with its components; public fields are copied, and references to
        // objects inside the hierarchy point to their clones. Awake runs on an active clone.
        public static GameObject Instantiate(GameObject original, Transform parent = null)
        {
            var map = new Dictionary<Object, Object>();
            GameObject clone = original.CloneInto(map);
            foreach (KeyValuePair<Object, Object> pair in map.Where(p => p.Key is Component).ToList())
                for (Type type = pair.Key.GetType(); type != typeof(Component); type = type.BaseType)
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                        field.SetValue(pair.Value, Remap(field.GetValue(pair.Key), map));
            clone.name = original.name + "(Clone)";
            clone.transform.SetParent(parent, false);
            clone.AwakeAll();
            return clone;
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object obj) return map.TryGetValue(obj, out Object mapped) ? mapped : obj;
            if (!(value is Object[] array)) return value;
            var copy = (Object[])array.Clone();
            for (int i = 0; i < copy.Length; i++) copy[i] = (Object)Remap(copy[i], map);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool destroyed;

        public int layer;
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = (Transform)Attach(new Transform());
            s_all.Add(this);
        }

        public void SetActive(bool value)
        {
            // Nothing in this stub calls OnEnable or OnDisable, which Unity calls when activity
            // changes; here only Awake runs, on first activation.
            activeSelf = value;
            AwakeAll();
        }

        public static GameObject Find(string name) => s_all.Find(go => go.name == name && go.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = Attach((Component)Activator.CreateInstance(type, true));
            if (activeInHierarchy) EngineLoop.Awake(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            if (includeInactive || activeInHierarchy)
            {
                found.AddRange(components.OfType<T>());
                foreach (Transform child in transform.children) found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            }
            return found.ToArray();
        }

        // a blank placeholder of a built-in shape: a mesh named after it and a renderer
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            return go;
        }

        private Component Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        internal void Remove(Component component)
        {
            EngineLoop.Destroyed(component);
            components.Remove(component);
        }

        internal void AwakeAll()
        {
            if (!activeInHierarchy) return;
            foreach (Component component in components.ToList()) EngineLoop.Awake(component);
            foreach (Transform child in transform.children.ToList()) child.gameObject.AwakeAll();
        }

        internal GameObject CloneInto(Dictionary<Object, Object> map)
        {
            var clone = new GameObject(name) { layer = layer, activeSelf = activeSelf };
            map[this] = clone;
            foreach (Component component in components)
                map[component] = component is Transform ? clone.transform : clone.Attach((Component)Activator.CreateInstance(component.GetType(), true));
            foreach (Transform child in transform.children)
                child.gameObject.CloneInto(map).transform.SetParent(clone.transform, false);
            return clone;
        }

        internal void DestroyHierarchy()
        {
            if (destroyed) return;
            destroyed = true;
            foreach (Transform child in transform.children.ToList()) child.gameObject.DestroyHierarchy();
            foreach (Component component in components) EngineLoop.Destroyed(component);
            transform.SetParent(null);
            s_all.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    // Positions add up along the parents; rotation and scale stay local data.
    public sealed class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get; private set; }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 world = position;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) position = world;
        }

        // a path of child names, such as "a/b"
        public Transform Find(string path)
        {
            Transform found = this;
            foreach (string part in path.Split('/'))
            {
                found = found.children.Find(child => child.name == part);
                if (found == null) return null;
            }
            return found;
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;

        // runs to its first yield at once, then on later frames, see EngineLoop
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // Starts even on an inactive object; Unity refuses to start it and logs an error that
            // the game object is inactive.
            var coroutine = new Coroutine(this, routine);
            EngineLoop.Resume(coroutine);
            return coroutine;
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        internal float resumeAt;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    // The frame loop, driven by the host: each Step advances Time, runs Start on behaviours that
    // have not started, then Update, then the coroutines whose wait is over.
    public static class EngineLoop
    {
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();

        public static void Step(float deltaTime = 0.1f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            foreach (MonoBehaviour behaviour in Running())
            {
                if (behaviour.started) continue;
                behaviour.started = true;
                Call(behaviour, "Start");
            }
            foreach (MonoBehaviour behaviour in Running()) Call(behaviour, "Update");
            // Coroutines go on while their object is inactive or their behaviour is disabled;
            // Unity stops a behaviour's coroutines when its GameObject is deactivated.
            foreach (Coroutine coroutine in s_coroutines.ToList())
            {
                object wait = coroutine.routine.Current;
                // Any other yield, a Coroutine included, resumes on the next Step; Unity makes a
                // routine that yields a Coroutine wait until that one finishes.
                if (wait is AsyncOperation operation && !operation.isDone || wait is WaitForSeconds && Time.time < coroutine.resumeAt) continue;
                s_coroutines.Remove(coroutine);
                Resume(coroutine);
            }
        }

        // steps frames until the given time has passed
        public static void Run(float seconds, float deltaTime = 0.1f)
        {
            for (float end = Time.time + seconds; Time.time < end;) Step(deltaTime);
        }

        // Destroys every object, as when the host quits; Time goes on.
        public static void Reset()
        {
            foreach (GameObject go in GameObject.s_all.ToList()) go.DestroyHierarchy();
            s_coroutines.Clear();
        }

        internal static void Awake(Component component)
        {
            if (!(component is MonoBehaviour behaviour) || behaviour.awoken) return;
            behaviour.awoken = true;
            s_behaviours.Add(behaviour);
            Call(behaviour, "Awake");
        }

        internal static void Destroyed(Component component)
        {
            if (!(component is MonoBehaviour behaviour) || !s_behaviours.Remove(behaviour)) return;
            s_coroutines.RemoveAll(coroutine => coroutine.owner == behaviour);
            Call(behaviour, "OnDestroy");
        }

        internal static void Resume(Coroutine coroutine)
        {
            if (!coroutine.routine.MoveNext()) return;
            if (coroutine.routine.Current is WaitForSeconds wait) coroutine.resumeAt = Time.time + wait.seconds;
            s_coroutines.Add(coroutine);
        }

        private static IEnumerable<MonoBehaviour> Running() =>
            s_behaviours.ToList().Where(behaviour => behaviour.enabled && behaviour.gameObject.activeInHierarchy && s_behaviours.Contains(behaviour));

        // an exception is logged and the frame goes on, as in Unity
        private static void Call(MonoBehaviour behaviour, string message)
        {
            for (Type type = behaviour.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try
                {
                    method.Invoke(behaviour, null);
                }
                catch (TargetInvocationException ex)
                {
                    Console.Error.WriteLine(behaviour.GetType().Name + "." + message + ": " + ex.InnerException);
                }
                return;
            }
        }
    }
}
