// Stand-in for the Unity engine: only the types and members that the plug-in, the game stand-in,
// the example and the tests call. Engine.RunFrame is the host's call that runs one frame.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool _destroyed;
        public string name;

        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            // Marks the object destroyed at once, while Unity destroys it at the end of the
            // current frame.
            obj._destroyed = true;
            if (obj is GameObject go) foreach (Component c in go.Components) c._destroyed = true;
        }

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a._destroyed;
            bool bNull = ReferenceEquals(b, null) || b._destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return base.GetHashCode(); }
    }

    public class Transform
    {
        public Vector3 position;
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() where T : Component { return gameObject.GetComponent<T>(); }
    }

    public class MonoBehaviour : Component { }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        public readonly Transform transform = new Transform();

        public GameObject(string name) { this.name = name; }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            component.name = name;
            Components.Add(component);
            MonoBehaviour behaviour = component as MonoBehaviour;
            if (behaviour != null)
            {
                Engine.Behaviours.Add(behaviour);
                // Only Awake is called on add; this stub never calls Start or OnEnable, which
                // Unity calls before the first Update.
                Engine.Call(behaviour, "Awake");
            }
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component c in Components) if (c is T found && c != null) return found;
            return null;
        }
    }

    public static class Engine
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly HashSet<KeyCode> KeysDown = new HashSet<KeyCode>();

        // Runs one frame: Update on each live behaviour, then OnGUI on each.
        public static void RunFrame(float deltaTime, params KeyCode[] keysDown)
        {
            Time.deltaTime = deltaTime;
            KeysDown.Clear();
            KeysDown.UnionWith(keysDown);
            Behaviours.RemoveAll(b => b == null);
            List<MonoBehaviour> live = new List<MonoBehaviour>(Behaviours);
            foreach (MonoBehaviour b in live) if (b != null) Call(b, "Update");
            GUI.Drawn.Clear();
            // OnGUI runs once per frame here, while Unity calls it several times per frame, once
            // for each GUI event such as layout and repaint.
            foreach (MonoBehaviour b in live) if (b != null) Call(b, "OnGUI");
        }

        internal static void Call(MonoBehaviour behaviour, string message)
        {
            for (Type t = behaviour.GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                m.Invoke(behaviour, null);
                return;
            }
        }
    }

    public static class Time
    {
        public static float deltaTime;
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) { return Engine.KeysDown.Contains(key); }
    }

    public enum KeyCode
    {
        /// <summary>
        /// These members take the enum's default numbers from zero, not Unity's KeyCode values, so
        /// only names carry over.
        /// </summary>
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public float sqrMagnitude { get { return x * x + y * y + z * z; } }
        public float magnitude { get { return (float)Math.Sqrt(sqrMagnitude); } }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static float Clamp01(float value) { return value < 0f ? 0f : value > 1f ? 1f : value; }
    }

    public static class Screen
    {
        /// <summary>
        /// Always 1920 × 1080 here, while Unity returns the actual window size.
        /// </summary>
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
    }

    public static class PlayerPrefs
    {
        /// <summary>
        /// Values live only in memory for the process, while Unity's PlayerPrefs are kept on disk
        /// between runs.
        /// </summary>
        private static readonly Dictionary<string, string> Values = new Dictionary<string, string>();
        public static string GetString(string key, string defaultValue) { string v; return Values.TryGetValue(key, out v) ? v : defaultValue; }
        public static void SetString(string key, string value) { Values[key] = value; }
    }

    public enum TextAnchor { UpperLeft }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyle
    {
        public int fontSize;
        public TextAnchor alignment;
        public bool wordWrap;

        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; alignment = other.alignment; wordWrap = other.wordWrap; }

        // Each character takes half the font size in width, each line 1.25 times it in height.
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = content.text.Split('\n');
            int longest = 0;
            foreach (string line in lines) longest = Math.Max(longest, line.Length);
            return new Vector2(longest * fontSize * 0.5f, lines.Length * fontSize * 1.25f);
        }
    }

    public class GUISkin
    {
        public GUIStyle box = new GUIStyle();
        public GUIStyle label = new GUIStyle();
    }

    public static class GUI
    {
        public static readonly GUISkin skin = new GUISkin();
        // What was drawn in the last frame, for the host to print.
        public static readonly List<KeyValuePair<Rect, string>> Drawn = new List<KeyValuePair<Rect, string>>();

        public static void Box(Rect position, GUIContent content, GUIStyle style) { Drawn.Add(new KeyValuePair<Rect, string>(position, content.text)); }
        public static void Label(Rect position, string text, GUIStyle style) { Drawn.Add(new KeyValuePair<Rect, string>(position, text)); }
    }
}
