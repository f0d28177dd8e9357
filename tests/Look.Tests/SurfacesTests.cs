/*
 * Checks the panel recolouring on UI Image components created in a loaded save. Panel builds a
 * flat panel with a given size and colour, optionally with a sprite. Near compares colours to
 * three decimal places because the recoloured values are computed floats. The single test times
 * the first scan against the seconds after the save loads and checks that a recoloured panel is
 * left alone afterwards.
 */
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Look.Tests
{
    [Collection("Look")]
    public sealed class SurfacesTests
    {
        readonly LookHost _h;
        public SurfacesTests(LookHost h) { _h = h; }

        static Image Panel(float w, float h, Color c, bool sprite = false)
        {
            var go = new GameObject("panel");
            go.AddComponent<RectTransform>().sizeDelta = new Vector2(w, h);
            var img = go.AddComponent<Image>();
            img.color = c;
            // Any sprite marks the panel as artwork, which keeps its colour.
            if (sprite) img.sprite = new Sprite();
            return img;
        }

        static void Near(Color want, Color got)
        {
            // Precision 3 rounds both values to three decimal places before comparing.
            Assert.Equal(want.r, got.r, 3);
            Assert.Equal(want.g, got.g, 3);
            Assert.Equal(want.b, got.b, 3);
            Assert.Equal(want.a, got.a, 3);
        }

        // Job 7 with the panel colour rule: from 5 s after "Main" loads, large flat dark near-grey
        // panels take the game's panel colour once; small, tinted, bright, see-through and sprite
        // panels keep theirs.
        [Fact]
        public void FlatDarkPanelsTakeTheGamesPanelColourOnce()
        {
            var grey = new Color(0.1f, 0.1f, 0.1f, 0.9f);
            _h.Host.LoadSave();
            var dark = Panel(400, 300, grey);
            // Black at exactly 120 × 44 is recoloured, so those are the minimum sizes: small is 1
            // px narrower and low 1 px shorter.
            var black = Panel(120, 44, new Color(0f, 0f, 0f, 1f));
            var small = Panel(119, 300, grey);
            var low = Panel(400, 43, grey);
            // Each of these fails one other test: tinted has green below red and blue, bright sits
            // at 0.2, and faint has alpha 0.6.
            var tinted = Panel(400, 300, new Color(0.1f, 0.04f, 0.1f, 0.9f));
            var bright = Panel(400, 300, new Color(0.2f, 0.2f, 0.2f, 1f));
            var faint = Panel(400, 300, new Color(0.1f, 0.1f, 0.1f, 0.6f));
            var art = Panel(400, 300, grey, sprite: true);

            _h.Host.Frames(8, 0.5f);                            // 4 s: not yet
            Assert.Equal(grey, dark.color);
            _h.Host.Frames(4, 0.5f);                            // 6 s
            Near(new Color(0.1353f, 0.1403f, 0.1453f, 0.92f), dark.color);
            // Black is recoloured too, to its own opaque target rather than the grey panel colour.
            Near(new Color(0.10f, 0.105f, 0.11f, 1f), black.color);
            foreach (var kept in new[] { small, low, art })
                Assert.Equal(grey, kept.color);
            Assert.Equal(new Color(0.1f, 0.04f, 0.1f, 0.9f), tinted.color);
            Assert.Equal(new Color(0.2f, 0.2f, 0.2f, 1f), bright.color);
            Assert.Equal(new Color(0.1f, 0.1f, 0.1f, 0.6f), faint.color);

            var was = dark.color;
            _h.Host.Frames(20, 0.5f);                           // later scans leave it as it is
            Assert.Equal(was, dark.color);
        }
    }
}
