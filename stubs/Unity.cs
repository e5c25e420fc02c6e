// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, TMPro, Cinemachine), plain: an object
// registry behind Find*, a GameObject/Component/Transform hierarchy, Instantiate and Destroy,
// vector maths, time and a player loop step that calls Awake/OnEnable/Start/Update/OnDestroy the way
// the engine does. UI, text and camera types are plain property bags. No rendering.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    /// <summary>
    /// Keeps every created Object in the Live list, which Find*, Destroy, Instantiate, scene
    /// clearing and the player loop all read. Instantiate deep-copies a GameObject tree and remaps
    /// references into the copy. The Messages helper invokes Awake, OnEnable, Start, Update and
    /// OnDestroy by reflection.
    /// </summary>
    public class Object : Il2CppObjectBase
    {
        internal static readonly List<Object> Live = new();
        private string objectName = "";

        public Object() : this(IntPtr.Zero) { }
        public Object(IntPtr pointer) : base(pointer) => Live.Add(this);

        public virtual string name { get => objectName; set => objectName = value; }

        private static bool Gone(Object o) => o is null || o.WasCollected;
        public static bool operator ==(Object a, Object b) => Gone(a) ? Gone(b) : !Gone(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o is null && Gone(this);
        public override int GetHashCode() => Pointer.GetHashCode();
        public override string ToString() => name;

        // Scene objects the engine would find: alive, active and not a prefab asset.
        private static bool InScene(Object o) => !o.WasCollected && o switch
        {
            GameObject go => go.activeInHierarchy && !go.IsAsset,
            Component c => c.gameObject.activeInHierarchy && !c.gameObject.IsAsset,
            _ => true,
        };

        public static T FindObjectOfType<T>() where T : Object => Live.OfType<T>().FirstOrDefault(InScene);
        public static T[] FindObjectsOfType<T>() where T : Object => Live.OfType<T>().Where(InScene).ToArray();

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.Persistent = true;
        }

        public static void Destroy(Object obj)
        {
            // Destruction here is immediate and OnDisable is never sent, whereas Unity defers
            // Destroy to the end of the frame and sends OnDisable before OnDestroy.
            if (Gone(obj)) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.Children.ToArray()) Destroy(child.gameObject);
                foreach (var c in go.Components.ToArray()) Destroy(c);
                go.transform.SetParent(null);
            }
            else if (obj is Component c)
            {
                if (c is MonoBehaviour mb && mb.Awoken) Messages.Send(mb, "OnDestroy");
                c.gameObject.Components.Remove(c);
            }
            obj.WasCollected = true;
            Live.Remove(obj);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Clone(original, null, position, rotation);

        private static T Clone<T>(T original, Transform parent, Vector3? position, Quaternion? rotation) where T : Object
        {
            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var copy = CloneTree(source, map);
            copy.name = source.name + "(Clone)";
            // Given a parent and no position, Unity uses the original's local position and
            // rotation under the new parent; here the clone keeps the original's world position.
            if (parent != null) copy.transform.SetParent(parent, true);
            if (position != null) copy.transform.position = position.Value;
            if (rotation != null) copy.transform.rotation = rotation.Value;
            // References between objects of the copied tree point at their copies, as in the engine.
            foreach (var c in map.Values.OfType<Component>())
                for (var t = c.GetType(); t != typeof(Component) && t != null; t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.GetValue(c) is Object o && map.TryGetValue(o, out var mapped)) f.SetValue(c, mapped);
            // Awake and OnEnable also reach behaviours on inactive objects of the copy, which
            // Unity does not wake until they are activated.
            foreach (var c in copy.GetComponentsInChildren<MonoBehaviour>(true)) c.Wake();
            return (T)map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name) { layer = source.layer, activeSelfValue = source.activeSelf };
            map[source] = go;
            foreach (var c in source.Components)
            {
                if (c is Transform t)
                {
                    if (t is RectTransform rt) go.AddComponent<RectTransform>().CopyRect(rt);
                    go.transform.position = t.position;
                    go.transform.rotation = t.rotation;
                    map[t] = go.transform;
                    continue;
                }
                // Every field is copied, private and non-serialized ones included, whereas Unity
                // copies only serialized fields and leaves the others at their initial values.
                var copy = (Component)c.MemberwiseCopy();
                copy.gameObject = go;
                go.Components.Add(copy);
                map[c] = copy;
            }
            foreach (var child in source.transform.Children)
                CloneTree(child.gameObject, map).transform.SetParent(go.transform, true);
            return go;
        }

        internal Object MemberwiseCopy()
        {
            var copy = (Object)MemberwiseClone();
            copy.ResetPointer();
            Live.Add(copy);
            return copy;
        }

        /// <summary>Loading a scene destroys every root object not kept with DontDestroyOnLoad.</summary>
        internal static void ClearScene()
        {
            foreach (var go in Live.OfType<GameObject>().Where(g => g.transform.parent == null && !g.Persistent && !g.IsAsset).ToArray())
                Destroy(go);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        internal bool Persistent, IsAsset;
        internal bool activeSelfValue = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : base(IntPtr.Zero)
        {
            this.name = name;
            AddComponent<Transform>();
        }

        /// <summary>A prefab: not in the scene, never woken; Instantiate makes live copies.</summary>
        internal static GameObject Asset(string name) => new(name) { IsAsset = true };

        public int layer { get; set; }
        public Transform transform { get; internal set; }
        public GameObject gameObject => this;
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // Deactivating sends no OnDisable to the object's behaviours, unlike Unity.
            if (activeSelfValue == value) return;
            activeSelfValue = value;
            if (value && activeInHierarchy)
                foreach (var mb in GetComponentsInChildren<MonoBehaviour>()) mb.Wake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            var c = (Component)(ctor != null ? ctor.Invoke(null) : Activator.CreateInstance(type, IntPtr.Zero));
            c.gameObject = this;
            if (c is Transform t)
            {
                var old = transform;
                transform = t;
                if (old != null)
                {
                    t.position = old.position;
                    t.rotation = old.rotation;
                    t.SetParent(old.parent, true);
                    foreach (var child in old.Children.ToArray()) child.SetParent(t, true);
                    old.SetParent(null);
                    Components.Remove(old);
                    old.WasCollected = true;
                    Live.Remove(old);
                }
                Components.Insert(0, t);
                return t;
            }
            Components.Add(c);
            if (c is MonoBehaviour mb && activeInHierarchy && !IsAsset) mb.Wake();
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
    }

    public class Component : Object
    {
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                found.AddRange(t.gameObject.Components.OfType<T>());
                foreach (var child in t.Children) Walk(child);
            }
            Walk(transform);
            return found.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new();
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Transform parent { get; private set; }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        /// <summary>
        /// Only a direct child's exact name matches, while Unity's Find also takes slash-separated
        /// paths.
        /// </summary>
        public Transform Find(string n) => Children.FirstOrDefault(c => c.name == n);

        // Positions are kept in world space, so a parent's move does not carry its children.
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            parent?.Children.Remove(this);
            parent = p;
            p?.Children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }

        internal void CopyRect(RectTransform r) =>
            (anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta, offsetMin, offsetMax) =
            (r.anchorMin, r.anchorMax, r.pivot, r.anchoredPosition, r.sizeDelta, r.offsetMin, r.offsetMax);
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }
        /// <summary>
        /// Setting enabled sends neither OnEnable nor OnDisable, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Awoken, Started;
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }

        internal void Wake()
        {
            if (!Awoken) { Awoken = true; Messages.Send(this, "Awake"); }
            if (enabled && !WasCollected) Messages.Send(this, "OnEnable");
        }
    }

    /// <summary>Calls the engine's messages (Awake, Update, ...) whatever their access.</summary>
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> cache = new();

        internal static void Send(object target, string message)
        {
            var type = target.GetType();
            if (!cache.TryGetValue((type, message), out var m))
            {
                for (var t = type; m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                cache[(type, message)] = m;
            }
            try { m?.Invoke(target, null); }
            catch (TargetInvocationException e) { Console.WriteLine($"[Error  :   Unity] {type.Name}.{message}: {e.InnerException}"); }
        }
    }

    /// <summary>One frame of the engine: time advances, then Start (once) and Update on live behaviours.</summary>
    public static class PlayerLoop
    {
        /// <summary>
        /// Only Start and Update are sent; unlike Unity, FixedUpdate and LateUpdate are never
        /// called.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            Time.frameCount++;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            foreach (var mb in Object.Live.OfType<MonoBehaviour>().ToArray())
            {
                if (mb.WasCollected || !mb.enabled || !mb.gameObject.activeInHierarchy || mb.gameObject.IsAsset) continue;
                if (!mb.Started) { mb.Started = true; Messages.Send(mb, "Start"); }
                if (!mb.WasCollected) Messages.Send(mb, "Update");
            }
        }

        /// <summary>Loads an empty scene: every object not kept across loads is destroyed.</summary>
        public static void ClearScene() => Object.ClearScene();
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed size, where Unity reports the current window's.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Random
    {
        private static System.Random random = new();
        /// <summary>
        /// A seed gives a different sequence from Unity's own generator, and value never reaches 1,
        /// which Unity's can.
        /// </summary>
        public static void InitState(int seed) => random = new System.Random(seed);
        public static float value => (float)random.NextDouble();
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : random.Next(minInclusive, maxExclusive);
        public static float Range(float min, float max) => min + (max - min) * value;
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
        public override string ToString() => $"({x:0.##}, {y:0.##})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 forward => new(0, 0, 1);
        public static Vector3 right => new(1, 0, 0);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0, 0, 0, 1);

        public static Quaternion AngleAxis(float degrees, Vector3 axis)
        {
            float half = degrees * MathF.PI / 360f;
            var a = axis.normalized * MathF.Sin(half);
            return new(a.x, a.y, a.z, MathF.Cos(half));
        }

        // The engine's order: z, then x, then y.
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

        public static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            from = from.normalized; to = to.normalized;
            float d = Vector3.Dot(from, to);
            if (d < -0.999999f)
            {
                var axis = Vector3.Cross(Vector3.right, from);
                if (axis.sqrMagnitude < 1e-6f) axis = Vector3.Cross(Vector3.up, from);
                return AngleAxis(180f, axis);
            }
            var c = Vector3.Cross(from, to);
            var q = new Quaternion(c.x, c.y, c.z, 1f + d);
            float n = MathF.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return new(q.x / n, q.y / n, q.z / n, q.w / n);
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1, 1);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 max => center + size / 2f;
    }

    /// <summary>A drawable part; its bounds stand on its transform's position.</summary>
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Vector3 size = Vector3.one;
        public Bounds bounds => new(transform.position + Vector3.up * (size.y / 2f), size);
    }

    public class Material : Object { }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    /// <summary>A simple perspective camera: WorldToScreenPoint gives pixels and the depth in front.</summary>
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        /// <summary>
        /// Unity's main is the first enabled camera tagged MainCamera; this takes any enabled
        /// camera, with no tag check.
        /// </summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled);

        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var local = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            // A point behind the camera gives (0, 0, depth) here, whereas Unity still projects it
            // to screen coordinates.
            if (local.z <= 0f) return new Vector3(0f, 0f, local.z);
            float focal = Screen.height / 2f / MathF.Tan(fieldOfView * MathF.PI / 360f);
            return new Vector3(Screen.width / 2f + local.x * focal / local.z, Screen.height / 2f + local.y * focal / local.z, local.z);
        }
    }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class LayoutElement : MonoBehaviour
    {
        public bool ignoreLayout { get; set; }
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { Center, Top, Bottom }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Ellipsis }

    public class TMP_FontAsset : Object { }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public class TextMeshProUGUI : MonoBehaviour
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public bool raycastTarget { get; set; } = true;
        public Color color { get; set; } = Color.white;
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; }
        public RectTransform rectTransform => transform as RectTransform ?? gameObject.AddComponent<RectTransform>();
    }
}

namespace Cinemachine
{
    public class CinemachineVirtualCamera : UnityEngine.MonoBehaviour { }
}
