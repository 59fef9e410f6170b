// Stands in for the Unity engine: Input and KeyCode, with keys typed on the console. Each typed key
// is pressed for one frame (down that frame, up the next); an uppercase letter holds LeftShift with
// it and Ctrl+key holds LeftControl. There are no keys when there is no console.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    /// <summary>Unity's key codes (and values) for the keys that can be typed here.</summary>
    public enum KeyCode
    {
        None = 0,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        LeftShift = 304,
        LeftControl = 306,
    }

    public static class Input
    {
        internal static readonly ConcurrentQueue<(KeyCode key, bool shift, bool control)> pending = new ConcurrentQueue<(KeyCode, bool, bool)>();
        private static HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        private static Thread reader;

        public static bool GetKey(KeyCode key) => held.Contains(key);

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);

        public static bool GetKeyUp(KeyCode key) => up.Contains(key);

        /// <summary>The scripts ask only for the mouse axes, and there is no mouse here: always 0.</summary>
        public static float GetAxis(string axisName) => 0f;

        /// <summary>Releases last frame's keys and presses the next queued one (a repeated key waits a frame).</summary>
        internal static void NextFrame()
        {
            var before = held;
            held = new HashSet<KeyCode>();
            if (pending.TryPeek(out var press) && !before.Contains(press.key) && pending.TryDequeue(out press))
            {
                held.Add(press.key);
                if (press.shift) held.Add(KeyCode.LeftShift);
                if (press.control) held.Add(KeyCode.LeftControl);
            }
            down = new HashSet<KeyCode>(held);
            down.ExceptWith(before);
            up = before;
            up.ExceptWith(held);
        }

        internal static void Clear()
        {
            pending.Clear();
            held = new HashSet<KeyCode>();
            down = new HashSet<KeyCode>();
            up = new HashSet<KeyCode>();
        }

        /// <summary>Starts (once) a background reader of the keys typed on the console, or piped into stdin.</summary>
        internal static void ReadConsole()
        {
            if (reader != null) return;
            reader = new Thread(() =>
            {
                try
                {
                    if (!Console.IsInputRedirected)
                    {
                        while (true)
                        {
                            ConsoleKeyInfo k = Console.ReadKey(true);
                            Press(KeyFor(k.Key), char.IsUpper(k.KeyChar) || (k.Modifiers & ConsoleModifiers.Shift) != 0, (k.Modifiers & ConsoleModifiers.Control) != 0);
                        }
                    }
                    for (int c; (c = Console.In.Read()) >= 0;)
                    {
                        char ch = (char)c;
                        Press(ch == ' ' ? KeyCode.Space : char.IsAsciiLetterOrDigit(ch) ? KeyFor((ConsoleKey)char.ToUpperInvariant(ch)) : KeyCode.None, char.IsUpper(ch), false);
                    }
                }
                catch (InvalidOperationException)
                {
                    // No console to read from.
                }
            }) { IsBackground = true, Name = "console keys" };
            reader.Start();
        }

        private static void Press(KeyCode key, bool shift, bool control)
        {
            if (key != KeyCode.None) pending.Enqueue((key, shift, control));
        }

        private static KeyCode KeyFor(ConsoleKey key)
        {
            if (key >= ConsoleKey.A && key <= ConsoleKey.Z) return KeyCode.A + (key - ConsoleKey.A);
            if (key >= ConsoleKey.D0 && key <= ConsoleKey.D9) return KeyCode.Alpha0 + (key - ConsoleKey.D0);
            switch (key)
            {
                case ConsoleKey.Spacebar: return KeyCode.Space;
                case ConsoleKey.UpArrow: return KeyCode.UpArrow;
                case ConsoleKey.DownArrow: return KeyCode.DownArrow;
                case ConsoleKey.RightArrow: return KeyCode.RightArrow;
                case ConsoleKey.LeftArrow: return KeyCode.LeftArrow;
                default: return KeyCode.None;
            }
        }
    }
}
