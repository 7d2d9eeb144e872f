// Stand-in for the Unity engine's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUIContent),
// written for this project. Nothing is drawn: each call records what it shows this frame, so the
// host can list it and click its buttons (Engine.Click) or type into its text field
// (Engine.SetFocusedInput); a pending click or text is handed to the next matching call.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Every GUI call goes through Record, which keeps only the current frame's elements. A host
    /// request sets a pending click or text that the next matching Button or TextField takes, and
    /// it is dropped after two frames.
    /// </summary>
    public class GUIContent
    {
        public string text { get; set; } = "";
        public Texture image { get; set; }
        public string tooltip { get; set; } = "";
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(string text, Texture image) { this.text = text ?? ""; this.image = image; }
        public static GUIContent none => new GUIContent();
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        /// <summary>
        /// Copies only font size and style, alignment, wrapping, rich text and the normal state
        /// object itself, which is shared rather than cloned; Unity copies every setting.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; normal = other.normal;
        }

        public string name { get; set; } = "";
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public static GUIStyle none => new GUIStyle();
    }

    public class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }

    public class GUISkin : ScriptableObject
    {
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle();
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle textField { get; set; } = new GUIStyle();
        public GUIStyle window { get; set; } = new GUIStyle();
        public GUIStyle toggle { get; set; } = new GUIStyle();
    }

    public sealed class GUILayoutOption { }

    public static class GUI
    {
        /// <summary>What one frame of immediate-mode GUI showed.</summary>
        internal sealed class Element
        {
            internal string Kind, Text;
        }

        static int frame = -1;
        static List<Element> drawing = new List<Element>();
        static string pendingClick, pendingText;
        static int pendingFrame;
        static GUISkin skinValue;

        static GUI() { Engine.Resetting += () => { frame = -1; drawing = new List<Element>(); pendingClick = null; pendingText = null; skinValue = null; }; }

        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }
        public static bool changed { get; set; }
        public static GUISkin skin
        {
            // A blank skin whose styles all have default settings, not Unity's built-in skin.
            get { if (skinValue == null) skinValue = ScriptableObject.CreateInstance<GUISkin>(); return skinValue; }
            set => skinValue = value;
        }

        /// <summary>The elements drawn in the most recent frame, if it drew any.</summary>
        internal static List<Element> Shown()
            => frame == Time.frameCount ? new List<Element>(drawing) : new List<Element>();

        internal static bool RequestClick(string text)
        {
            foreach (Element e in Shown())
                if (e.Kind == "Button" && e.Text == text) { pendingClick = text; pendingFrame = Time.frameCount; return true; }
            return false;
        }

        internal static bool RequestText(string text)
        {
            foreach (Element e in Shown())
                if (e.Kind == "TextField") { pendingText = text; pendingFrame = Time.frameCount; return true; }
            return false;
        }

        static void Record(string kind, string text)
        {
            if (Time.frameCount != frame) { frame = Time.frameCount; drawing = new List<Element>(); }
            if (Time.frameCount > pendingFrame + 2) { pendingClick = null; pendingText = null; }
            drawing.Add(new Element { Kind = kind, Text = text ?? "" });
        }

        public static void Label(Rect position, string text) => Record("Label", text);
        public static void Label(Rect position, string text, GUIStyle style) => Record("Label", text);
        public static void Label(Rect position, GUIContent content) => Record("Label", content?.text);
        public static void Label(Rect position, Texture image) { }
        public static void Box(Rect position, string text) => Record("Box", text);
        public static void Box(Rect position, string text, GUIStyle style) => Record("Box", text);
        public static void Box(Rect position, GUIContent content) => Record("Box", content?.text);

        /// <summary>
        /// True only for a click the host asked for on a button with exactly this text, never for
        /// mouse input as in Unity.
        /// </summary>
        public static bool Button(Rect position, string text)
        {
            Record("Button", text);
            if (!enabled || pendingClick != text) return false;
            pendingClick = null;
            changed = true;
            return true;
        }

        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, text);
        public static bool Button(Rect position, GUIContent content) => Button(position, content?.text ?? "");

        public static string TextField(Rect position, string text)
        {
            Record("TextField", text);
            if (pendingText == null || !enabled) return text;
            string typed = pendingText;
            pendingText = null;
            changed = true;
            drawing[drawing.Count - 1].Text = typed;
            return typed;
        }

        public static string TextField(Rect position, string text, int maxLength)
        {
            string result = TextField(position, text);
            return maxLength > 0 && result != null && result.Length > maxLength ? result.Substring(0, maxLength) : result;
        }

        public static string TextField(Rect position, string text, GUIStyle style) => TextField(position, text);
        public static bool Toggle(Rect position, bool value, string text) => Button(position, text) ? !value : value;
        public static void DrawTexture(Rect position, Texture image) { }
        public static void BeginGroup(Rect position) { }
        public static void EndGroup() { }
        /// <summary>
        /// Ignores the name, where Unity moves keyboard focus, so text sent by the host goes to
        /// whichever text field is drawn next.
        /// </summary>
        public static void FocusControl(string name) { }
        public static void SetNextControlName(string name) { }
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            Record("Box", text);
            func?.Invoke(id);
            return clientRect;
        }

        public delegate void WindowFunction(int id);
    }

    public static class GUILayout
    {
        static readonly Rect none = new Rect(0f, 0f, 0f, 0f);
        public static void Label(string text, params GUILayoutOption[] options) => GUI.Label(none, text);
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Button(none, text);
        public static string TextField(string text, params GUILayoutOption[] options) => GUI.TextField(none, text);
        public static void Box(string text, params GUILayoutOption[] options) => GUI.Box(none, text);
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        /// <summary>
        /// The size is ignored, and layout options have no effect anywhere in this stub.
        /// </summary>
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
    }
}
