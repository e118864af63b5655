// Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering): a plain tree of game objects and
// components. A behaviour wakes (Awake) when it is added to, or copied into, an active object;
// Instantiate copies an object with its components and children; Destroy calls OnDestroy; Frames.Run is
// the frame loop that calls Update and LateUpdate. Renderers only hold colours: nothing is drawn, and
// there is no physics or rotation.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public string name { get; set; }

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) =>
            ReferenceEquals(a, b) || (a is null || a.destroyed) && (b is null || b.destroyed);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();

        public static GameObject Instantiate(GameObject original, Transform parent) =>
            GameObject.Copy(original, parent, "(Clone)").Woken();

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = GameObject.Copy(original, null, "(Clone)");
            copy.transform.position = position;
            return copy.Woken();
        }

        /// <summary>
        /// Destruction takes effect at once here, whereas Unity defers it to the end of the frame.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (target is null || target.destroyed) return;
            target.destroyed = true;
            if (target is GameObject go)
            {
                foreach (Component c in go.components.ToArray()) Destroy(c);
                foreach (Transform child in go.transform.children.ToArray()) Destroy(child.gameObject);
                go.transform.parent = null;
                GameObject.All.Remove(go);
            }
            else if (target is MonoBehaviour b && b.woken)
            {
                MonoBehaviour.Live.Remove(b);
                b.Call("OnDestroy");
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public Transform transform { get; }

        public bool activeSelf { get; private set; } = true;

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            All.Add(this);
        }

        /// <summary>An active object by name.</summary>
        public static GameObject Find(string name) => All.FirstOrDefault(g => !g.destroyed && g.activeInHierarchy && g.name == name);

        /// <summary>
        /// Only Awake is triggered on activation; OnEnable and OnDisable are never called, unlike
        /// Unity.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            Woken();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            Attach(component);
            if (activeInHierarchy && component is MonoBehaviour b) b.Wake();
            return component;
        }

        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return new T[0];
            return components.Where(c => !c.destroyed).OfType<T>()
                .Concat(transform.children.SelectMany(t => t.gameObject.GetComponentsInChildren<T>(includeInactive)))
                .ToArray();
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        // A copy of every component (fields copied one by one) and child; nothing in it is awake yet.
        internal static GameObject Copy(GameObject original, Transform parent, string suffix = "")
        {
            var copy = new GameObject(original.name + suffix);
            copy.activeSelf = original.activeSelf;
            copy.transform.parent = parent;
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localScale = original.transform.localScale;
            foreach (Component c in original.components)
            {
                if (c is Transform || c.destroyed) continue;
                // This is a shallow copy, so reference fields such as lists stay shared with the
                // original. Unity's Instantiate duplicates them for the copy.
                var clone = (Component)c.MemberwiseCopy();
                if (clone is MonoBehaviour b) b.woken = false;
                copy.Attach(clone);
            }
            foreach (Transform child in original.transform.children) Copy(child.gameObject, copy.transform);
            return copy;
        }

        // Wakes every behaviour of this object and its children that is active and not yet awake.
        internal GameObject Woken()
        {
            if (!activeInHierarchy) return this;
            foreach (Component c in components.ToArray()) (c as MonoBehaviour)?.Wake();
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Woken();
            return this;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal object MemberwiseCopy() => MemberwiseClone();
    }

    public class MonoBehaviour : Component
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        internal bool woken;

        internal void Wake()
        {
            if (woken) return;
            woken = true;
            Live.Add(this);
            Call("Awake");
        }

        // Calls the message method (Awake, Update, ...) that the most derived class declares, as Unity does.
        internal void Call(string message)
        {
            for (Type t = GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m == null) continue;
                // Exceptions from Awake, Update or LateUpdate propagate to the caller here. Unity
                // logs them and carries on with the other behaviours.
                m.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
                return;
            }
        }
    }

    /// <summary>The host's frame loop: each frame calls Update, then LateUpdate, of every live behaviour.</summary>
    public static class Frames
    {
        public static void Run(int count, float deltaTime)
        {
            Time.deltaTime = deltaTime;
            for (int i = 0; i < count; i++)
            {
                foreach (string message in new[] { "Update", "LateUpdate" })
                    foreach (MonoBehaviour b in MonoBehaviour.Live.ToArray())
                        if (!b.destroyed && b.gameObject.activeInHierarchy) b.Call(message);
            }
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        public Vector3 localPosition { get; set; }

        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }

        public Vector3 position
        {
            // Only parent offsets are added here. In Unity, a parent's rotation and scale also
            // shape the world position.
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public Transform Find(string childName) => children.FirstOrDefault(c => c.gameObject.name == childName);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 one => new Vector3(1f, 1f, 1f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

        public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.x * f, a.y * f, a.z * f);

        public static float Distance(Vector3 a, Vector3 b)
        {
            Vector3 d = a - b;
            return (float)Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
        }

    }

    public struct Quaternion
    {
        public static Quaternion identity => default;
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f);

        public static Color Lerp(Color from, Color to, float t)
        {
            t = Math.Clamp(t, 0f, 1f);
            return new Color(from.r + (to.r - from.r) * t, from.g + (to.g - from.g) * t,
                from.b + (to.b - from.b) * t, from.a + (to.a - from.a) * t);
        }

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);

        public static int Min(int a, int b) => Math.Min(a, b);

        public static float Min(float a, float b) => Math.Min(a, b);

        public static float Sqrt(float f) => (float)Math.Sqrt(f);
    }

    public static class Random
    {
        private static System.Random source = new System.Random();

        public static void InitState(int seed) => source = new System.Random(seed);

        /// <summary>
        /// NextDouble never returns 1, while Unity's Random.value can return 1.0.
        /// </summary>
        public static float value => (float)source.NextDouble();

        /// <summary>An int from min up to, not including, max.</summary>
        public static int Range(int min, int max) => source.Next(min, max);
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    public static class SystemInfo
    {
        // Unity started with -nographics has no graphics device. Settable for the tests.
        public static GraphicsDeviceType graphicsDeviceType { get; set; } =
            Environment.GetCommandLineArgs().Contains("-nographics") ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;
    }

    public class Material
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        public bool HasProperty(string property) => colors.ContainsKey(property);

        public Color GetColor(string property) => colors.TryGetValue(property, out Color c) ? c : default;

        public void SetColor(string property, Color color) => colors[property] = color;
    }

    public class MaterialPropertyBlock
    {
        internal Dictionary<string, Color> colors = new Dictionary<string, Color>();

        public void Clear() => colors.Clear();

        public void SetColor(string property, Color color) => colors[property] = color;

        public Color GetColor(string property) => colors.TryGetValue(property, out Color c) ? c : default;
    }

    /// <summary>Holds a shared material and the per-renderer overrides set through a property block.</summary>
    public class Renderer : Component
    {
        private Dictionary<string, Color> overrides = new Dictionary<string, Color>();

        public Material sharedMaterial { get; set; }

        public void GetPropertyBlock(MaterialPropertyBlock block) => block.colors = new Dictionary<string, Color>(overrides);

        public void SetPropertyBlock(MaterialPropertyBlock block) => overrides = new Dictionary<string, Color>(block.colors);
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null, Vulkan }
}
