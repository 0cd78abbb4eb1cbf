// Stand-in for Unity's immediate-mode GUI (IMGUIModule): styles and skins are property holders,
// draw calls draw nothing but record the text of the current frame in GUI.DrawnText.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FontStyle
    {
        Normal = 0,
        Bold = 1
    }

    public sealed class RectOffset
    {
        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int left { get; set; }

        public int right { get; set; }

        public int top { get; set; }

        public int bottom { get; set; }
    }

    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }

        public Color textColor { get; set; } = Color.black;
    }

    public sealed class GUIStyle
    {
        public GUIStyle()
        {
        }

        // Copies every setting; the state and offsets are copied too, not shared.
        public GUIStyle(GUIStyle other)
        {
            if (other == null)
            {
                return;
            }
            normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
            border = CopyOffset(other.border);
            margin = CopyOffset(other.margin);
            padding = CopyOffset(other.padding);
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            richText = other.richText;
        }

        public GUIStyleState normal { get; set; } = new GUIStyleState();

        public RectOffset border { get; set; } = new RectOffset();

        public RectOffset margin { get; set; } = new RectOffset();

        public RectOffset padding { get; set; } = new RectOffset();

        public int fontSize { get; set; }

        public FontStyle fontStyle { get; set; }

        public bool richText { get; set; }

        private static RectOffset CopyOffset(RectOffset offset)
        {
            return offset == null ? new RectOffset() : new RectOffset(offset.left, offset.right, offset.top, offset.bottom);
        }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle box { get; set; } = new GUIStyle();

        public GUIStyle label { get; set; } = new GUIStyle();
    }

    public sealed class GUILayoutOption
    {
        private GUILayoutOption()
        {
        }
    }

    public class GUI
    {
        private static GUISkin s_skin;
        private static int s_drawnFrame = -1;

        // Host-facing: the text of every label drawn in frame DrawnTextFrame, in draw order.
        public static List<string> DrawnText { get; } = new List<string>();

        // Host-facing: the Time.frameCount of the last draw call (-1 before any).
        public static int DrawnTextFrame => s_drawnFrame;

        // A default skin is made on first use; setting null brings the default back.
        public static GUISkin skin
        {
            get
            {
                if (s_skin == null)
                {
                    s_skin = CreateDefaultSkin();
                }
                return s_skin;
            }
            set => s_skin = value;
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            RecordText(text);
        }

        public static void DrawTexture(Rect position, Texture image)
        {
            BeginDraw();
        }

        internal static void RecordText(string text)
        {
            BeginDraw();
            DrawnText.Add(text ?? string.Empty);
        }

        // Starts a new record when the frame has moved on since the last draw.
        private static void BeginDraw()
        {
            int frame = Time.frameCount;
            if (frame != s_drawnFrame)
            {
                DrawnText.Clear();
                s_drawnFrame = frame;
            }
        }

        private static GUISkin CreateDefaultSkin()
        {
            GUISkin defaultSkin = ScriptableObject.CreateInstance<GUISkin>();
            defaultSkin.name = "DefaultSkin";
            defaultSkin.label.normal.textColor = Color.white;
            defaultSkin.box.normal.textColor = Color.white;
            return defaultSkin;
        }
    }

    public class GUILayout
    {
        // Host-facing: how many areas are open (BeginArea without EndArea yet).
        public static int OpenAreas { get; private set; }

        public static void BeginArea(Rect screenRect)
        {
            OpenAreas++;
        }

        public static void EndArea()
        {
            if (OpenAreas > 0)
            {
                OpenAreas--;
            }
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.RecordText(text);
        }
    }
}
