// Stand-in for the Unity engine (UnityEngine), a host program that is not rebuilt here: a registry of
// live objects, components with Awake/Start/Update, coroutines, the log callback and one frame step
// (Frame.Step) that the example and the tests call in place of Unity's player loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        private static int _nextId;
        private readonly int _id;
        internal bool Destroyed;

        public virtual string name { get; set; }

        // Unity loads the game's assemblies when it starts: the stand-in loads the game's
        // Assembly-CSharp and the assemblies beside it that it references.
        static Object() => LoadGame("Assembly-CSharp");

        private static void LoadGame(string name)
        {
            if (!System.IO.File.Exists(System.IO.Path.Combine(AppContext.BaseDirectory, name + ".dll"))) return;
            foreach (var r in Assembly.Load(name).GetReferencedAssemblies())
                if (!AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == r.Name)) LoadGame(r.Name);
        }

        protected Object()
        {
            lock (Live) { _id = ++_nextId; Live.Add(this); }
        }

        public int GetInstanceID() => _id;

        // Unity: a destroyed object is false as a bool, though the reference stays.
        public static implicit operator bool(Object o) => (object)o != null && !o.Destroyed;

        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode)
        {
            // Results are always sorted by instance id, whatever sortMode says, while Unity leaves
            // FindObjectsSortMode.None results unordered.
            lock (Live) return Live.Where(o => !o.Destroyed && type.IsInstanceOfType(o)).OrderBy(o => o._id).ToArray();
        }

        /// <summary>
        /// The object, and a GameObject's components, are marked destroyed and dropped from Live at
        /// once, while Unity destroys only after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if ((object)obj == null) return;
            lock (Live)
            {
                obj.Destroyed = true;
                Live.Remove(obj);
                if (obj is GameObject go)
                    foreach (var c in go.Components) { c.Destroyed = true; Live.Remove(c); }
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name = "GameObject") { this.name = name; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // As Unity does, the new component's Awake runs before AddComponent returns.
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            Components.Add(c);
            // Only Awake is called here. Unity also calls OnEnable on a new enabled MonoBehaviour,
            // which this stub never calls.
            Frame.Invoke(c, "Awake");
            return c;
        }

        public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public override string name { get => gameObject?.name; set { if (gameObject != null) gameObject.name = value; } }
        public T GetComponent<T>() where T : class => gameObject?.GetComponent<T>();
    }

    public class Behaviour : Component { }

    public class Coroutine
    {
        internal readonly IEnumerator Routine;
        internal readonly MonoBehaviour Owner;
        internal DateTime WaitUntil;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { Owner = owner; Routine = routine; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Started;

        // The routine's first step runs at once, as in Unity; later steps run in Frame.Step.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            if (Frame.Advance(co)) lock (Frame.Coroutines) Frame.Coroutines.Add(co);
            return co;
        }
    }

    public class WaitForSecondsRealtime
    {
        public readonly float Seconds;
        public WaitForSecondsRealtime(float time) { Seconds = time; }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static bool runInBackground { get; set; }

        internal static void Raise(string message, LogType type) => logMessageReceived?.Invoke(message, "", type);
    }

    public static class Debug
    {
        public static void Log(object message) => Write(message, LogType.Log);
        public static void LogWarning(object message) => Write(message, LogType.Warning);
        public static void LogError(object message) => Write(message, LogType.Error);

        private static void Write(object message, LogType type)
        {
            Console.WriteLine($"[Unity {type}] {message}");
            Application.Raise(message?.ToString(), type);
        }
    }

    /// <summary>Stand-in for Unity's player loop: one call is one frame.</summary>
    public static class Frame
    {
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Start (once) and Update on each live MonoBehaviour, then the coroutines.</summary>
        public static void Step()
        {
            MonoBehaviour[] live;
            lock (Object.Live) live = Object.Live.OfType<MonoBehaviour>().ToArray();
            foreach (var mb in live)
            {
                if (mb.Destroyed) continue;
                if (!mb.Started) { mb.Started = true; Invoke(mb, "Start"); }
                if (!mb.Destroyed) Invoke(mb, "Update");
            }
            Coroutine[] running;
            lock (Coroutines) running = Coroutines.ToArray();
            foreach (var co in running)
            {
                if (co.Owner.Destroyed || DateTime.UtcNow < co.WaitUntil) { if (co.Owner.Destroyed) lock (Coroutines) Coroutines.Remove(co); continue; }
                if (!Advance(co)) lock (Coroutines) Coroutines.Remove(co);
            }
        }

        internal static bool Advance(Coroutine co)
        {
            if (!co.Routine.MoveNext()) return false;
            // Only WaitForSecondsRealtime delays a routine, and any other yielded value resumes it
            // on the next Step. Unity, by contrast, waits for a yielded Coroutine to finish.
            co.WaitUntil = co.Routine.Current is WaitForSecondsRealtime w ? DateTime.UtcNow.AddSeconds(w.Seconds) : DateTime.MinValue;
            return true;
        }

        internal static void Invoke(object target, string method)
        {
            MethodInfo mi;
            var key = (target.GetType(), method);
            lock (Methods)
            {
                if (!Methods.TryGetValue(key, out mi))
                {
                    for (var t = target.GetType(); t != null && mi == null; t = t.BaseType)
                        mi = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    Methods[key] = mi;
                }
            }
            try { mi?.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
        }
    }
}
