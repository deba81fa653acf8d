// Stand-in for the Unity engine's object model, life cycle, time, input and settings: a plain engine that lets the mod run.
// EngineHost is the host's side of it: it steps frames the way the engine would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { HideAndDontSave = 61 }

    public enum PrimitiveType { Cube = 3 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrderAttribute : Attribute
    {
        public DefaultExecutionOrderAttribute(int order) { this.order = order; }
        public int order { get; }
    }

    public class Object
    {
        static int s_nextId;
        int _id = ++s_nextId;
        internal bool destroyed;

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        /// <summary>Runs once when the object is destroyed; stand-ins override it to release what they hold.</summary>
        protected virtual void OnObjectDestroyed() { }

        protected virtual Object CloneObject()
        {
            var copy = (Object)MemberwiseClone();
            copy._id = ++s_nextId;
            return copy;
        }

        /// <summary>
        /// Instantiate here makes a shallow member copy with a new id, so a copied GameObject
        /// shares its transform and components with the original; Unity clones the whole hierarchy.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)original.CloneObject();

        /// <summary>
        /// Destroy acts at once here, running OnDisable and OnDestroy before it returns; Unity
        /// delays destruction until after the current frame's Update loop.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is GameObject go) go.DestroyGameObject();
            else if (obj is Component c) c.DestroyComponent();
            else { obj.destroyed = true; obj.OnObjectDestroyed(); }
        }

        internal void MarkDestroyed() { destroyed = true; OnObjectDestroyed(); }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.scene = SceneManager.DontDestroyOnLoadScene;
        }

        /// <summary>
        /// Only components are searched here, so FindObjectsOfType&lt;GameObject&gt; finds nothing,
        /// unlike Unity.
        /// </summary>
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            GameObject.Live.Where(g => includeInactive || g.activeInHierarchy)
                .SelectMany(g => g.Components).OfType<T>().Where(c => c != null).ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>(false).FirstOrDefault();

        static bool IsNull(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && IsNull(this);
        public override int GetHashCode() => _id;
        /// <summary>
        /// Unity's ToString appends the type name in parentheses after the name; here only the name
        /// is given.
        /// </summary>
        public override string ToString() => name;
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        bool _activeSelf = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            scene = SceneManager.GetActiveScene();
            Type transformType = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            transform = (Transform)AddComponent(transformType);
            Live.Add(this);
            foreach (Type t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public Scene scene { get; internal set; }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            // The name is copied once here; in Unity a component's name is always its GameObject's
            // name.
            c.name = name;
            Components.Add(c);
            if (c is Behaviour b)
            {
                // Awake runs here even when the GameObject is inactive; Unity holds Awake back
                // until the object first becomes active.
                EngineHost.Invoke(b, "Awake");
                if (!b.destroyed && b.enabled && activeInHierarchy) EngineHost.Invoke(b, "OnEnable");
            }
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            if (was != activeInHierarchy) PropagateActive(activeInHierarchy);
        }

        internal void PropagateActive(bool nowActive)
        {
            foreach (Behaviour b in Components.OfType<Behaviour>().ToList())
                if (b.enabled) EngineHost.Invoke(b, nowActive ? "OnEnable" : "OnDisable");
            foreach (Transform child in transform.Children.ToList())
                if (child.gameObject.activeSelf) child.gameObject.PropagateActive(nowActive);
        }

        internal void DestroyGameObject()
        {
            foreach (Transform child in transform.Children.ToList()) DestroyImmediate(child.gameObject);
            bool active = activeInHierarchy;
            foreach (Component c in Components.ToList())
            {
                if (c is Behaviour b && active && b.enabled) EngineHost.Invoke(b, "OnDisable");
            }
            foreach (Component c in Components.ToList())
            {
                if (c is Behaviour b) EngineHost.Invoke(b, "OnDestroy");
                c.MarkDestroyed();
            }
            Components.Clear();
            transform.SetParent(null);
            Live.Remove(this);
            MarkDestroyed();
        }

        /// <summary>
        /// Unity's cube also has a MeshRenderer, and its mesh has normals and UVs; this one has
        /// only positions and triangles.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var v = new List<Vector3>();
            var tris = new List<int>();
            // One quad per face of a unit cube centred on the origin.
            foreach (Vector3 n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
            {
                Vector3 a = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up, b = Vector3.Cross(n, a);
                int start = v.Count;
                v.Add((n - a - b) * 0.5f); v.Add((n - a + b) * 0.5f); v.Add((n + a + b) * 0.5f); v.Add((n + a - b) * 0.5f);
                tris.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }
            var mesh = new Mesh { name = "Cube", vertices = v.ToArray(), triangles = tris.ToArray() };
            mesh.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<BoxCollider>();
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        internal void DestroyComponent()
        {
            // Destroying a Transform destroys its whole GameObject here; Unity refuses and logs an
            // error instead.
            if (this is Transform) { DestroyImmediate(gameObject); return; }
            if (this is Behaviour b)
            {
                if (b.enabled && gameObject.activeInHierarchy) EngineHost.Invoke(b, "OnDisable");
                EngineHost.Invoke(b, "OnDestroy");
            }
            gameObject.Components.Remove(this);
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (!destroyed && gameObject != null && gameObject.activeInHierarchy) EngineHost.Invoke(this, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => !destroyed && _enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public bool useGUILayout { get; set; } = true;
    }

    public class Transform : Component
    {
        Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();

        /// <summary>
        /// Position and rotation are stored values with no parent space: moving a parent leaves its
        /// children where they are, unlike Unity, where a child's world position follows its
        /// parent.
        /// </summary>
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Transform parent { get => _parent; set => SetParent(value); }

        public void SetParent(Transform p) => SetParent(p, true);

        /// <summary>
        /// worldPositionStays is ignored and positions never change on reparenting; in Unity,
        /// passing false keeps the local position, so the world position moves.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (p != null) gameObject.scene = p.gameObject.scene;
        }

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Collider : Component
    {
    }

    public class BoxCollider : Collider { }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static double unscaledTimeAsDouble { get; internal set; }
        public static float unscaledTime => (float)unscaledTimeAsDouble;
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static string inputString { get; internal set; } = "";

        /// <summary>The character a key types, or '\0' (letters lower case, as without shift).</summary>
        internal static char CharOf(KeyCode key)
        {
            int k = (int)key;
            if (k >= 32 && k < 127) return (char)k;
            if (key == KeyCode.Return || key == KeyCode.KeypadEnter) return '\n';
            if (key == KeyCode.Backspace) return '\b';
            return '\0';
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Unity's Screen.width and height are read only and give the actual window size; here they
        /// are settable and start at 1920 by 1080.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum ShadowQuality { Disable, All = 2 }

    public static class QualitySettings
    {
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static float shadowDistance { get; set; } = 150f;
    }

    public struct LayerMask
    {
        static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Tiles", "Props", "Creatures", "Floor" };
        public static int NameToLayer(string name) => Array.IndexOf(Names, name);
        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (string n in names) { int i = NameToLayer(n); if (i >= 0 && n.Length > 0) mask |= 1 << i; }
            return mask;
        }
    }

    public static class Resources
    {
        internal static readonly Dictionary<string, Object> Registered = new Dictionary<string, Object>();
        /// <summary>Host call: makes Load answer this object under this path.</summary>
        public static void Register(string path, Object obj) => Registered[path] = obj;
        public static T Load<T>(string path) where T : Object => Registered.TryGetValue(path, out Object o) ? o as T : null;
    }

    public static class Debug
    {
        public static void LogError(object message) => Console.WriteLine(message);
    }

    /// <summary>The host's side of the engine: steps frames and resets the world between runs.</summary>
    public static partial class EngineHost
    {
        static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name)
        {
            if (Methods.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return Methods[(type, name)] = m;
        }

        /// <summary>Calls a message method (Awake, OnEnable, Update, ...) the way the engine does; its exceptions reach the host.</summary>
        internal static void Invoke(Behaviour b, string name, params object[] args)
        {
            MethodInfo m = args.Length == 0 ? Find(b.GetType(), name)
                : b.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m == null) return;
            // An exception ends the whole Step here, so later behaviours miss that frame; Unity
            // logs the exception and goes on calling the rest.
            try { m.Invoke(b, args.Length == 0 ? null : args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }

        /// <summary>Every active and enabled MonoBehaviour, in execution order.</summary>
        public static List<MonoBehaviour> Behaviours() =>
            GameObject.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<MonoBehaviour>()
                .Where(b => b.isActiveAndEnabled)
                .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrderAttribute>()?.order ?? 0).ToList();

        /// <summary>
        /// One frame: advances time, makes keysDown answer Input.GetKeyDown, runs Update and LateUpdate, the cameras'
        /// render callbacks, then OnGUI.
        /// </summary>
        public static void Step(float seconds = 1f / 60f, params KeyCode[] keysDown)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = seconds;
            Time.unscaledTimeAsDouble += seconds;
            Input.Down.Clear();
            foreach (KeyCode k in keysDown) Input.Down.Add(k);
            Input.inputString = new string(keysDown.Select(Input.CharOf).Where(c => c != '\0').ToArray());
            // Start is never called here; Unity calls it once before a behaviour's first Update.
            foreach (MonoBehaviour b in Behaviours()) if (b.isActiveAndEnabled) Invoke(b, "Update");
            foreach (MonoBehaviour b in Behaviours()) if (b.isActiveAndEnabled) Invoke(b, "LateUpdate");
            Camera.RenderCameras();
            GUIRunner.Run(Behaviours(), keysDown);
            Input.Down.Clear();
            Input.inputString = "";
        }

        /// <summary>Steps frames of the given length until the given seconds have passed.</summary>
        public static void Run(float seconds, float frame = 1f / 60f)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += frame) Step(frame);
        }

        /// <summary>The application gains or loses focus: OnApplicationFocus on every behaviour.</summary>
        public static void SetFocus(bool hasFocus)
        {
            foreach (MonoBehaviour b in Behaviours()) Invoke(b, "OnApplicationFocus", hasFocus);
        }

        /// <summary>Destroys every object and puts time, input, scenes and settings back to a fresh start.</summary>
        public static void Reset()
        {
            foreach (GameObject go in GameObject.Live.ToList())
                if (go.transform.parent == null) Object.DestroyImmediate(go);
            GameObject.Live.Clear();
            Time.frameCount = 0;
            Time.unscaledTimeAsDouble = 0;
            Time.unscaledDeltaTime = 0f;
            Input.Down.Clear();
            Input.inputString = "";
            Screen.width = 1920;
            Screen.height = 1080;
            QualitySettings.shadows = ShadowQuality.All;
            QualitySettings.shadowDistance = 150f;
            Resources.Registered.Clear();
            SceneManager.ResetScenes();
            ResetRendering();
            GUIRunner.Reset();
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightCommand = 309, LeftCommand = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313,
        Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }
}
