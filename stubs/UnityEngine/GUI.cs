// Stand-in for the Unity engine: immediate-mode GUI that records what each Repaint draws into Host.Drawn, with styles and fonts.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft, UpperCenter, UpperRight,
        MiddleLeft, MiddleCenter, MiddleRight,
        LowerLeft, LowerCenter, LowerRight
    }

    public enum FontStyle
    {
        Normal,
        Bold,
        Italic,
        BoldAndItalic
    }

    public enum TextClipping
    {
        Overflow,
        Clip
    }

    public enum ScaleMode
    {
        StretchToFill,
        ScaleAndCrop,
        ScaleToFit
    }

    public sealed class Font : Object
    {
        public int fontSize;

        /// <summary>No fonts here: gives a font object named after the first choice.</summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) =>
            new Font { name = fontnames != null && fontnames.Length > 0 ? fontnames[0] : "", fontSize = size };
    }

    public sealed class GUIContent
    {
        public string text;

        public GUIContent()
        {
        }

        public GUIContent(string text)
        {
            this.text = text;
        }
    }

    public sealed class GUIStyleState
    {
        public Color textColor = Color.black;
    }

    public sealed class GUIStyle
    {
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public TextClipping clipping;
        public bool wordWrap;
        public RectOffset padding = new RectOffset();
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            clipping = other.clipping;
            wordWrap = other.wordWrap;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        /// <summary>An estimate without glyphs: 0.55 of the font size per character wide, 1.2 of it high, plus padding.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            float size = fontSize > 0 ? fontSize : 13f;
            int length = content?.text?.Length ?? 0;
            return new Vector2(length * size * .55f + padding.horizontal, size * 1.2f + padding.vertical);
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new GUIStyle { normal = new GUIStyleState { textColor = new Color(.9f, .9f, .9f) }, wordWrap = true, padding = new RectOffset(3, 3, 3, 3) };
    }

    public static class GUI
    {
        private static readonly Stack<Vector2> ScrollOffsets = new Stack<Vector2>();
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }
        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>Each OnGUI call starts with the identity matrix, white colour, depth 0 and no scroll view.</summary>
        internal static void ResetState()
        {
            matrix = Matrix4x4.identity;
            color = Color.white;
            depth = 0;
            ScrollOffsets.Clear();
        }

        private static Vector2 Offset => ScrollOffsets.Count > 0 ? ScrollOffsets.Peek() : Vector2.zero;

        /// <summary>A screen position seen from the current GUI space (inverse matrix, then scroll views).</summary>
        internal static Vector2 ToGuiSpace(Vector2 screen) => (Vector2)matrix.inverse.MultiplyPoint3x4(screen) - Offset;

        private static Rect ToScreen(Rect r)
        {
            Vector2 o = Offset;
            Vector3 a = matrix.MultiplyPoint3x4(new Vector3(r.x + o.x, r.y + o.y)), b = matrix.MultiplyPoint3x4(new Vector3(r.xMax + o.x, r.yMax + o.y));
            Vector2 min = Vector2.Min(a, b), max = Vector2.Max(a, b);
            return new Rect(min.x, min.y, max.x - min.x, max.y - min.y);
        }

        private static void Record(Drawn d)
        {
            if (Event.current != null && Event.current.type == EventType.Repaint) Host.Drawn.Add(d);
        }

        public static void Label(Rect position, string text) => Label(position, new GUIContent(text), skin.label);
        public static void Label(Rect position, string text, GUIStyle style) => Label(position, new GUIContent(text), style);

        public static void Label(Rect position, GUIContent content, GUIStyle style) =>
            Record(new Drawn { Text = content?.text ?? "", Rect = ToScreen(position), Color = color * style.normal.textColor });

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true);

        /// <summary>ScaleToFit records the largest rect of the texture's aspect centred inside position.</summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
            if (image == null) return;
            // ScaleAndCrop is recorded like StretchToFill over the whole position, and alphaBlend
            // is ignored; Unity crops the texture to fill position while keeping its aspect.
            Rect r = position;
            if (scaleMode == ScaleMode.ScaleToFit && image.width > 0 && image.height > 0 && position.height != 0f)
            {
                float aspect = (float)image.width / image.height;
                if (position.width / position.height > aspect)
                {
                    float w = position.height * aspect;
                    r = new Rect(position.x + (position.width - w) * .5f, position.y, w, position.height);
                }
                else
                {
                    float h = position.width / aspect;
                    r = new Rect(position.x, position.y + (position.height - h) * .5f, position.width, h);
                }
            }
            Record(new Drawn { Texture = image.name, Image = image, Rect = ToScreen(r), Color = color });
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords)
        {
            if (image == null) return;
            // texCoords is ignored and the whole texture is recorded over position, while Unity
            // draws only the part of the texture that texCoords selects.
            Record(new Drawn { Texture = image.name, Image = image, Rect = ToScreen(position), Color = color });
        }

        /// <summary>
        /// Content drawn until EndScrollView is shifted by the view's position minus the (clamped) scroll position.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            // There are no scrollbars, clipping or input here: Unity clips the content to position
            // and moves the view with drags, the wheel and its scrollbars, returning the changed
            // scroll position.
            scrollPosition = new Vector2(Mathf.Clamp(scrollPosition.x, 0f, Mathf.Max(0f, viewRect.width - position.width)),
                Mathf.Clamp(scrollPosition.y, 0f, Mathf.Max(0f, viewRect.height - position.height)));
            ScrollOffsets.Push(Offset + position.position - viewRect.position - scrollPosition);
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            if (ScrollOffsets.Count > 0) ScrollOffsets.Pop();
        }
    }
}
