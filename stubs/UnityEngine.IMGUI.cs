// Stands in for Unity's immediate-mode GUI (UnityEngine.IMGUIModule): nothing is shown, GUI keeps what the
// current OnGUI pass drew so that the host's part can show and check it.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static readonly List<(Texture Texture, Rect Rect)> Textures = new List<(Texture, Rect)>();
        public static readonly List<(string Text, Rect Rect)> Labels = new List<(string, Rect)>();
        public static readonly List<(string Title, Rect Rect)> Windows = new List<(string, Rect)>();

        public static GUISkin skin { get; } = new GUISkin();

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
            Textures.Add((image, position));
        }

        public static void Label(Rect position, string text) => Labels.Add((text, position));

        // A rich-text style shows its markup as formatting, so only the text is kept; any other style shows the tags.
        public static void Label(Rect position, string text, GUIStyle style) =>
            Label(position, style.richText ? Regex.Replace(text, "</?[a-z]+(=[^>]*)?>", "") : text);

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            Windows.Add((text, clientRect));
            func(id);
            return clientRect;
        }

        // There is no mouse here to drag a window with.
        public static void DragWindow() { }

        internal static void Clear()
        {
            Textures.Clear();
            Labels.Clear();
            Windows.Clear();
        }
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public class GUIStyle
    {
        private const float LineHeight = 15f;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            normal.textColor = other.normal.textColor;
            fontStyle = other.fontStyle;
            fontSize = other.fontSize;
            richText = other.richText;
        }

        public TextAnchor alignment { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
        public FontStyle fontStyle { get; set; }
        public int fontSize { get; set; }
        public bool richText { get; set; }

        /// <summary>
        /// Unity's CalcHeight wraps to the width and font; this stub ignores both and gives 15 per
        /// line, so "a\nb" is 30.
        /// </summary>
        public float CalcHeight(GUIContent content, float width) => content.text.Split('\n').Length * LineHeight;
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public class GUIContent
    {
        public GUIContent(string text)
        {
            this.text = text;
        }

        public string text { get; }
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
    }

    public enum FontStyle
    {
        Normal,
        Bold,
    }

    public enum ScaleMode
    {
        StretchToFill,
    }
}
