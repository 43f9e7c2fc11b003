// Stand-in of Unity's Input, KeyCode and Event, for running the plug-in without the game.
// The host holds keys for a frame and sets the mouse position.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        LeftControl,
        RightControl,
        LeftAlt,
        RightAlt,
        V
    }

    public static class Input
    {
        private static HashSet<KeyCode> heldNext = new HashSet<KeyCode>();
        private static HashSet<KeyCode> heldNow = new HashSet<KeyCode>();
        private static HashSet<KeyCode> heldBefore = new HashSet<KeyCode>();

        // Host: these keys are held during the next frame only.
        public static void Hold(params KeyCode[] keys)
        {
            foreach (KeyCode key in keys)
                heldNext.Add(key);
        }

        public static bool GetKey(KeyCode key)
        {
            return heldNow.Contains(key);
        }

        // True only in the first frame the key is held.
        public static bool GetKeyDown(KeyCode key)
        {
            return heldNow.Contains(key) && !heldBefore.Contains(key);
        }

        // Called by the loop at the start of each frame.
        internal static void NextFrame()
        {
            heldBefore = heldNow;
            heldNow = heldNext;
            heldNext = new HashSet<KeyCode>();
        }

        internal static void Reset()
        {
            heldNext = new HashSet<KeyCode>();
            heldNow = new HashSet<KeyCode>();
            heldBefore = new HashSet<KeyCode>();
        }
    }

    public sealed class Event
    {
        // One event for the whole run; the host sets its mouse position (GUI coordinates, y down).
        public static Event current { get; } = new Event();

        public Vector2 mousePosition;
    }
}
