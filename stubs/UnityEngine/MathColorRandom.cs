// Stands in for the Unity engine: Color, Mathf and Random (UnityEngine.Random).
using System;

namespace UnityEngine
{
    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color red => new Color(1, 0, 0, 1);
        public static Color green => new Color(0, 1, 0, 1);
        public static Color blue => new Color(0, 0, 1, 1);
        public static Color white => new Color(1, 1, 1, 1);
        public static Color black => new Color(0, 0, 0, 1);
        public static Color yellow => new Color(1, 0.92156863f, 0.015686275f, 1);
        public static Color magenta => new Color(1, 0, 1, 1);

        public static Color operator +(Color x, Color y) => new Color(x.r + y.r, x.g + y.g, x.b + y.b, x.a + y.a);

        public static implicit operator Vector4(Color c) => new Vector4(c.r, c.g, c.b, c.a);
    }

    public static class Mathf
    {
        public const float Infinity = float.PositiveInfinity;
        public const float Deg2Rad = MathF.PI / 180f;

        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Abs(float f) => MathF.Abs(f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
        public static int FloorToInt(float f) => (int)MathF.Floor(f);

        /// <summary>Wraps t into 0..length, e.g. Repeat(-90, 360) = 270.</summary>
        public static float Repeat(float t, float length) => Clamp(t - MathF.Floor(t / length) * length, 0, length);

        /// <summary>Blends a to b, with t clamped to 0..1.</summary>
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp(t, 0, 1);
    }

    /// <summary>
    /// This draws from System.Random.Shared. Unlike Unity's Random, it has no seed or state to set,
    /// so its sequences cannot be repeated from run to run.
    /// </summary>
    public static class Random
    {
        /// <summary>A float from min to max, both included.</summary>
        public static float Range(float min, float max) =>
            min + (max - min) * (System.Random.Shared.Next(0x1000001) / (float)0x1000000);

        /// <summary>An int from min (included) to max (excluded); min when the two are equal.</summary>
        public static int Range(int min, int max) =>
            min < max ? System.Random.Shared.Next(min, max) : max < min ? max + 1 + System.Random.Shared.Next(min - max) : min;
    }
}
