// Stand-in for UnityEngine's runtime services (the engine is not available here):
// Time and Input (both set by the host through EngineLoop / Input.SimulateKeyDown), KeyCode, Debug (prints to
// the console), Application and Screen (values the host may change).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        /// <summary>
        /// Advance adds the simulated step here too, unlike Unity, where this follows the wall
        /// clock.
        /// </summary>
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4,
        JoystickButton5, JoystickButton6, JoystickButton7, JoystickButton8, JoystickButton9,
    }

    // Keys pressed by the host with SimulateKeyDown are down during the next frame only.
    public static class Input
    {
        private static readonly HashSet<KeyCode> s_pending = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        private static readonly Dictionary<string, float> s_axes = new Dictionary<string, float>();

        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }
        public static bool anyKey => s_down.Count > 0;
        public static bool anyKeyDown => s_down.Count > 0;

        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        /// <summary>
        /// Reads the same one-frame set as GetKeyDown, so a key never counts as held over later
        /// frames, unlike Unity, where GetKey stays true while the key is held.
        /// </summary>
        public static bool GetKey(KeyCode key) => s_down.Contains(key);
        /// <summary>
        /// An axis name never put in the table gives 0 in this stub, unlike Unity, which throws for
        /// an axis that is not set up.
        /// </summary>
        public static float GetAxis(string axisName) => s_axes.TryGetValue(axisName, out var v) ? v : 0f;
        /// <summary>Keys read as released for the rest of this frame.</summary>
        public static void ResetInputAxes() => s_down.Clear();

        // ---- host side ----
        public static void SimulateKeyDown(KeyCode key) => s_pending.Add(key);

        internal static void BeginFrame()
        {
            s_down.UnionWith(s_pending);
            s_pending.Clear();
        }
        internal static void EndFrame()
        {
            s_down.Clear();
            mouseScrollDelta = Vector2.zero;
        }
    }

    public enum LogType { Error = 0, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception);

        private static void Write(LogType type, object message)
        {
            string text = message?.ToString() ?? "Null";
            var w = type == LogType.Log ? System.Console.Out : System.Console.Error;
            w.WriteLine(type == LogType.Log ? text : $"[{type}] {text}");
        }
    }

    public static class Application
    {
        public static bool isBatchMode { get; set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }
}
