// Stand-in for the Unity engine (UnityEngine): immediate-mode GUI; draws nothing, records the labels of the frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        // Stand-in only: "text @ (x, y, w, h)" of every non-empty label drawn this frame (rect in GUI coordinates, before matrix).
        public static readonly List<string> Drawn = new List<string>();
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get; set; } = new GUISkin();

        static GUI()
        {
            EngineLoop.FrameStarting += () => { Drawn.Clear(); color = Color.white; matrix = Matrix4x4.identity; };
            EngineLoop.Resetting += () => { Drawn.Clear(); color = Color.white; matrix = Matrix4x4.identity; skin = new GUISkin(); };
        }

        /// <summary>
        /// The body is empty: nothing is drawn and, unlike Label, nothing is added to Drawn.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void Label(Rect position, string text, GUIStyle style)
        {
            if (!string.IsNullOrEmpty(text)) Drawn.Add(System.FormattableString.Invariant($"{text} @ ({position.x}, {position.y}, {position.width}, {position.height})"));
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle { wordWrap = true, richText = true };
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
    }

    public class GUIStyle
    {
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
        }
    }
}
