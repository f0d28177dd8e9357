// Stand-in for TextMesh Pro (the Il2CppTMPro namespace): a text graphic that keeps its text, sizes,
// alignment, wrapping and font asset; no mesh is built and nothing is drawn.
using UnityEngine;

namespace Il2CppTMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028 }
    [System.Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }

    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public FontStyles fontStyle { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        /// <summary>The older switch for the same wrapping.</summary>
        public bool enableWordWrapping { get => textWrappingMode != TextWrappingModes.NoWrap; set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        public TMP_FontAsset font { get; set; }
        public void ForceMeshUpdate() { }
    }

    public sealed class TMP_FontAsset : Object
    {
        /// <summary>The font file the asset was made from.</summary>
        public Font sourceFontFile { get; set; }
    }

    /// <summary>Text in the world, on its own RectTransform.</summary>
    public class TextMeshPro : TMP_Text
    {
    }
}
