// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, Event) and Input. Nothing is drawn:
// each frame's labels and controls are laid out in rows and printed to the console when they change.
// Input comes from InputFeed, which the runner fills from lines typed on stdin.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ImagePosition { ImageLeft, ImageAbove, ImageOnly, TextOnly }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum EventType { MouseDown = 0, MouseUp = 1, Repaint = 7, Layout = 8 }

    public class Event
    {
        public EventType type = EventType.Repaint;
        /// <summary>
        /// This is always the same event, and its type stays Repaint unless code sets it. In Unity,
        /// Event.current changes with each GUI pass, so Layout and mouse events also come through.
        /// </summary>
        public static Event current { get; } = new Event();
    }

    public class GUIStyleState { public Texture2D background; public Color textColor; }

    public class GUIStyle
    {
        public int fontSize;
        public RectOffset padding = new RectOffset(), border = new RectOffset(), margin = new RectOffset();
        public TextAnchor alignment;
        public bool wordWrap;
        public FontStyle fontStyle;
        public ImagePosition imagePosition;
        public float fixedWidth, fixedHeight;
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle o)
        {
            fontSize = o.fontSize; padding = o.padding; border = o.border; margin = o.margin; alignment = o.alignment; wordWrap = o.wordWrap;
            fontStyle = o.fontStyle; imagePosition = o.imagePosition; fixedWidth = o.fixedWidth; fixedHeight = o.fixedHeight;
            normal = new GUIStyleState { background = o.normal.background, textColor = o.normal.textColor };
            hover = new GUIStyleState { background = o.hover.background, textColor = o.hover.textColor };
            active = new GUIStyleState { background = o.active.background, textColor = o.active.textColor };
        }
        /// <summary>Text size at about half the font size per character, one line per line of text.</summary>
        public Vector2 CalcSize(GUIContent c)
        {
            var size = fontSize > 0 ? fontSize : 13;
            var lines = (c.text ?? "").Split('\n');
            return new Vector2(lines.Max(l => l.Length) * size * 0.55f + padding.left + padding.right,
                               lines.Length * size * 1.5f + padding.top + padding.bottom);
        }
    }

    public class GUIContent
    {
        public string text; public Texture image;
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, Texture image) { this.text = text; this.image = image; }
    }

    public class GUISkin { public GUIStyle label = new GUIStyle(), button = new GUIStyle { padding = new RectOffset(6, 6, 3, 3) }; }

    /// <summary>
    /// This is only a field here: no control sets or clears it. Unity's controls put their own id
    /// in hotControl while the mouse holds them.
    /// </summary>
    public static class GUIUtility { public static int hotControl; }

    public static class GUILayoutUtility
    {
        internal static Rect last;
        public static Rect GetLastRect() => last;
    }

    public static class GUI
    {
        public static bool enabled = true;
        public static Color color = Color.white;
        public static GUISkin skin { get; } = new GUISkin();
        internal static readonly List<string> lines = new List<string>();
        static string shown;
        static float shownAt = float.MinValue;
        /// <summary>The label of a button or toggle to press in the next GUI pass.</summary>
        internal static string press;
        internal static bool pressed;

        internal static void BeginFrame() { lines.Clear(); pressed = false; enabled = true; }
        internal static void EndFrame()
        {
            if (press != null && !pressed) Debug.Log("gui: no control \"" + press + "\" on screen");
            press = null;
            var text = string.Join("\n", lines);
            // At most once a second, so a ticking clock does not flood the console.
            if (text == shown || Time.time - shownAt < 1f) return;
            shown = text; shownAt = Time.time;
            Console.WriteLine("---- screen ----\n" + text);
        }
        /// <summary>What the last GUI pass showed, one control a line.</summary>
        public static string Screen => string.Join("\n", lines);

        internal static bool Pressed(string text)
        {
            if (press == null || pressed || !enabled) return false;
            var t = (text ?? "").Trim();
            if (!t.StartsWith(press, StringComparison.Ordinal)) return false;
            pressed = true;
            return true;
        }

        public static void Label(Rect r, string text) => Label(r, text, skin.label);
        /// <summary>
        /// The style argument is ignored, so font size and alignment have no effect on what is
        /// recorded.
        /// </summary>
        public static void Label(Rect r, string text, GUIStyle style) => lines.Add($"{text} @({r.x:F0}, {r.y:F0})");
        public static void DrawTexture(Rect r, Texture t) => DrawTexture(r, t, ScaleMode.StretchToFill, true);
        public static void DrawTexture(Rect r, Texture t, ScaleMode mode, bool alphaBlend) =>
            lines.Add($"image {t?.width}x{t?.height} at {r} alpha {color.a:F2}");
    }

    public static class GUILayout
    {
        class Group { public Rect area; public bool horizontal; public float x, y, rowHeight; }
        static readonly Stack<Group> groups = new Stack<Group>();
        const float Row = 21f;

        static Rect Place(float width, float height)
        {
            if (groups.Count == 0) groups.Push(new Group { area = new Rect(0, 0, UnityEngine.Screen.width, UnityEngine.Screen.height) });
            var g = groups.Peek();
            Rect r;
            if (g.horizontal) { r = new Rect(g.area.x + g.x, g.area.y + g.y, width, height); g.x += width + 4; g.rowHeight = Math.Max(g.rowHeight, height); }
            else { r = new Rect(g.area.x + g.x, g.area.y + g.y, g.area.width - g.x, height); g.y += height + 2; }
            GUILayoutUtility.last = new Rect(r.x - groups.Last().area.x, r.y - groups.Last().area.y, r.width, r.height);
            return r;
        }
        static Rect Text(string text, string shown)
        {
            var n = (text ?? "").Split('\n').Length;
            var r = Place((text ?? "").Length * 7f + 12f, n * Row);
            GUI.lines.Add(shown);
            return r;
        }

        public static void BeginArea(Rect r) => groups.Push(new Group { area = r });
        /// <summary>
        /// Clears every group, including areas opened before this one, whereas Unity's EndArea
        /// closes only the innermost area.
        /// </summary>
        public static void EndArea() => groups.Clear();
        public static void BeginHorizontal() => BeginGroup(true);
        public static void BeginVertical(GUIStyle style = null) => BeginGroup(false);
        static void BeginGroup(bool horizontal)
        {
            var r = Place(0, 0);
            groups.Push(new Group { area = new Rect(r.x, r.y, r.width, 0), horizontal = horizontal });
        }
        public static void EndHorizontal() => EndGroup();
        public static void EndVertical() => EndGroup();
        static void EndGroup()
        {
            var g = groups.Pop();
            var outer = groups.Peek();
            var h = g.horizontal ? g.rowHeight : g.y;
            if (outer.horizontal) { outer.x += g.x; outer.rowHeight = Math.Max(outer.rowHeight, h); } else outer.y += h + 2;
        }
        public static void Space(float pixels) => Place(pixels, pixels);
        /// <summary>
        /// Takes no room, unlike Unity, where flexible space grows to fill what is left of the row
        /// or column.
        /// </summary>
        public static void FlexibleSpace() { }

        /// <summary>
        /// The style is ignored here and in the other GUILayout controls, so only the text decides
        /// the placed size.
        /// </summary>
        public static void Label(string text, GUIStyle style = null) => Text(text, text);
        public static bool Button(string text, GUIStyle style = null) => Button(new GUIContent(text), style);
        public static bool Button(GUIContent c, GUIStyle style = null)
        {
            Text(c.text, "[" + c.text + "]" + (GUI.enabled ? "" : " (off)"));
            return GUI.Pressed(c.text);
        }
        public static bool Toggle(bool value, string text)
        {
            Text(text, (value ? "[x] " : "[ ] ") + text);
            return GUI.Pressed(text) ? !value : value;
        }
        public static string TextField(string text, GUIStyle style = null)
        {
            Text(text, "text field: " + text);
            if (InputFeed.typed == null) return text;
            var t = InputFeed.typed; InputFeed.typed = null;
            return t;
        }
        /// <summary>
        /// Lists the slider but always returns the value it was given, so it cannot be dragged as
        /// in Unity; both styles are ignored.
        /// </summary>
        public static float HorizontalSlider(float value, float left, float right, GUIStyle slider, GUIStyle thumb)
        {
            Text("slider", $"slider {value:F0} ({left:F0}..{right:F0})");
            return value;
        }
    }

    public enum KeyCode { None = 0, Tab = 9, Escape = 27, Space = 32, C = 99, E = 101, F = 102, H = 104, N = 110, O = 111, Q = 113, S = 115, X = 120, F11 = 292, RightShift = 303, LeftShift = 304 }
    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }
    public struct Touch { public Vector2 position; public int fingerId; public TouchPhase phase; }

    public static class Input
    {
        public static Vector3 mousePosition => InputFeed.mouse;
        public static bool GetKeyDown(KeyCode k) => InputFeed.keysDown.Contains(k);
        public static bool GetKey(KeyCode k) => InputFeed.keysHeld.Contains(k) || InputFeed.keysDown.Contains(k);
        public static bool GetMouseButtonDown(int b) => InputFeed.down[b];
        public static bool GetMouseButtonUp(int b) => InputFeed.up[b];
        public static bool GetMouseButton(int b) => InputFeed.held[b];
        /// <summary>
        /// An axis with no value this frame reads as 0, and so does a name that Unity's Input
        /// Manager does not define, for which Unity throws an ArgumentException.
        /// </summary>
        public static float GetAxis(string name) => InputFeed.axes.TryGetValue(name, out var v) ? v : 0f;
        public static int touchCount => InputFeed.touches.Count;
        public static Touch GetTouch(int i) => InputFeed.touches[i];
        internal static void EndFrame()
        {
            InputFeed.keysDown.Clear(); InputFeed.axes.Clear();
            for (var i = 0; i < 3; i++) InputFeed.down[i] = InputFeed.up[i] = false;
        }
    }

    /// <summary>What the host's devices report for the next frame: set by the runner, read through Input and GUI.</summary>
    public static class InputFeed
    {
        internal static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>(), keysHeld = new HashSet<KeyCode>();
        internal static readonly bool[] down = new bool[3], up = new bool[3], held = new bool[3];
        internal static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        internal static readonly List<Touch> touches = new List<Touch>();
        internal static Vector3 mouse;
        internal static string typed;
        public static void Key(KeyCode k) => keysDown.Add(k);
        public static void Hold(KeyCode k, bool on) { if (on) keysHeld.Add(k); else keysHeld.Remove(k); }
        /// <summary>Moves the mouse, giving the move as the Mouse X and Mouse Y axes (a tenth of a pixel, as Unity's default).</summary>
        public static void Move(Vector2 to)
        {
            axes["Mouse X"] = (to.x - mouse.x) * 0.1f; axes["Mouse Y"] = (to.y - mouse.y) * 0.1f;
            mouse = new Vector3(to.x, to.y, 0);
        }
        public static void Press(int button) { down[button] = true; held[button] = true; }
        public static void Release(int button) { up[button] = true; held[button] = false; }
        public static void Scroll(float d) => axes["Mouse ScrollWheel"] = d;
        public static void Button(string label) => GUI.press = label;
        public static void Type(string text) => typed = text;
        public static void Touches(params Vector2[] at)
        {
            touches.Clear();
            for (var i = 0; i < at.Length; i++) touches.Add(new Touch { position = at[i], fingerId = i, phase = TouchPhase.Moved });
        }
    }
}
