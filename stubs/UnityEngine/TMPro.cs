// Stand-in for TextMesh Pro (the Il2CppTMPro namespace): a text graphic that keeps its text, sizes,
// wrapping and font asset; nothing is drawn.
namespace Il2CppTMPro
{
    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TMP_FontAsset font { get; set; }
    }

    public sealed class TMP_FontAsset : UnityEngine.Object
    {
        /// <summary>The font file the asset was made from.</summary>
        public UnityEngine.Font sourceFontFile { get; set; }
    }
}
