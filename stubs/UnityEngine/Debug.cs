// Stand-in of Unity's Debug and Time, for running the plug-in without the game.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Debug
    {
        // Every line logged, as printed; the host reads and clears it.
        public static List<string> Lines = new List<string>();

        public static void Log(object message)
        {
            Write("[LOG] ", message);
        }

        public static void LogWarning(object message)
        {
            Write("[WRN] ", message);
        }

        public static void LogError(object message)
        {
            Write("[ERR] ", message);
        }

        private static void Write(string prefix, object message)
        {
            string line = prefix + message;
            Lines.Add(line);
            Console.Out.WriteLine(line);
        }
    }

    public static class Time
    {
        // Advanced by the host each frame.
        public static float unscaledTime;
        public static float timeScale = 1f;
    }
}
