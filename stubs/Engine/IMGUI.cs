// Stand-in for Unity's immediate-mode GUI (GUI, GUIStyle, GUISkin, GUIContent, Event), without pixels: each
// control a Repaint draws is recorded with its kind, text and rect on screen, after the window's and the scroll
// views' offsets, so that the host can print the screen. Event.current carries the host's mouse and keys.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown, MouseUp, MouseDrag, KeyDown, ScrollWheel, Repaint, Used }

    public class Event
    {
        public static Event current = new Event();

        public EventType type = EventType.Repaint;
        public Vector2 mousePosition;
        public Vector2 delta;           // the drag's move, or the wheel's notches in y
        public KeyCode keyCode;
        public char character;

        public void Use() { type = EventType.Used; }
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), onNormal = new GUIStyleState();
        public GUIStyleState hover = new GUIStyleState(), onHover = new GUIStyleState();
        public GUIStyleState active = new GUIStyleState(), onActive = new GUIStyleState();
        public GUIStyleState focused = new GUIStyleState(), onFocused = new GUIStyleState();
        public RectOffset padding = new RectOffset(), border = new RectOffset();
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText = true;
        public TextClipping clipping;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            // Each copy has states and offsets of its own, as in Unity.
            foreach (var f in typeof(GUIStyle).GetFields())
            {
                object v = f.GetValue(other);
                if (v is GUIStyleState s) v = new GUIStyleState { background = s.background, textColor = s.textColor };
                if (v is RectOffset o) v = new RectOffset(o.left, o.right, o.top, o.bottom);
                f.SetValue(this, v);
            }
        }

        // ---- text size, estimated: no fonts here ----
        // A character is half the font size wide, a line 1.3 times it high.

        private float CharWidth => (fontSize > 0 ? fontSize : 13) * 0.5f;
        private float LineHeight => (fontSize > 0 ? fontSize : 13) * 1.3f;

        public float CalcHeight(GUIContent content, float width)
        {
            return Lines(content.text ?? "", width - padding.horizontal) * LineHeight + padding.vertical;
        }

        public Vector2 CalcSize(GUIContent content)
        {
            int longest = 0;
            foreach (string line in (content.text ?? "").Split('\n'))
                longest = Mathf.Max(longest, line.Length);
            return new Vector2(longest * CharWidth + padding.horizontal,
                Lines(content.text ?? "", float.MaxValue) * LineHeight + padding.vertical);
        }

        private int Lines(string text, float width)
        {
            int lines = 0;
            foreach (string para in text.Split('\n'))
            {
                lines++;
                if (!wordWrap) continue;
                float x = 0;
                foreach (string word in para.Split(' '))
                {
                    float w = (word.Length + 1) * CharWidth;
                    if (x > 0 && x + w > width) { lines++; x = 0; }
                    x += w;
                }
            }
            return lines;
        }
    }

    public class GUISkin
    {
        public GUIStyle window = new GUIStyle(), box = new GUIStyle(), label = new GUIStyle();
        public GUIStyle button = new GUIStyle { alignment = TextAnchor.MiddleCenter };
        public GUIStyle textField = new GUIStyle();
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static GUISkin skin = new GUISkin();
        public static bool enabled = true;

        // ---- what the last Repaint drew ----

        public class Control
        {
            public string Kind, Text;
            public Rect Rect;
            public bool Enabled;
        }
        public static readonly List<Control> Drawn = new List<Control>();   // the host clears it before a Repaint

        private static Vector2 origin;                      // where (0,0) of the current window or view is on screen
        /// <summary>
        /// The screen is fixed at 1920 by 1080 here, where Unity clips to the real screen size.
        /// </summary>
        private static Rect clip = new Rect(0, 0, 1920, 1080);
        private static readonly Stack<KeyValuePair<Vector2, Rect>> groups = new Stack<KeyValuePair<Vector2, Rect>>();
        private static Rect window;                         // the window being drawn, moved by DragWindow
        private static bool dragging;
        private static string nextName, focused;            // text fields are told apart by their names

        private static Rect OnScreen(Rect r) => new Rect(r.x + origin.x, r.y + origin.y, r.width, r.height);

        private static bool Hit(Rect r)
        {
            Vector2 m = Event.current.mousePosition;
            return clip.Contains(m) && OnScreen(r).Contains(m);
        }

        private static void Record(string kind, string text, Rect r)
        {
            Rect s = OnScreen(r);
            if (Event.current.type == EventType.Repaint && s.Overlaps(clip))
                Drawn.Add(new Control { Kind = kind, Text = text ?? "", Rect = s, Enabled = enabled });
        }

        private static void Begin(Rect onScreen, Vector2 scroll)
        {
            groups.Push(new KeyValuePair<Vector2, Rect>(origin, clip));
            origin = new Vector2(onScreen.x - scroll.x, onScreen.y - scroll.y);
            float x = Mathf.Max(clip.x, onScreen.x), y = Mathf.Max(clip.y, onScreen.y);
            clip = new Rect(x, y, Mathf.Min(clip.xMax, onScreen.xMax) - x, Mathf.Min(clip.yMax, onScreen.yMax) - y);
        }

        private static void End()
        {
            var g = groups.Pop();
            origin = g.Key;
            clip = g.Value;
        }

        // ---- windows ----

        public static Rect Window(int id, Rect rect, WindowFunction func, string text, GUIStyle style)
        {
            // The id and style are ignored here, where in Unity the id tells windows apart and the
            // style draws the frame.
            Record("Window", text, rect);
            window = rect;
            Begin(OnScreen(rect), Vector2.zero);
            func(id);
            End();
            return window;
        }

        public static void DragWindow(Rect r)
        {
            Event e = Event.current;
            if (e.type == EventType.MouseDown && Hit(r)) { dragging = true; e.Use(); }
            else if (e.type == EventType.MouseDrag && dragging)
            {
                window.x += e.delta.x;
                window.y += e.delta.y;
                e.Use();
            }
            else if (e.type == EventType.MouseUp) dragging = false;
        }

        // ---- controls ----

        public static void Label(Rect r, string text, GUIStyle style) { Record("Label", text, r); }

        public static void Box(Rect r, GUIContent content, GUIStyle style) { Record("Box", content.text, r); }

        public static void DrawTexture(Rect r, Texture2D image) { Record("Image", image.name, r); }

        public static void DrawTexture(Rect r, Texture2D image, ScaleMode mode) { Record("Image", image.name, r); }

        public static bool Button(Rect r, string text, GUIStyle style) => Button(r, new GUIContent(text), style);

        // True for a click inside it while enabled.
        public static bool Button(Rect r, GUIContent content, GUIStyle style)
        {
            Record("Button", content.text, r);
            // This returns true on the press itself, while Unity's button returns true when the
            // mouse is released over it after being pressed there.
            if (!enabled || Event.current.type != EventType.MouseDown || !Hit(r)) return false;
            Event.current.Use();
            return true;
        }

        public static void SetNextControlName(string name) { nextName = name; }

        public static string GetNameOfFocusedControl() => focused ?? "";

        // A click gives it the focus; while focused it takes typed characters and Backspace.
        public static string TextField(Rect r, string text, GUIStyle style)
        {
            string name = nextName ?? "";
            nextName = null;
            Record("TextField", text, r);
            Event e = Event.current;
            // GUI.enabled is not checked here, so a disabled field still takes focus and text. In
            // Unity a disabled field ignores input.
            if (e.type == EventType.MouseDown && Hit(r)) { focused = name; e.Use(); }
            else if (e.type == EventType.KeyDown && focused == name)
            {
                // Only Backspace and appending at the end are handled here, while Unity's field
                // keeps a cursor and also takes arrows, Delete and selection.
                if (e.keyCode == KeyCode.Backspace && text.Length > 0) text = text.Substring(0, text.Length - 1);
                else if (e.character >= ' ') text += e.character;
                else return text;
                e.Use();
            }
            return text;
        }

        // ---- scroll views: the wheel over one scrolls it, 20 pixels a notch ----

        public static Vector2 BeginScrollView(Rect position, Vector2 scroll, Rect view)
        {
            Rect s = OnScreen(position);
            Event e = Event.current;
            if (e.type == EventType.ScrollWheel && clip.Contains(e.mousePosition) && s.Contains(e.mousePosition))
            {
                scroll.y = Mathf.Max(0, Mathf.Min(scroll.y + e.delta.y * 20, view.height - position.height));
                e.Use();
            }
            Begin(s, scroll);
            return scroll;
        }

        public static void EndScrollView() { End(); }
    }
}
