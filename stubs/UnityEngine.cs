// Stand-in for the Unity engine (UnityEngine), which is not on this machine: only the members that the
// plug-in, example/ and tests/ call. It runs frames as the engine does: Awake on AddComponent, Start
// before a behaviour's first Update, Invoke and coroutines on game time, OnDestroy on Destroy.
// Engine.RunFrame is the stand-in's own call, for the program that plays the game's part.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
#pragma warning disable CS0660, CS0661
    public class Object
    {
        public string name { get; set; }
        bool destroyed;

        static bool Alive(Object o) => !(o is null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);

        /// <summary>
        /// Destruction happens at once here, while Unity defers it to the end of the frame. A
        /// destroyed GameObject here loses only its own components; child objects are just
        /// unparented, while Unity destroys them too.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!Alive(o)) return;
            o.destroyed = true;
            if (o is GameObject g)
                foreach (var c in g.components.ToArray()) Destroy(c);
            if (o is Component component)
            {
                component.gameObject.components.Remove(component);
                (component as Transform)?.SetParent(null);
                (component as MonoBehaviour)?.Call("OnDestroy");
            }
        }
    }
#pragma warning restore CS0660, CS0661

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform => GetComponent<Transform>();
        public GameObject gameObject => this;

        public T AddComponent<T>() where T : Component, new()
        {
            // The name is copied when the component is added. In Unity a component's name is
            // always its GameObject's name.
            var component = new T { name = name };
            component.gameObject = this;
            if (component is Transform) components.RemoveAll(c => c is Transform);
            components.Add(component);
            if (component is MonoBehaviour behaviour) Engine.Add(behaviour);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component, IEnumerable
    {
        readonly List<Transform> children = new List<Transform>();
        Transform parent;
        /// <summary>
        /// Position is a plain field that ignores the parent, while in Unity a child's world
        /// position moves with its parent.
        /// </summary>
        public Vector3 position;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);
        public Vector3 forward = new Vector3(0f, 0f, 1f);

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            parent?.children.Add(this);
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;
    }

    public class Rigidbody : Component
    {
        public bool useGravity = true;
    }

    public class MonoBehaviour : Component
    {
        internal bool started;

        internal void Call(string method) =>
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                ?.Invoke(this, null);

        public void Invoke(string methodName, float time) => Engine.invokes.Add((this, methodName, Time.time + time));

        public void StartCoroutine(IEnumerator routine) => Engine.Step(this, routine);
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    /// <summary>The stand-in's frame loop: the behaviours that live, and what waits on game time.</summary>
    public static class Engine
    {
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<(MonoBehaviour behaviour, string method, float due)> invokes = new List<(MonoBehaviour, string, float)>();
        static readonly List<(MonoBehaviour behaviour, IEnumerator routine, float due)> waiting = new List<(MonoBehaviour, IEnumerator, float)>();

        internal static void Add(MonoBehaviour behaviour)
        {
            behaviours.Add(behaviour);
            behaviour.Call("Awake");
        }

        internal static void Step(MonoBehaviour behaviour, IEnumerator routine)
        {
            if (behaviour && routine.MoveNext())
                waiting.Add((behaviour, routine, Time.time + ((routine.Current as WaitForSeconds)?.seconds ?? 0f)));
        }

        /// <summary>Runs one frame in which <paramref name="realSeconds"/> of real time have passed.</summary>
        public static void RunFrame(float realSeconds)
        {
            Time.deltaTime = realSeconds * Time.timeScale;
            Time.time += Time.deltaTime;
            behaviours.RemoveAll(b => !b);
            foreach (var behaviour in behaviours.ToList().Where(b => b))
            {
                if (!behaviour.started)
                {
                    behaviour.started = true;
                    behaviour.Call("Start");
                }
                if (behaviour) behaviour.Call("Update");
            }
            foreach (var invoke in invokes.Where(i => i.due <= Time.time).ToList())
            {
                invokes.Remove(invoke);
                if (invoke.behaviour) invoke.behaviour.Call(invoke.method);
            }
            foreach (var wait in waiting.Where(w => w.due <= Time.time).ToList())
            {
                waiting.Remove(wait);
                Step(wait.behaviour, wait.routine);
            }
        }
    }

    public static class Time
    {
        public static float timeScale = 1f;
        public static float deltaTime;
        public static float time;
    }

    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }

    public static class Debug
    {
        /// <summary>
        /// This writes to standard output, while Unity writes to its log.
        /// </summary>
        public static void Log(object message) => Console.WriteLine(message);
    }

    public static class Resources
    {
        internal static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static Object Load(string path) => assets.TryGetValue(path, out var asset) ? asset : null;
        public static T Load<T>(string path) where T : Object => Load(path) as T;
    }

    public static class Random
    {
        static readonly System.Random random = new System.Random();

        public static float Range(float min, float max) => min + (float)random.NextDouble() * (max - min);

        public static Vector2 insideUnitCircle
        {
            get
            {
                double angle = random.NextDouble() * 2 * Math.PI, radius = Math.Sqrt(random.NextDouble());
                return new Vector2((float)(Math.Cos(angle) * radius), (float)(Math.Sin(angle) * radius));
            }
        }

        /// <summary>
        /// Drawing Euler angles evenly does not spread rotations evenly, as Unity's rotationUniform
        /// does.
        /// </summary>
        public static Quaternion rotationUniform => Quaternion.Euler(Range(-90f, 90f), Range(0f, 360f), Range(0f, 360f));
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public Vector2 normalized
        {
            get
            {
                var length = (float)Math.Sqrt(x * x + y * y);
                return length > 0f ? new Vector2(x / length, y / length) : new Vector2();
            }
        }

        public static Vector2 operator *(Vector2 v, float f) => new Vector2(v.x * f, v.y * f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public float magnitude => (float)Math.Sqrt(SqrMagnitude(this));
        public static float SqrMagnitude(Vector3 v) => v.x * v.x + v.y * v.y + v.z * v.z;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public override string ToString() => $"({x:F1}, {y:F1}, {z:F1})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        static Quaternion AngleAxis(float degrees, float ax, float ay, float az)
        {
            double half = degrees * Math.PI / 360.0, sin = Math.Sin(half);
            return new Quaternion((float)(ax * sin), (float)(ay * sin), (float)(az * sin), (float)Math.Cos(half));
        }

        /// <summary>As Unity: about z, then x, then y.</summary>
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, 0f, 1f, 0f) * AngleAxis(x, 1f, 0f, 0f) * AngleAxis(z, 0f, 0f, 1f);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var p = q * new Quaternion(v.x, v.y, v.z, 0f) * new Quaternion(-q.x, -q.y, -q.z, q.w);
            return new Vector3(p.x, p.y, p.z);
        }
    }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        /// <summary>
        /// This is a field the program sets, while in Unity it is read-only and reports whether a
        /// server is running.
        /// </summary>
        public static bool active;
    }
}
