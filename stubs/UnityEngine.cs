// Stand-in for the Unity engine core: a plain object model that lets the plug-in run, not the real Unity.
// Nothing is rendered; a mesh is its arrays, a material a dictionary of texture slots, a camera a simple projection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum KeyCode { None, Backspace, Tab, Return, Escape, Space, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, Mouse0, Mouse1, Mouse2, Mouse3, Mouse4 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Object
    {
        internal bool m_destroyed;
        public string name { get; set; } = "";

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed, bNull = b is null || b.m_destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_destroyed;
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => GameObject.s_all.Where(g => !g.m_destroyed && g.activeInHierarchy)
                .SelectMany(g => g.m_components).OfType<T>().Where(c => !c.m_destroyed).ToArray();

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject go) return (T)(Object)go.Clone(null);
            // A component is copied alone and still belongs to the original GameObject, whereas
            // Unity clones the component's whole GameObject and returns the matching component of
            // the copy.
            var copy = (Object)original.MemberwiseClone();
            copy.OnCloned();
            return (T)copy;
        }

        /// <summary>
        /// instantiateInWorldSpace is ignored: Clone always reparents keeping the local position,
        /// which Unity does only when the flag is false.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            if (original is GameObject go) return (T)(Object)go.Clone(parent);
            return Instantiate(original);
        }

        internal virtual void OnCloned() { }

        /// <summary>
        /// Destruction happens at once, so the object compares equal to null right after this call,
        /// whereas Unity's Destroy waits until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (obj is null || obj.m_destroyed) return;
            if (obj is GameObject go) go.DestroyAll();
            else if (obj is Component c) c.DestroyComponent();
            else obj.m_destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        private bool _active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            s_all.Add(this);
            AddComponent(typeof(Transform));
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform => (Transform)m_components[0];
        public GameObject gameObject => this;
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes: no OnEnable or OnDisable is sent, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform) && m_components.Count > 0 && m_components[0].GetType() == typeof(Transform))
            {
                var old = (Transform)m_components[0];
                var rect = new RectTransform { m_gameObject = this };
                rect.TakeOver(old);
                m_components[0] = rect;
                return rect;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            // Awake runs here even when the GameObject is inactive, whereas Unity defers it until
            // the object first becomes active.
            if (c is MonoBehaviour mb) Engine.Send(mb, "Awake");
            return c;
        }

        public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform.m_children.ToList()) Collect(child.gameObject, includeInactive, found);
        }

        internal IEnumerable<T> GetComponents<T>() => m_components.Where(c => !c.m_destroyed).OfType<T>();

        internal GameObject Clone(Transform parent)
        {
            // The copy keeps the original's name, whereas Unity appends (Clone) to it.
            var copy = new GameObject(name);
            copy._active = _active;
            copy.m_components.Clear();
            foreach (Component c in m_components.Where(c => !c.m_destroyed))
            {
                var cc = (Component)c.Clone();
                cc.m_gameObject = copy;
                copy.m_components.Add(cc);
            }
            copy.transform.m_children.Clear();
            copy.transform.m_parent = null;
            foreach (Transform child in transform.m_children.ToList())
                child.gameObject.Clone(copy.transform);
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (MonoBehaviour mb in copy.m_components.OfType<MonoBehaviour>().ToList()) Engine.Send(mb, "Awake");
            return copy;
        }

        internal void DestroyAll()
        {
            foreach (Transform child in transform.m_children.ToList()) child.gameObject.DestroyAll();
            foreach (Component c in m_components.ToList())
            {
                c.m_destroyed = true;
                if (c is MonoBehaviour mb) Engine.Send(mb, "OnDestroy");
            }
            m_destroyed = true;
            transform.SetParent(null, false);
            s_all.Remove(this);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public new string name { get => m_gameObject.name; set => m_gameObject.name = value; }
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal virtual object Clone() => MemberwiseClone();

        internal void DestroyComponent()
        {
            m_destroyed = true;
            m_gameObject.m_components.Remove(this);
            if (this is MonoBehaviour mb) Engine.Send(mb, "OnDestroy");
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && !m_destroyed && gameObject.activeInHierarchy;
    }

    public class Coroutine { internal IEnumerator Routine; }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_started;

        /// <summary>
        /// Only an AsyncOperation that is not done holds the routine; any other yielded value, a
        /// nested Coroutine or IEnumerator included, waits one frame, whereas Unity waits for a
        /// nested routine to finish.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { Routine = routine };
            Engine.s_coroutines.Add((this, co));
            Engine.Advance(this, co);
            return co;
        }

        public void InvokeRepeating(string methodName, float time, float repeatRate)
            => Engine.s_repeating.Add(new Engine.Repeating { Target = this, Method = methodName, Next = Time.time + time, Rate = repeatRate });
    }

    public class AsyncOperation
    {
        public virtual bool isDone { get; protected set; }
    }

    /// <summary>
    /// Host side: the frame step the game's main loop would run. Not part of Unity's API.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<(MonoBehaviour, Coroutine)> s_coroutines = new List<(MonoBehaviour, Coroutine)>();
        internal static readonly List<Repeating> s_repeating = new List<Repeating>();
        internal class Repeating { public MonoBehaviour Target; public string Method; public float Next; public float Rate; }

        /// <summary>Runs one frame: time advances, then Start / Update, due InvokeRepeating calls and coroutines.</summary>
        public static void Frame(float seconds = 1f / 60f)
        {
            Time.time += seconds;
            Time.unscaledTime += seconds;
            Time.frameCount++;
            foreach (MonoBehaviour mb in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
            {
                if (!mb.isActiveAndEnabled) continue;
                if (!mb.m_started) { mb.m_started = true; Send(mb, "Start"); }
                if (!mb.m_destroyed) Send(mb, "Update");
            }
            foreach (Repeating r in s_repeating.ToList())
            {
                if (r.Target.m_destroyed) { s_repeating.Remove(r); continue; }
                if (Time.time < r.Next || !r.Target.isActiveAndEnabled) continue;
                r.Next = Time.time + r.Rate;
                Send(r.Target, r.Method);
            }
            foreach (var (owner, co) in s_coroutines.ToList()) Advance(owner, co);
            UnityEngine.Input.EndFrame();
        }

        internal static void Advance(MonoBehaviour owner, Coroutine co)
        {
            if (owner.m_destroyed) { s_coroutines.Remove((owner, co)); return; }
            if (co.Routine.Current is AsyncOperation op && !op.isDone) return;
            if (!co.Routine.MoveNext()) s_coroutines.Remove((owner, co));
        }

        /// <summary>Destroys every object and clears time and input: a fresh scene.</summary>
        public static void Reset()
        {
            foreach (GameObject go in GameObject.s_all.ToList()) Object.DestroyImmediate(go);
            GameObject.s_all.Clear();
            s_coroutines.Clear();
            s_repeating.Clear();
            UnityEngine.Input.Clear();
        }

        internal static void Send(MonoBehaviour target, string message)
        {
            for (Type t = target.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(target, null); return; }
            }
        }
    }

    /// <summary>Host side: key and mouse state for the current frame, read by the game's ZInput.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>(), s_down = new HashSet<KeyCode>();
        private static readonly HashSet<int> s_mouseDown = new HashSet<int>();

        /// <summary>Presses a key: down on the next frame, held until Release.</summary>
        public static void Press(KeyCode key) { s_held.Add(key); s_down.Add(key); }
        public static void Release(KeyCode key) => s_held.Remove(key);
        public static void PressMouse(int button) => s_mouseDown.Add(button);
        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetMouseButtonDown(int button) => s_mouseDown.Contains(button);
        internal static void EndFrame() { s_down.Clear(); s_mouseDown.Clear(); }
        internal static void Clear() { EndFrame(); s_held.Clear(); }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Random
    {
        private static readonly System.Random s_rng = new System.Random();
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : s_rng.Next(minInclusive, maxExclusive);
        /// <summary>
        /// max is never returned here, since NextDouble stays below 1, whereas Unity's float Range
        /// includes max.
        /// </summary>
        public static float Range(float min, float max) => min + (float)s_rng.NextDouble() * (max - min);
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static bool Approximately(float a, float b) => Math.Abs(a - b) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), 1E-45f * 8f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static float Repeat(float t, float length) => Math.Clamp(t - (float)Math.Floor(t / length) * length, 0f, length);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
    }
}
