// Stand-in for Unity's UnityEngine, the parts the plug-in calls: value types, Texture2D, Input, Time, Cursor,
// Application, Resources and MonoBehaviour's coroutines. There is no engine: the host (stubs/Game) sets the
// clock and the input, and runs the frames.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    // ---- values ----

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height)
        {
            this.x = x; this.y = y; this.width = width; this.height = height;
        }
        public float xMax => x + width;
        public float yMax => y + height;
        public bool Contains(Vector2 p) => p.x >= x && p.x < xMax && p.y >= y && p.y < yMax;
        public bool Overlaps(Rect r) => r.x < xMax && r.xMax > x && r.y < yMax && r.yMax > y;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left; this.right = right; this.top = top; this.bottom = bottom;
        }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public enum TextAnchor { UpperLeft, UpperCenter, MiddleCenter }
    public enum TextClipping { Overflow, Clip }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum HideFlags { None, HideAndDontSave }
    public enum CursorLockMode { None, Locked, Confined }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete, Insert, Home, End, PageUp, PageDown,
        UpArrow, DownArrow, LeftArrow, RightArrow,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
        Mouse0, Mouse1, Mouse2
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute
    {
        public int order;
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    // ---- assets ----

    public class Texture2D
    {
        public string name = "";
        public HideFlags hideFlags;
        public readonly int width, height;
        private readonly Color[] pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color c) { pixels[y * width + x] = c; }
        public void Apply() { }     // no graphics card to upload to
    }

    public class Font
    {
        public string name = "";
    }

    public static class Resources
    {
        // The game's fonts are not here: none is found.
        public static T[] FindObjectsOfTypeAll<T>() => new T[0];
    }

    // ---- the player's side: set by the host each frame ----

    public static class Input
    {
        public static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();    // went down this frame
        public static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKey(KeyCode key) => Held.Contains(key);

        // As in Unity: no key reads as pressed for the rest of the frame.
        public static void ResetInputAxes()
        {
            Down.Clear();
            Held.Clear();
        }
    }

    public static class Time
    {
        public static float unscaledTime;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState;
        public static bool visible = true;
    }

    public static class Application
    {
        // There is no browser: the address is printed.
        public static void OpenURL(string url) { Console.WriteLine("OpenURL " + url); }
    }

    // ---- behaviours and coroutines ----

    public class AsyncOperation
    {
        internal volatile bool done;
        public bool isDone => done;
    }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal AsyncOperation Waiting;
    }

    public class MonoBehaviour
    {
        private static readonly List<Coroutine> running = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine();
            c.Stack.Push(routine);
            running.Add(c);
            Step(c);                // Unity runs it up to its first yield at once
            return c;
        }

        public void StopCoroutine(Coroutine routine)
        {
            running.Remove(routine);
        }

        // The host calls this once a frame, after Update, as Unity resumes coroutines.
        public static void RunCoroutines()
        {
            foreach (var c in running.ToArray())
                if (running.Contains(c)) Step(c);
        }

        private static void Step(Coroutine c)
        {
            if (c.Waiting != null && !c.Waiting.isDone) return;
            c.Waiting = null;
            while (c.Stack.Count > 0)
            {
                var top = c.Stack.Peek();
                if (!top.MoveNext()) { c.Stack.Pop(); continue; }
                if (top.Current is IEnumerator nested) { c.Stack.Push(nested); continue; }
                c.Waiting = top.Current as AsyncOperation;
                return;             // null waits a frame, an operation until it is done
            }
            running.Remove(c);
        }
    }
}
