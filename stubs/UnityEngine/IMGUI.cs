// Stand-in for Unity's immediate-mode GUI. Nothing is rendered; Label, Button, DrawTexture and
// style draws made during Repaint are recorded with their text and screen rect (GUI.Drawn), so a
// host can print the screen. Event.current is valid inside OnGUI and its mousePosition follows
// GUI.matrix, groups and scroll views. GUI.Button returns true when a left click is pressed and
// released inside it while GUI.enabled.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, Repaint = 7, Layout = 8, Used = 12 }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum TextAnchor { UpperRight = 2, MiddleLeft, MiddleCenter, MiddleRight }
    public enum FontStyle { Normal, Bold }
    public enum TextClipping { Overflow, Clip }
    public enum FocusType { Passive = 2 }

    /// <summary>One recorded draw: what kind, its text (or texture name) and its rect on screen.</summary>
    public readonly record struct GuiDraw(string Kind, string Text, Rect Screen);

    public sealed class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        public int button { get; set; }
        public Vector2 mousePosition => GUI.ScreenToGui(Mouse.current == null ? Vector2.zero
            : new Vector2(Mouse.current.position.ReadValue().x, Screen.height - Mouse.current.position.ReadValue().y));
        public void Use() => type = EventType.Used;
    }

    public class GUIContent
    {
        public string text = "", tooltip = "";
        /// <summary>
        /// Each read gives a new instance, unlike Unity, where none is one shared object.
        /// </summary>
        public static GUIContent none => new();
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.black;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new(), hover = new(), active = new(), focused = new();
        public RectOffset border = new(), padding = new(), margin = new();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public TextClipping clipping;
        public bool wordWrap, richText = true;
        public static GUIStyle none => new();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
            border = other.border; padding = other.padding; margin = other.margin;
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            clipping = other.clipping; wordWrap = other.wordWrap; richText = other.richText;
        }
        private static GUIStyleState Copy(GUIStyleState s) => new() { background = s.background, textColor = s.textColor };

        /// <summary>
        /// The hover, active, on and focus flags are ignored and every call records a Box with the
        /// content text, unlike Unity, which draws the background for the matching state.
        /// </summary>
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
            => GUI.Record("Box", content?.text, position);
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new();
    }

    public static class GUIUtility
    {
        public static int hotControl { get; set; }
        public static int GetControlID(FocusType focus, Rect position) => ++GUI.controlCounter;
    }

    public static class GUI
    {
        private static readonly GUISkin defaultSkin = new();
        private static readonly Stack<(Vector2 offset, Rect clip)> groups = new();
        internal static int controlCounter;
        public static readonly List<GuiDraw> Drawn = new();

        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }
        public static GUISkin skin
        {
            get => Event.current != null ? defaultSkin : throw new ArgumentException("You can only call GUI functions from inside OnGUI.");
            // A skin that is set is dropped and reads keep giving the default skin, unlike Unity,
            // where the set skin applies for the rest of the OnGUI call.
            set { }
        }

        internal static void BeginCall()
        {
            matrix = Matrix4x4.identity;
            color = Color.white;
            enabled = true;
            depth = 0;
            groups.Clear();
            controlCounter = 0;
        }

        private static Vector2 Offset => groups.Count == 0 ? Vector2.zero : groups.Peek().offset;

        internal static Vector2 ScreenToGui(Vector2 screen)
        {
            Vector3 p = matrix.inverse.MultiplyPoint(screen);
            return new Vector2(p.x, p.y) - Offset;
        }

        private static Rect ToScreen(Rect r)
        {
            Vector2 o = Offset;
            Vector3 a = matrix.MultiplyPoint(new Vector3(r.x + o.x, r.y + o.y, 0)), b = matrix.MultiplyPoint(new Vector3(r.xMax + o.x, r.yMax + o.y, 0));
            return new Rect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Abs(b.x - a.x), Math.Abs(b.y - a.y));
        }

        private static Event CheckCall() => Event.current ?? throw new ArgumentException("You can only call GUI functions from inside OnGUI.");

        internal static void Record(string kind, string text, Rect rect)
        {
            // Draws are recorded unclipped, and the clip rect of a group or scroll view only
            // limits clicks, unlike Unity, which clips drawing to it.
            if (CheckCall().type == EventType.Repaint) Drawn.Add(new GuiDraw(kind, text ?? "", ToScreen(rect)));
        }

        private static bool MouseInside(Rect rect)
        {
            Event e = CheckCall();
            if (!rect.Contains(e.mousePosition)) return false;
            if (groups.Count == 0) return true;
            Mouse mouse = Mouse.current;
            return mouse != null && groups.Peek().clip.Contains(new Vector2(mouse.position.ReadValue().x, Screen.height - mouse.position.ReadValue().y));
        }

        public static void Label(Rect position, string text, GUIStyle style) => Record("Label", text, position);

        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            Event e = CheckCall();
            int id = GUIUtility.GetControlID(FocusType.Passive, position);
            string label = string.IsNullOrEmpty(content?.text) ? content?.tooltip : content.text;
            Record("Button", label, position);
            if (e.type == EventType.MouseDown && e.button == 0 && enabled && MouseInside(position))
            {
                GUIUtility.hotControl = id;
                e.Use();
            }
            else if (e.type == EventType.MouseUp && e.button == 0 && GUIUtility.hotControl == id)
            {
                GUIUtility.hotControl = 0;
                e.Use();
                return enabled && MouseInside(position);
            }
            return false;
        }

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode)
            => DrawTexture(position, image, scaleMode, true, 0f, color, 0f, 0f);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect,
            Color tint, float borderWidth, float borderRadius)
        {
            if (image == null) throw new ArgumentNullException(nameof(image));
            Record("Texture", image.name, position);
        }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => DrawTextureWithTexCoords(position, image, texCoords, true);
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend)
        {
            if (image == null) throw new ArgumentNullException(nameof(image));
            Record("Texture", image.name, position);
        }

        public static void BeginGroup(Rect position)
        {
            CheckCall();
            Vector2 offset = Offset + new Vector2(position.x, position.y);
            groups.Push((offset, ToScreen(new Rect(position.x, position.y, position.width, position.height))));
        }
        public static void EndGroup() => groups.Pop();

        /// <summary>
        /// No scrollbars are drawn or recorded, and the styles and always-show flags are ignored;
        /// the scroll position changes only by clamping, since neither dragging nor the wheel moves
        /// it as in Unity.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal,
            bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
        {
            CheckCall();
            float maxX = Math.Max(0, viewRect.width - position.width), maxY = Math.Max(0, viewRect.height - position.height);
            scrollPosition = new Vector2(Mathf.Clamp(scrollPosition.x, 0, maxX), Mathf.Clamp(scrollPosition.y, 0, maxY));
            Rect clip = ToScreen(position);
            groups.Push((Offset + new Vector2(position.x - scrollPosition.x, position.y - scrollPosition.y), clip));
            return scrollPosition;
        }
        public static void EndScrollView() => groups.Pop();
    }
}

namespace UnityEngine.InputSystem
{
    public sealed class Vector2Control
    {
        private Vector2 value;
        public Vector2 ReadValue() => value;
        /// <summary>Host part: what the device reports.</summary>
        public void Set(Vector2 newValue) => value = newValue;
    }

    public sealed class ButtonControl
    {
        /// <summary>Settable by the host: whether the button is held.</summary>
        public bool isPressed { get; set; }
    }

    public sealed class Mouse
    {
        public static Mouse current { get; set; } = new();
        public Vector2Control position { get; } = new();
        public Vector2Control delta { get; } = new();
        public ButtonControl leftButton { get; } = new();
        public ButtonControl rightButton { get; } = new();
        public ButtonControl middleButton { get; } = new();
        public void WarpCursorPosition(Vector2 target) => position.Set(target);
    }
}
