// Stand-in for TextMeshPro (TMPro): font assets and text components as property holders; no
// text is shaped or drawn.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1
    }

    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        MidlineLeft = 513,
        Center = 514
    }

    public enum TextOverflowModes
    {
        Overflow = 0
    }

    public enum TextWrappingModes
    {
        NoWrap = 0,
        Normal = 1
    }

    public class TMP_FontAsset : ScriptableObject
    {
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        /// <summary>
        /// Setting text only stores the string, whereas TextMeshPro would also rebuild the text
        /// mesh and layout.
        /// </summary>
        public string text { get; set; } = string.Empty;

        public TMP_FontAsset font { get; set; }

        public Material fontMaterial { get; set; }

        public float fontSize { get; set; } = 36f;

        public bool enableAutoSizing { get; set; }

        public FontStyles fontStyle { get; set; } = FontStyles.Normal;

        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;

        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;

        public Vector4 margin { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
