/*
 * Checks, on the shared host, how the game's font spreads. The font comes from the text input
 * screen. It reaches IMGUI's skin at once, but it replaces default-looking fonts on UI texts only
 * in timed passes. The test makes TMP texts with LiberationSans, a chosen font or no font, plus
 * legacy labels with Arial or their own font. It then steps frames of 0.5 s each and checks which
 * fonts were swapped.
 */
using Il2CppScheduleOne.UI;
using Il2CppTMPro;
using UnityEngine;
using Xunit;

namespace Look.Tests
{
    /// <summary>
    /// Runs in the "Look" collection, so it shares one host with the other test classes.
    /// </summary>
    [Collection("Look")]
    public sealed class FontTests
    {
        readonly LookHost _h;
        public FontTests(LookHost h) { _h = h; }

        static TMP_Text Tmp(TMP_FontAsset font)
        {
            var t = new GameObject("mod text").AddComponent<TMP_Text>();
            t.font = font;
            return t;
        }

        /// <summary>
        /// Only the name is set, since the checks compare these fonts by name.
        /// </summary>
        static TMP_FontAsset Asset(string name) => new TMP_FontAsset { name = name };

        // Job 3 and its schedule: the game's font (from its text input screen) goes to IMGUI at
        // once, and to default-looking UI texts in three passes about 25, 85 and 325 s after "Main".
        [Fact]
        public void GameFontReachesImguiAndDefaultTextsInThreePasses()
        {
            _h.Host.LoadSave();
            // Passing true also finds inactive objects, so the screen is found while hidden.
            var game = Object.FindObjectOfType<TextInputScreen>(true).GetComponentInChildren<TMP_Text>(true).font;
            // This legacy Font is what IMGUI and the legacy labels should receive.
            var legacy = game.sourceFontFile;
            var liberation = Tmp(Asset("LiberationSans SDF"));
            var chosen = Tmp(Asset("Bangers SDF"));
            var none = Tmp(null);
            var arial = new GameObject("mod label").AddComponent<UnityEngine.UI.Text>();
            arial.font = new Font { name = "Arial" };
            var own = new GameObject("mod label").AddComponent<UnityEngine.UI.Text>();
            own.font = new Font { name = "Bangers" };

            // Elapsed time is frames times 0.5 s: 8 frames = 4 s, 40 more = 24 s.
            _h.Host.Frames(8, 0.5f);                            // 4 s
            Assert.Same(legacy, GUI.skin.font);
            _h.Host.Frames(40, 0.5f);                           // 24 s: no pass yet
            Assert.Equal("LiberationSans SDF", liberation.font.name);
            _h.Host.Frames(4, 0.5f);                            // 26 s: the first pass
            Assert.Same(game, liberation.font);
            Assert.Same(game, none.font);
            Assert.Same(legacy, arial.font);
            // A non-default TMP font is left as it was.
            Assert.Equal("Bangers SDF", chosen.font.name);
            Assert.Equal("Bangers", own.font.name);

            // This text is made after the first pass, so only the second pass can change it.
            var second = Tmp(Asset("LiberationSans SDF"));
            _h.Host.Frames(110, 0.5f);                          // 81 s
            Assert.NotSame(game, second.font);
            _h.Host.Frames(10, 0.5f);                           // 86 s: the second pass
            Assert.Same(game, second.font);

            var third = Tmp(Asset("LiberationSans SDF"));
            _h.Host.Frames(474, 0.5f);                          // 323 s
            Assert.NotSame(game, third.font);
            _h.Host.Frames(6, 0.5f);                            // 326 s: the third and last pass
            Assert.Same(game, third.font);

            var late = Tmp(Asset("LiberationSans SDF"));
            // 1000 frames is 500 s past the third pass, and no further pass replaces the font.
            _h.Host.Frames(1000, 0.5f);
            Assert.NotSame(game, late.font);
        }
    }
}
