// Stand-in for the UnityEngine members that the plug-in calls: objects and components on a
// scene that StandIn.Engine runs, maths types, Input, Time, Cursor and a text IMGUI (GUI).
using System;
using System.Collections;
using System.Collections.Generic;
using StandIn;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextId;
        private readonly int m_id = ++s_nextId;
        internal bool m_destroyed;
        public virtual string name { get; set; }
        public int GetInstanceID() => m_id;

        // Unity's "fake null": a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.m_destroyed, bn = b is null || b.m_destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && m_destroyed;
        public override int GetHashCode() => m_id;

        public static T[] FindObjectsOfType<T>() where T : Object => Engine.FindObjectsOfType<T>();
        public static void Destroy(Object o) => Engine.Destroy(o);
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal readonly bool m_inScene;
        public Transform transform { get; }

        public GameObject(string name) : this(name, true) { }
        internal GameObject(string name, bool inScene)
        {
            this.name = name;
            m_inScene = inScene;
            transform = new Transform { m_gameObject = this };
            if (inScene) Engine.Add(this);
        }

        public GameObject gameObject => this;

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { m_gameObject = this };
            m_components.Add(c);
            if (m_inScene) Engine.Awaken(c);
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var c in m_components) if (c is T t && !c.m_destroyed) return t;
            return null;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }
        public T GetComponent<T>() where T : class => m_gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        public Vector3 position;
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
    }

    public class Coroutine { }

    public class WaitForSeconds
    {
        public readonly float m_seconds;
        public WaitForSeconds(float seconds) => m_seconds = seconds;
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static float Distance(Vector3 a, Vector3 b)
            => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
        public float sqrMagnitude => x * x + y * y;
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        /// <summary>A turn about the vertical axis only, which is all the stand-in's camera does.</summary>
        public static Quaternion Euler(float x, float y, float z)
            => new Quaternion(0, (float)Math.Sin(y * Math.PI / 360), 0, (float)Math.Cos(y * Math.PI / 360));
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public float Yaw => (float)(2 * Math.Atan2(y, w) * 180 / Math.PI);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMax => x + width;
        public bool Contains(Vector2 p) => p.x >= x && p.x < x + width && p.y >= y && p.y < y + height;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Application
    {
        public static event Action quitting;
        internal static void RaiseQuitting() => quitting?.Invoke();
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Quote, Comma, Minus, Period, Slash,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9, Semicolon, Equals,
        LeftBracket, Backslash, RightBracket, BackQuote,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete, KeypadEnter, UpArrow, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, LeftShift, LeftControl, LeftAlt, Mouse0, Mouse1, Mouse2
    }

    /// <summary>Keys pressed and mouse moved for one frame, as the host queued them.</summary>
    public static class Input
    {
        internal static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        internal static float s_mouseX, s_mouseY;
        public static Vector3 mousePosition;
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        /// <summary>
        /// An axis other than "Mouse X" or "Mouse Y" gives 0 here, unlike Unity, which throws for
        /// an axis that is not set up.
        /// </summary>
        public static float GetAxis(string axis) => axis == "Mouse X" ? s_mouseX : axis == "Mouse Y" ? s_mouseY : 0f;
        public static void ResetInputAxes() { s_down.Clear(); s_mouseX = s_mouseY = 0f; }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        /// <summary>
        /// The cursor starts Locked here, whereas in Unity it starts as None.
        /// </summary>
        public static CursorLockMode lockState = CursorLockMode.Locked;
        public static bool visible;
    }

    public static class Screen
    {
        /// <summary>
        /// The screen size is a fixed field here, unlike Unity, which reports the real window size.
        /// </summary>
        public static int width = 1920, height = 1080;
    }

    public class Texture
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        /// <summary>
        /// SetPixel and Apply keep nothing here, unlike Unity, which stores the colour and uploads
        /// the pixels on Apply.
        /// </summary>
        public void SetPixel(int x, int y, Color c) { }
        public void Apply() { }

        /// <summary>Takes the size from a PNG's header; false for anything else.</summary>
        public bool LoadImage(byte[] data)
        {
            if (data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect textureRect;
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), onNormal = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
            padding = other.padding;
            normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
            hover = new GUIStyleState { background = other.hover.background, textColor = other.hover.textColor };
            onNormal = new GUIStyleState { background = other.onNormal.background, textColor = other.onNormal.textColor };
        }
    }

    public class GUISkin
    {
        public GUIStyle button = new GUIStyle(), textField = new GUIStyle(), toggle = new GUIStyle();
    }

    public enum EventType { MouseDown, MouseUp, KeyDown, KeyUp, Repaint, Layout }

    /// <summary>The text IMGUI runs a KeyDown pass for each key pressed in the frame, then a Repaint pass.</summary>
    public class Event
    {
        public static Event current { get; } = new Event();
        public EventType type = EventType.Repaint;
        public KeyCode keyCode;
        public Vector2 mousePosition => new Vector2(Input.mousePosition.x, Input.mousePosition.y);
        /// <summary>
        /// Use leaves the type unchanged here, unlike Unity, which sets it to Used so that later
        /// controls skip the event.
        /// </summary>
        public void Use() { }
    }

    /// <summary>
    /// Text IMGUI: every control drawn adds a line to the screen; Button, Toggle and TextField answer
    /// a click or typing that the host queued by the control's (trimmed) text.
    /// </summary>
    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static GUISkin skin { get; } = new GUISkin();

        public static Rect Window(int id, Rect rect, WindowFunction func, string text, GUIStyle style)
        {
            TextScreen.Line(text);
            func(id);
            return rect;
        }
        public static void Label(Rect r, string text, GUIStyle style) => TextScreen.Line(text);
        public static bool Button(Rect r, string text, GUIStyle style)
        {
            TextScreen.Line("[" + text.Trim() + "]");
            return TextScreen.TakeClick(text);
        }
        public static bool Toggle(Rect r, bool value, string text, GUIStyle style)
        {
            bool v = TextScreen.TakeClick(text) ? !value : value;
            TextScreen.Line((v ? "[x] " : "[ ] ") + text.Trim());
            return v;
        }
        public static string TextField(Rect r, string text, GUIStyle style)
        {
            if (TextScreen.s_typed != null && Event.current.type == EventType.Repaint) { text = TextScreen.s_typed; TextScreen.s_typed = null; }
            TextScreen.Line("<" + text + ">");
            return text;
        }
        /// <summary>
        /// Naming and focusing controls do nothing here, unlike Unity, which names the next control
        /// and moves the keyboard focus to it.
        /// </summary>
        public static void SetNextControlName(string name) { }
        public static void FocusControl(string name) { }
        /// <summary>
        /// The scroll position comes back unchanged here, unlike Unity, which returns it moved by
        /// wheel and scrollbar input.
        /// </summary>
        public static Vector2 BeginScrollView(Rect area, Vector2 pos, Rect view) => pos;
        public static void EndScrollView() { }
        /// <summary>
        /// Nothing is drawn here, unlike Unity, which draws the texture into the rect.
        /// </summary>
        public static void DrawTexture(Rect r, Texture2D t) { }
        public static void DrawTextureWithTexCoords(Rect r, Texture t, Rect uv) { }
    }
}
