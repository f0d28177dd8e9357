// Stand-in for TextMesh Pro (Il2CppTMPro): text components and font assets keep what is set on them;
// nothing is drawn.
using UnityEngine;

namespace Il2CppTMPro
{
    public sealed class TMP_FontAsset : Object
    {
        /// <summary>The font file the asset was made from.</summary>
        public Font sourceFontFile { get; set; }
    }

    public class TMP_Text : MonoBehaviour
    {
        public TMP_FontAsset font { get; set; }
    }
}
