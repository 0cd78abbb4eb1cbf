// Stand-in for UnityEngine's engine state (CoreModule, InputLegacyModule): Time, Input, KeyCode, Screen,
// LayerMask, Debug, and the host-driven frame loop EngineLoop that replaces the player loop.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        internal static double s_time;

        /// <summary>
        /// Unlike Unity, where deltaTime, frameCount and time are read-only, this stub lets any
        /// code set them; EngineLoop.RunFrame writes them every frame.
        /// </summary>
        public static float deltaTime { get; set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; set; }

        public static float time
        {
            get => (float)s_time;
            set => s_time = value;
        }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_pressed = new HashSet<KeyCode>();

        // Host: the key goes down for the coming frame (GetKeyDown answers true until the frame ends).
        public static void Press(KeyCode key)
        {
            s_pressed.Add(key);
        }

        public static bool GetKeyDown(KeyCode key) => s_pressed.Contains(key);

        internal static void EndFrame()
        {
            s_pressed.Clear();
        }
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48,
        Alpha1 = 49,
        Alpha2 = 50,
        Alpha3 = 51,
        Alpha4 = 52,
        Alpha5 = 53,
        Alpha6 = 54,
        Alpha7 = 55,
        Alpha8 = 56,
        Alpha9 = 57,
        A = 97,
        B = 98,
        C = 99,
        D = 100,
        E = 101,
        F = 102,
        G = 103,
        H = 104,
        I = 105,
        J = 106,
        K = 107,
        L = 108,
        M = 109,
        N = 110,
        O = 111,
        P = 112,
        Q = 113,
        R = 114,
        S = 115,
        T = 116,
        U = 117,
        V = 118,
        W = 119,
        X = 120,
        Y = 121,
        Z = 122,
        Delete = 127,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Insert = 277,
        Home = 278,
        End = 279,
        PageUp = 280,
        PageDown = 281,
        F1 = 282,
        F2 = 283,
        F3 = 284,
        F4 = 285,
        F5 = 286,
        F6 = 287,
        F7 = 288,
        F8 = 289,
        F9 = 290,
        F10 = 291,
        F11 = 292,
        F12 = 293,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        Mouse0 = 323,
        Mouse1 = 324,
        Mouse2 = 325
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 unless something sets them, unlike Unity, where width and height
        /// are read-only and report the real screen or window size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public struct LayerMask
    {
        // Layer table of this stand-in: Unity's built-in layers plus the game layers the mod and its hosts name.
        private static readonly string[] s_names = BuildNames();

        private static string[] BuildNames()
        {
            var names = new string[32];
            names[0] = "Default";
            names[1] = "TransparentFX";
            names[2] = "Ignore Raycast";
            names[4] = "Water";
            names[5] = "UI";
            names[8] = "character";
            names[9] = "piece";
            names[10] = "terrain";
            names[11] = "static_solid";
            names[12] = "vehicle";
            return names;
        }

        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < s_names.Length; i++)
            {
                if (s_names[i] != null && s_names[i] == layerName)
                {
                    return i;
                }
            }
            return -1;
        }

        public static int GetMask(params string[] layerNames)
        {
            if (layerNames == null)
            {
                throw new ArgumentNullException(nameof(layerNames));
            }
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer != -1)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }
    }

    public static class Debug
    {
        /// <summary>
        /// Writes to the standard error stream with a text prefix, where Unity writes to its own
        /// log and console.
        /// </summary>
        public static void LogError(object message) => System.Console.Error.WriteLine("Error: " + message);

        public static void LogException(Exception exception) => System.Console.Error.WriteLine("Exception: " + exception);
    }

    // Host-only frame loop that replaces Unity's player loop.
    public static class EngineLoop
    {
        private static readonly List<(Object target, double at)> s_pendingDestroy = new List<(Object, double)>();

        // Exceptions thrown by Unity messages (Awake, Update, OnDestroy, ...). Unity logs them and
        // carries on; so does this loop, and keeps them here for the host to inspect.
        public static readonly List<Exception> LoggedExceptions = new List<Exception>();

        internal static void ReportException(Exception e)
        {
            LoggedExceptions.Add(e);
            Debug.LogException(e);
        }

        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.s_time += Time.deltaTime;
            Time.frameCount++;

            foreach (MonoBehaviour mb in MonoBehaviour.Snapshot())
            {
                if (Runnable(mb) && !mb.m_started)
                {
                    mb.m_started = true;
                    Messages.Send(mb, "Start");
                }
            }
            RunPhase("Update");
            RunPhase("LateUpdate");
            // OnGUI runs once per frame here, while Unity calls it once for each GUI event, at
            // least a layout pass and a repaint pass.
            RunPhase("OnGUI");

            if (s_pendingDestroy.Count > 0)
            {
                var due = s_pendingDestroy.FindAll(p => p.at <= Time.s_time);
                s_pendingDestroy.RemoveAll(p => p.at <= Time.s_time);
                foreach (var p in due)
                {
                    Object.DestroyNow(p.target);
                }
            }
            Input.EndFrame();
        }

        private static bool Runnable(MonoBehaviour mb)
        {
            return !mb.m_destroyed && !mb.m_destroying && mb.enabled && mb.gameObject != null && mb.gameObject.activeInHierarchy;
        }

        private static void RunPhase(string message)
        {
            foreach (MonoBehaviour mb in MonoBehaviour.Snapshot())
            {
                if (mb.m_started && Runnable(mb))
                {
                    Messages.Send(mb, message);
                }
            }
        }
    }
}
