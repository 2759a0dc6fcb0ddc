// Stand-in for the Unity engine's input: the host sets what the player does, and it holds for
// the next frame only.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode { Backspace = 8, Return = 13, Escape = 27, Delete = 127 }

    public static class Input
    {
        static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        static readonly HashSet<KeyCode> keys = new HashSet<KeyCode>();

        // The characters typed this frame; the host sets them
        public static string inputString { get; set; } = "";

        public static float GetAxis(string axisName) => axes.TryGetValue(axisName, out float value) ? value : 0f;

        public static void SetAxis(string axisName, float value) => axes[axisName] = value;

        public static bool GetKeyDown(KeyCode key) => keys.Contains(key);

        public static void PressKey(KeyCode key) => keys.Add(key);

        internal static void EndFrame()
        {
            axes.Clear();
            keys.Clear();
            inputString = "";
        }
    }
}
