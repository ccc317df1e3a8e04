// Stand-in for Unity's player loop: the scene's objects, their messages (Awake, Start, Update,
// FixedUpdate, LateUpdate, OnGUI, OnDestroy) called by reflection, coroutines with
// WaitForSeconds, one frame's input, the text screen that the IMGUI draws into, and the log.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class Engine
    {
        private static readonly List<GameObject> s_scene = new List<GameObject>();
        private static readonly List<MonoBehaviour> s_notStarted = new List<MonoBehaviour>();
        private static readonly List<Routine> s_routines = new List<Routine>();
        private static readonly HashSet<KeyCode> s_pendingKeys = new HashSet<KeyCode>();
        private static float s_pendingMouseX, s_pendingMouseY;

        /// <summary>Every line printed, for tests to read.</summary>
        public static readonly List<string> Log = new List<string>();
        public static bool Echo = true;

        private class Routine
        {
            public MonoBehaviour Owner;
            public IEnumerator Body;
            public float WakeAt;
        }

        public static void Print(string line)
        {
            lock (Log) Log.Add(line);
            if (Echo) System.Console.WriteLine(line);
        }

        internal static void Add(GameObject go) => s_scene.Add(go);

        internal static void Awaken(Component c)
        {
            if (!(c is MonoBehaviour mb)) return;
            Call(mb, "Awake");
            s_notStarted.Add(mb);
        }

        /// <summary>
        /// Destruction happens at once here and only OnDestroy is called on behaviours, unlike
        /// Unity, which delays destruction to the end of the current frame and calls OnDisable
        /// before OnDestroy.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o == null) return;
            if (o is GameObject go)
            {
                foreach (var c in go.m_components.ToArray()) Destroy(c);
                go.m_destroyed = true;
                s_scene.Remove(go);
            }
            else if (o is Component c)
            {
                if (c is MonoBehaviour mb) Call(mb, "OnDestroy");
                c.m_destroyed = true;
                c.gameObject.m_components.Remove(c);
            }
            else o.m_destroyed = true;
        }

        public static IEnumerable<GameObject> Scene => s_scene.ToArray();

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var go in s_scene)
                foreach (var c in go.m_components)
                    if (c is T t) found.Add(t);
            return found.ToArray();
        }

        /// <summary>A prefab: a template object that is not in the scene and never wakes.</summary>
        public static GameObject Prefab(string name) => new GameObject(name, false);

        public static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator body)
        {
            var r = new Routine { Owner = owner, Body = body };
            // Unity runs a new coroutine up to its first yield at once.
            if (Step(r)) s_routines.Add(r);
            return new Coroutine();
        }

        private static bool Step(Routine r)
        {
            try
            {
                if (!r.Body.MoveNext()) return false;
            }
            catch (Exception ex)
            {
                Print($"[Error  : Unity Log] {ex}");
                return false;
            }
            // Any yield other than WaitForSeconds resumes on the next frame here, so yielding
            // another coroutine or WaitForEndOfFrame does not wait as it does in Unity.
            r.WakeAt = r.Body.Current is WaitForSeconds w ? Time.time + w.m_seconds : 0f;
            return true;
        }

        public static void PressKey(KeyCode key) => s_pendingKeys.Add(key);

        public static void MoveMouse(float x, float y)
        {
            s_pendingMouseX += x - Input.mousePosition.x;
            s_pendingMouseY += y - Input.mousePosition.y;
            Input.mousePosition = new Vector3(x, y, 0f);
        }

        public static void QueueClick(string text) => TextScreen.s_clicks.Add(text.Trim());
        public static void QueueTyping(string text) => TextScreen.s_typed = text;
        public static IList<string> ScreenLines => TextScreen.s_last;

        /// <summary>One frame of dt seconds, in Unity's order.</summary>
        public static void Frame(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.frameCount++;
            Input.s_down.Clear();
            Input.s_down.UnionWith(s_pendingKeys);
            var keyEvents = new List<KeyCode>();
            foreach (var key in s_pendingKeys) if (key < KeyCode.Mouse0) keyEvents.Add(key);
            Input.s_mouseX = s_pendingMouseX;
            Input.s_mouseY = s_pendingMouseY;
            s_pendingKeys.Clear();
            s_pendingMouseX = s_pendingMouseY = 0f;

            var starting = s_notStarted.ToArray();
            s_notStarted.Clear();
            foreach (var mb in starting) if (mb != null) Call(mb, "Start");

            // These messages go to every behaviour found, with no check of enabled or active
            // state, whereas Unity skips disabled behaviours and inactive objects.
            var all = FindObjectsOfType<MonoBehaviour>();
            // FixedUpdate runs exactly once per frame here, whatever dt is, while Unity runs it on
            // a fixed timestep, zero or more times per frame.
            foreach (var mb in all) if (mb != null) Call(mb, "FixedUpdate");
            foreach (var mb in all) if (mb != null) Call(mb, "Update");
            foreach (var r in s_routines.ToArray())
            {
                if (r.Owner == null) { s_routines.Remove(r); continue; }
                if (Time.time < r.WakeAt) continue;
                if (!Step(r)) s_routines.Remove(r);
            }
            foreach (var mb in all) if (mb != null) Call(mb, "LateUpdate");
            // Each key pressed in the frame reaches OnGUI as a KeyDown event, as in Unity, then the
            // Repaint pass draws and takes the clicks.
            foreach (var key in keyEvents)
            {
                Event.current.type = EventType.KeyDown;
                Event.current.keyCode = key;
                foreach (var mb in all) if (mb != null) Call(mb, "OnGUI");
            }
            Event.current.type = EventType.Repaint;
            Event.current.keyCode = KeyCode.None;
            foreach (var mb in all) if (mb != null) Call(mb, "OnGUI");
            if (TextScreen.s_clicks.Count > 0)
            {
                Print("Nothing to click: " + string.Join(", ", TextScreen.s_clicks));
                TextScreen.s_clicks.Clear();
            }
            TextScreen.s_typed = null;
            TextScreen.EndPass();
            Input.s_down.Clear();
        }

        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Calls a message method by name, searching base classes as Unity does; a throw is logged.</summary>
        private static void Call(MonoBehaviour target, string message)
        {
            var key = (target.GetType(), message);
            if (!s_messages.TryGetValue(key, out var method))
            {
                for (Type t = target.GetType(); t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_messages[key] = method;
            }
            if (method == null) return;
            try { method.Invoke(target, null); }
            catch (TargetInvocationException ex) { Print($"[Error  : Unity Log] {ex.InnerException}"); }
        }
    }

    /// <summary>The text screen that GUI draws into; the host reads and queues through Engine.</summary>
    internal static class TextScreen
    {
        internal static List<string> s_lines = new List<string>(), s_last = new List<string>();
        internal static readonly List<string> s_clicks = new List<string>();
        internal static string s_typed;

        internal static void Line(string text)
        {
            if (string.IsNullOrEmpty(text) || Event.current.type != EventType.Repaint) return;
            // A shadowed label is drawn twice in the same place; the screen shows it once.
            if (s_lines.Count == 0 || s_lines[s_lines.Count - 1] != text) s_lines.Add(text);
        }
        internal static bool TakeClick(string text) => Event.current.type == EventType.Repaint && s_clicks.Remove(text.Trim());
        internal static void EndPass() { s_last = s_lines; s_lines = new List<string>(); }
    }
}
