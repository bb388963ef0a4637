// Plain stand-in for the Unity engine: the frame loop, time, input and the cursor.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// The stand-in's own frame loop, driven by the host: one call runs one frame.
    /// </summary>
    public static class StandInLoop
    {
        /// <summary>
        /// Time always advances by this fixed step, so deltaTime is constant in this stub, unlike
        /// Unity, where it follows the measured length of each frame.
        /// </summary>
        public const float FrameTime = 1f / 60f;

        /// <summary>Every live object, active or not, in creation order.</summary>
        public static readonly List<GameObject> Objects = new List<GameObject>();

        /// <summary>Rebuilds the world after a single scene load, before sceneLoaded is raised.</summary>
        public static Action<string> SceneBuilder;

        private class Pending
        {
            public MonoBehaviour Target;
            public string Method;
            public float Due;
        }

        private static readonly List<Pending> s_invokes = new List<Pending>();

        /// <summary>Forgets every object, time, input and scheduled call, for a fresh world.</summary>
        public static void Reset()
        {
            Objects.Clear();
            s_invokes.Clear();
            SceneBuilder = null;
            SceneManagement.SceneManager.ClearHandlers();
            Time.Reset();
            // Twice, so that neither this frame nor the one before holds a key.
            Input.SetFrame(Enumerable.Empty<KeyCode>(), 0f, 0f, 0f);
            Input.SetFrame(Enumerable.Empty<KeyCode>(), 0f, 0f, 0f);
            Cursor.lockState = CursorLockMode.None;
            Random.Reset();
        }

        public static void RunFrame(IEnumerable<KeyCode> held, float mouseX, float mouseY, float scroll)
        {
            Time.Advance(FrameTime);
            Input.SetFrame(held, mouseX, mouseY, scroll);

            foreach (MonoBehaviour mb in Running())
            {
                if (!mb.m_started)
                {
                    mb.m_started = true;
                    Call(mb, "Start");
                }
            }
            foreach (MonoBehaviour mb in Running())
                Call(mb, "Update");
            foreach (Pending due in s_invokes.Where(p => p.Due <= Time.time).ToArray())
            {
                s_invokes.Remove(due);
                if (due.Target != null)
                    Call(due.Target, due.Method);
            }
            foreach (MonoBehaviour mb in Running())
                Call(mb, "LateUpdate");
        }

        private static IEnumerable<MonoBehaviour> Running()
        {
            MonoBehaviour[] snapshot = Objects.Where(g => g.activeInHierarchy)
                .SelectMany(g => g.m_components).OfType<MonoBehaviour>().ToArray();
            return snapshot.Where(mb => mb != null && mb.enabled && mb.gameObject.activeInHierarchy);
        }

        // Calls a message method by name, private ones and those of base classes included. An
        // exception is logged and the frame goes on, as in Unity.
        internal static void Call(MonoBehaviour target, string method)
        {
            for (Type t = target.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null)
                    continue;
                try
                {
                    m.Invoke(target, null);
                }
                catch (TargetInvocationException ex)
                {
                    Console.WriteLine($"[Error: Unity] {ex.InnerException.GetType().Name}: {ex.InnerException.Message}");
                }
                return;
            }
        }

        internal static void ScheduleInvoke(MonoBehaviour target, string method, float due)
        {
            s_invokes.Add(new Pending { Target = target, Method = method, Due = due });
        }

        internal static void CancelInvokes(MonoBehaviour target, string method)
        {
            s_invokes.RemoveAll(p => ReferenceEquals(p.Target, target) && (method == null || p.Method == method));
        }
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime => deltaTime;
        public static float time { get; private set; }
        public static float unscaledTime => time;
        /// <summary>
        /// This stub has no time scale and no wall clock, so all three follow the frame-counted
        /// time; in Unity, realtimeSinceStartup is measured real time and keeps growing while
        /// frames stall.
        /// </summary>
        public static float realtimeSinceStartup => time;

        internal static void Reset()
        {
            deltaTime = 0f;
            time = 0f;
        }

        internal static void Advance(float step)
        {
            deltaTime = step;
            time += step;
        }
    }

    public enum KeyCode
    {
        /// <summary>
        /// These members take sequential values from zero, unlike Unity's KeyCode, where letters
        /// take their character codes (A is 97), so casts to int differ.
        /// </summary>
        None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Escape, Space, BackQuote, LeftBracket, RightBracket, LeftAlt, LeftControl
    }

    public static class Input
    {
        private static HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static HashSet<KeyCode> s_previous = new HashSet<KeyCode>();
        private static float s_mouseX, s_mouseY, s_scroll;

        internal static void SetFrame(IEnumerable<KeyCode> held, float mouseX, float mouseY, float scroll)
        {
            s_previous = s_held;
            s_held = new HashSet<KeyCode>(held);
            s_mouseX = mouseX;
            s_mouseY = mouseY;
            s_scroll = scroll;
        }

        public static bool GetKey(KeyCode key) => s_held.Contains(key);

        public static bool GetKeyDown(KeyCode key) => s_held.Contains(key) && !s_previous.Contains(key);

        public static bool GetKeyUp(KeyCode key) => !s_held.Contains(key) && s_previous.Contains(key);

        public static float GetAxis(string axisName)
        {
            switch (axisName)
            {
                case "Mouse X": return s_mouseX;
                case "Mouse Y": return s_mouseY;
                case "Mouse ScrollWheel": return s_scroll;
                default: throw new ArgumentException($"Input Axis {axisName} is not setup.");
            }
        }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
    }
}
