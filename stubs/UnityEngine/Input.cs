// Stand-in for the game's engine (UnityEngine): keyboard and mouse input (Input, KeyCode), fed by the
// host through PressKey/ReleaseKey/mousePosition and framed by EngineLoop.RunFrame.
// Written from the mod's callers; not the real API.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();

        /// <summary>Pointer position in screen pixels; set by the host.</summary>
        public static Vector3 mousePosition { get; set; }

        public static bool GetKey(KeyCode key) => s_held.Contains(key);

        /// <summary>True only during the frame after the key was pressed.</summary>
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);

        /// <summary>Host-facing: the key goes down (and stays held until ReleaseKey).</summary>
        public static void PressKey(KeyCode key)
        {
            s_held.Add(key);
            s_down.Add(key);
        }

        /// <summary>Host-facing: the key goes up.</summary>
        public static void ReleaseKey(KeyCode key) => s_held.Remove(key);

        internal static void EndFrame() => s_down.Clear();

        internal static void Reset()
        {
            s_held.Clear();
            s_down.Clear();
            mousePosition = default;
        }
    }

    // Names and values as in the engine; RightShift..AltGr form one contiguous range of modifiers.
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        RightCommand = 309,
        LeftCommand = 310,
        LeftWindows = 311,
        RightWindows = 312,
        AltGr = 313,
        Mouse0 = 323,
    }
}
