// Stand-in for S1API's icon renderer (S1API.Rendering): nothing is rendered, so an icon comes back
// as a blank picture of the size asked for.
using UnityEngine;

namespace S1API.Rendering
{
    public static class IconFactory
    {
        public static Sprite GenerateIconSprite(Transform model, int size, bool transparent, bool autoFrame, float padding)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        }
    }
}
