/*
 * Checks the finer rules of the Accessibility Pack through the shared Game fixture. It covers how
 * text scaling treats auto-size bounds, best-fit ranges, single-word labels, widgets resized while
 * scaled and a large crowd of widgets. It also covers when the tap-to-sprint latch holds or
 * releases, and how sound cues are spaced after a load and between repeats. Each test resets
 * through a reload, changes a setting and advances the host by frames with a chosen time step. It
 * then reads widget fields, PlayerMovement.ForceSprint, or the per-kind cue counts measured
 * against a snapshot taken before the actions.
 */
using System.Linq;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace AccessibilityPack.Tests
{
    [Collection("Accessibility")]
    public sealed class AccessRulesTests
    {
        readonly Game g;
        public AccessRulesTests(Game game) { g = game; }

        /// <summary>
        /// Subtracts each kind's earlier count from its current one, kept in the order deal, wait,
        /// police, text. For example, current {3, 1, 0, 2} against before {2, 1, 0, 1} gives {1, 0,
        /// 0, 1}.
        /// </summary>
        int[] Since(int[] before) => Game.Cues().Zip(before, (a, b) => a - b).ToArray();

        [Fact]
        public void TextSizeScalesAutoSizeBoundsBestFitAndOneWordWrapping()
        {
            g.Reload();
            var auto = Game.Screen<TMP_Text>("Score"); auto.enableAutoSizing = true; auto.fontSizeMin = 10; auto.fontSizeMax = 40; auto.fontSize = 25;
            var word = Game.Screen<TMP_Text>("Badge"); word.fontSize = 20; word.text = "NOTIFICATION";
            var words = Game.Screen<TMP_Text>("Line"); words.text = "Two words";
            var fit = Game.Screen<Text>("Fit"); fit.resizeTextForBestFit = true; fit.resizeTextMinSize = 10; fit.resizeTextMaxSize = 20;
            var own = Game.Screen<Text>("WSA_Label"); own.fontSize = 20;

            // At 1.5 the auto-size bounds go 10→15 and 40→60 while the auto-sized fontSize stays
            // 25. The one-word "NOTIFICATION" loses wrapping but "Two words" keeps it. The
            // best-fit range goes 10→15 and 20→30, and the WSA_Label widget stays at 20.
            AccessMod.TextScale.Value = 1.5f;
            g.Host.Frames(1, 2f);
            Assert.Equal((15f, 60f, 25f), (auto.fontSizeMin, auto.fontSizeMax, auto.fontSize));
            Assert.Equal((false, true), (word.enableWordWrapping, words.enableWordWrapping));
            Assert.Equal((15, 30, 20), (fit.resizeTextMinSize, fit.resizeTextMaxSize, own.fontSize));

            // Back at 1 every bound returns and the badge's size returns to its unscaled 20. Its
            // wrapping is also switched back on.
            AccessMod.TextScale.Value = 1f;
            g.Host.Frames(1, 2f);
            Assert.Equal((10f, 40f, 20f, true), (auto.fontSizeMin, auto.fontSizeMax, word.fontSize, word.enableWordWrapping));
            Assert.Equal((10, 20), (fit.resizeTextMinSize, fit.resizeTextMaxSize));
        }

        [Fact]
        public void AWidgetResizedWhileScaledKeepsItsNewSizeAndGetsItsWrappingBack()
        {
            g.Reload();
            var word = Game.Screen<TMP_Text>("Badge"); word.fontSize = 20; word.text = "NOTIFICATION";
            AccessMod.TextScale.Value = 1.2f;
            g.Host.Frames(1, 2f);
            // Resizing to 30 while the scale is 1.2 makes 30 the new base: the next frame shows 36
            // (30 × 1.2), and restoring gives 30 rather than the first 20.
            word.fontSize = 30;
            g.Host.Frames(1, 2f);
            Assert.Equal(36f, word.fontSize, 3);
            AccessMod.TextScale.Value = 1f;
            g.Host.Frames(1, 2f);
            Assert.Equal((30f, true), (word.fontSize, word.enableWordWrapping));
        }

        [Fact]
        public void TheCacheCapDoesNotScaleLiveTextTwice()
        {
            g.Reload();
            var live = Game.Screen<TMP_Text>("Live"); live.fontSize = 20;
            // Adds 6001 widgets on the live text's canvas. After they are destroyed the live
            // widget must read 24 (20 × 1.2), not 28.8 from a second pass, and must return to
            // exactly 20.
            var crowd = Enumerable.Range(0, 6001).Select(i => Game.Screen<TMP_Text>("Crowd", canvas: live.canvas)).ToList();
            AccessMod.TextScale.Value = 1.2f;
            g.Host.Frames(1, 2f);
            foreach (var t in crowd) Object.Destroy(t.gameObject);
            g.Host.Frames(1, 2f);
            Assert.Equal(24f, live.fontSize, 3);
            AccessMod.TextScale.Value = 1f;
            g.Host.Frames(1, 2f);
            Assert.Equal(20f, live.fontSize);
        }

        [Fact]
        public void TapSprintLatchHoldsThroughShortStopsAndOnlyClearsItsOwnSprint()
        {
            g.Reload();
            AccessMod.TapSprint.Value = true;
            var pm = PlayerSingleton<PlayerMovement>.Instance;
            // Presses Sprint just before one frame when asked; the default step is 1/60 s.
            void Frame(float dt = 1f / 60f, bool press = false) { if (press) g.Host.Press(GameInput.ButtonCode.Sprint); g.Host.Frames(1, dt); }
            GameInput.MotionAxis = new Vector2(0, 1);
            Frame(press: true);
            GameInput.MotionAxis = Vector2.zero;
            // Stopping for 0.2 s turns ForceSprint off while still. Moving again, even sideways at
            // 0.3, brings it back without a press, so the latch held.
            Frame(0.2f);
            Assert.False(pm.ForceSprint);
            GameInput.MotionAxis = new Vector2(0.3f, 0);
            Frame();
            Assert.True(pm.ForceSprint);
            // A second tap while latched clears the sprint.
            Frame(press: true);
            Assert.False(pm.ForceSprint);

            // A press while typing must not latch.
            GameInput.IsTyping = true;
            Frame(press: true);
            GameInput.IsTyping = false;
            Assert.False(pm.ForceSprint);

            Frame(press: true);
            Assert.True(pm.ForceSprint);
            // Turning the setting off clears the mod's own latch. A ForceSprint set by other code
            // afterwards stays true.
            AccessMod.TapSprint.Value = false;
            Frame();
            Assert.False(pm.ForceSprint);
            pm.ForceSprint = true;
            Frame();
            Assert.True(pm.ForceSprint);
            // MotionAxis is static and shared by every test, so it is put back to zero.
            GameInput.MotionAxis = Vector2.zero;
        }

        [Fact]
        public void CuesWaitOutTheQuietAfterALoadAndTheirGap()
        {
            // Leaves and loads directly instead of calling Reload, so the cues below start inside
            // the quiet after the load rather than after its 21 s wait.
            g.Host.LeaveScene();
            AccessMod.Cues.Value = true;
            g.Host.LoadSave();
            var c = new GameObject("Customer").AddComponent<Customer>();
            var before = Game.Cues();
            c.ForceDealOffer();
            c.SetIsAwaitingDelivery(true);
            g.Host.Frames(1, 8.5f);
            c.SetIsAwaitingDelivery(true);
            c.ForceDealOffer();
            g.Host.Frames(1, 2f);
            c.ForceDealOffer();
            g.Host.Frames(1, 1.5f);
            c.ForceDealOffer();
            // Over about 12 s of frames, four deal offers and two delivery waits are expected to
            // give only two deal cues and no wait cue.
            Assert.Equal(new[] { 2, 0, 0, 0 }, Since(before));
        }

        [Fact]
        public void TextCuesSkipTheDealsThreadThePlayersOwnAndSilentMessages()
        {
            g.Reload();
            AccessMod.Cues.Value = true;
            var conv = new MSGConversation();
            void Text(Message.ESenderType from, bool notify = true) => conv.SendMessage(new Message { sender = from }, notify);
            var before = Game.Cues();
            new GameObject("Customer").AddComponent<Customer>().ForceDealOffer();
            g.Host.Frames(1, 2f);
            Text(Message.ESenderType.Other);
            g.Host.Frames(1, 1f);
            Text(Message.ESenderType.Player);
            Text(Message.ESenderType.Other, notify: false);
            Text(Message.ESenderType.Other);
            Text(Message.ESenderType.Other);
            // One deal offer, three texts from Other, one from the player and one sent without
            // notify are expected to give one deal cue and exactly one text cue.
            Assert.Equal(new[] { 1, 0, 0, 1 }, Since(before));
        }

        [Fact]
        public void PoliceToneWhenAnOfficerComesWithin25mAtMostEvery10s()
        {
            g.Reload();
            AccessMod.Cues.Value = true;
            var o = Game.Officer(new Vector3(0, 0, 28));
            var before = Game.Cues();
            void At(float z, float dt = 0.5f) { o.transform.position = new Vector3(0, 0, z); g.Host.Frames(1, dt); }
            // At 28 m nothing plays. The first move to 20 m plays one tone, and the later moves
            // back inside 25 m stay silent until the 10 s step. After it, the next approach plays
            // the second tone, for a police count of 2.
            At(28);
            At(20);
            At(20);
            At(28);
            At(20);
            At(28, 10f);
            At(20);
            Assert.Equal(new[] { 0, 0, 2, 0 }, Since(before));
            // The officer is destroyed so later tests in the shared scene don't see it.
            Object.Destroy(o.gameObject);
        }
    }
}
