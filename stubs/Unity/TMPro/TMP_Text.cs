// Stands in for TMPro.TMP_Text and TextWrappingModes: a text element that keeps its text and style.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextWrappingModes { NoWrap, Normal }

    public class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool enableAutoSizing { get; set; }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public FontStyles fontStyle { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool richText { get; set; } = true;
        public Color32 outlineColor { get; set; }
        public float outlineWidth { get; set; }
        public Vector4 margin { get; set; }

        // No font is laid out here: the size is estimated from the character count and the font size.
        public Vector2 GetPreferredValues(string text)
        {
            var lines = (text ?? "").Split('\n');
            int longest = 0;
            foreach (var line in lines) longest = System.Math.Max(longest, line.Length);
            return new Vector2(longest * fontSize * 0.5f, lines.Length * fontSize);
        }
    }
}
