// Stands in for the Unity engine: Debug (the log goes to the console; lines are not drawn) and Gizmos
// (drawn in the editor only, so nothing is drawn).
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message ?? "Null");

        public static void LogFormat(string format, params object[] args) => Console.WriteLine(format, args);

        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + (message ?? "Null"));

        public static void LogError(object message) => Console.Error.WriteLine("Error: " + (message ?? "Null"));

        internal static void LogException(Exception exception) => Console.Error.WriteLine(exception);

        public static void DrawLine(Vector3 start, Vector3 end) { }

        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }

        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }

        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }

        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;

        public static void DrawSphere(Vector3 center, float radius) { }
    }
}
