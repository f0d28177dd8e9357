// Stand-in for Unity's UI package (UnityEngine.UI): graphics keep their colour, sprite and font;
// nothing is laid out or drawn.
namespace UnityEngine
{
    public sealed class Sprite : Object
    {
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public class Text : Graphic
    {
        public Font font { get; set; }
    }

    public class Button : MonoBehaviour
    {
    }
}
