/*
 * Runs the Accessibility Pack end to end in a test host and checks its main features: the phone
 * app's setting rows, on-screen text scaling, the colour filter's volume, the sound cues and their
 * generated clips, the police arrow and tap-to-sprint. Game is the xUnit collection fixture shared
 * by every test class in the "Accessibility" collection. Its constructor starts the host once and
 * loads a save. Each test calls Reload first, so that the mod's static settings start off and cue
 * timing starts fresh. Tests then drive the game through the host's frames, taps and presses, and
 * read back components found in the scene.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.UI.Phone;
using Il2CppTMPro;
using MelonHost;
using ModTests;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using Xunit;

namespace AccessibilityPack.Tests
{
    /// <summary>Accessibility Pack started once by the host, as MelonLoader starts it, with a save loaded.</summary>
    public sealed class Game
    {
        public readonly Host Host;

        public Game()
        {
            Host = Play.Start(Play.Root("access"), typeof(AccessMod).Assembly);
            Reload();
        }

        /// <summary>Loads the save again (settings off) and waits out the quiet after a load and every cue's gap.</summary>
        public void Reload()
        {
            Host.LeaveScene();
            // Settings are reset between leaving and loading, so the new scene loads with scale 1,
            // filter 0 and every switch off.
            AccessMod.TextScale.Value = 1f; AccessMod.Filter.Value = 0;
            AccessMod.Cues.Value = AccessMod.PoliceArrow.Value = AccessMod.TapSprint.Value = false;
            Host.LoadSave();
            // One frame of 21 s is the whole wait. A shorter step could leave a test inside the
            // quiet or a cue's gap and lower its counts.
            Host.Frames(1, 21f);
        }

        /// <summary>Cues played so far by kind: deal, wait, police, text.</summary>
        public static int[] Cues()
        {
            // If DevInfo doesn't match this pattern, each group's Value is empty and int.Parse
            // throws FormatException.
            var m = Regex.Match(Cue.DevInfo(), @"deal (\d+) wait (\d+) police (\d+) text (\d+)");
            return Enumerable.Range(1, 4).Select(i => int.Parse(m.Groups[i].Value)).ToArray();
        }

        /// <summary>A text widget on a new canvas, or on the given one.</summary>
        public static T Screen<T>(string name, RenderMode mode = RenderMode.ScreenSpaceOverlay, Canvas canvas = null) where T : Component
        {
            // A new canvas is made per widget, with the given render mode. When a canvas is
            // passed, the widgets share it and mode is ignored.
            if (canvas == null) { canvas = new GameObject("Canvas").AddComponent<Canvas>(); canvas.renderMode = mode; }
            var go = new GameObject(name);
            go.transform.SetParent(canvas.transform, false);
            return go.AddComponent<T>();
        }

        public static PoliceOfficer Officer(Vector3 at)
        {
            var o = new GameObject("Officer").AddComponent<PoliceOfficer>();
            o.transform.position = at;
            return o;
        }
    }

    /// <summary>
    /// Every test in this collection shares one Game and none run in parallel, which matters
    /// because the mod's settings are static.
    /// </summary>
    [CollectionDefinition("Accessibility")]
    public sealed class AccessibilityCollection : ICollectionFixture<Game> { }

    [Collection("Accessibility")]
    public sealed class AccessibilityPackTests
    {
        readonly Game g;
        public AccessibilityPackTests(Game game) { g = game; }

        [Fact]
        public void AppRowsChangeEachSettingAndSaveIt()
        {
            g.Reload();
            // Looks the button list up on each call, so a row is read as it is after any click.
            Button Row(int i) => GameObject.Find("App_EldeLio_Accessibility").GetComponentsInChildren<Button>()[i];
            Assert.Equal("100%", Row(0).GetComponentInChildren<Text>().text);
            // Read before clicking: the five clicks together must play exactly one cue.
            int played = Cue.Played;

            // One click on each row moves scale 1→1.15 and the filter 0→1 (shown as "Protan"), and
            // switches all three toggles on. The values must also reach MelonPreferences.cfg in
            // the user data folder.
            for (int i = 0; i < 5; i++) Row(i).onClick.Invoke();
            Assert.Equal(1.15f, AccessMod.TextScale.Value);
            Assert.Equal(1, AccessMod.Filter.Value);
            Assert.True(AccessMod.Cues.Value && AccessMod.PoliceArrow.Value && AccessMod.TapSprint.Value);
            Assert.Equal(played + 1, Cue.Played);
            Assert.Equal(new[] { "115%", "Protan", "On", "On", "On" },
                Enumerable.Range(0, 5).Select(i => Row(i).GetComponentInChildren<Text>().text));
            var saved = File.ReadAllText(Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg"));
            Assert.Contains("TextScale = 1.15", saved);
            Assert.Contains("TapToSprint = true", saved);
        }

        [Fact]
        public void OnScreenTextIsScaledAndRestored()
        {
            g.Reload();
            var tmp = Game.Screen<TMP_Text>("Title"); tmp.fontSize = 20; tmp.text = "Hello there";
            var ui = Game.Screen<Text>("Hint"); ui.fontSize = 14;
            var sign = Game.Screen<TMP_Text>("Sign", RenderMode.WorldSpace); sign.fontSize = 20;

            // At 1.5 the screen-space TMP text goes 20→30 and the legacy Text goes 14→21. The
            // world-space sign stays 20.
            AccessMod.TextScale.Value = 1.5f;
            g.Host.Frames(1, 2f);
            Assert.Equal((30f, 21, 20f), (tmp.fontSize, ui.fontSize, sign.fontSize));
            AccessMod.TextScale.Value = 1f;
            g.Host.Frames(1, 2f);
            Assert.Equal((20f, 14), (tmp.fontSize, ui.fontSize));
        }

        [Fact]
        public void ColourFilterDrivesAGlobalVolume()
        {
            g.Reload();
            // Filter 1 must enable one global volume with an active channel mixer whose
            // greenOutRedIn is overridden at -25.5. It must also turn post-processing on for the
            // main camera.
            AccessMod.Filter.Value = 1;
            g.Host.Frames(1, 1.1f);
            var vol = UnityEngine.Object.FindObjectsOfType<Volume>().Single(v => v.name == "EldeLio_AccessFilter");
            var mixer = vol.sharedProfile.components.OfType<ChannelMixer>().Single();
            Assert.True(vol.enabled && vol.isGlobal && mixer.active);
            Assert.Equal((-25.5f, true), (mixer.greenOutRedIn.value, mixer.greenOutRedIn.overrideState));
            Assert.True(Camera.main.GetComponent<UniversalAdditionalCameraData>().renderPostProcessing);

            // Filter 4 swaps to colour adjustments at contrast 35 with the mixer inactive; filter
            // 0 disables the volume.
            AccessMod.Filter.Value = 4;
            g.Host.Frames(1, 1.1f);
            var adjust = vol.sharedProfile.components.OfType<ColorAdjustments>().Single();
            Assert.Equal((false, true, 35f), (mixer.active, adjust.active, adjust.contrast.value));

            AccessMod.Filter.Value = 0;
            g.Host.Frames(1, 1.1f);
            Assert.False(vol.enabled);
        }

        [Fact]
        public void SoundCuesPlayForDealsWaitingCustomersTextsAndPolice()
        {
            g.Reload();
            AccessMod.Cues.Value = true;
            var before = Game.Cues();
            var customer = new GameObject("Customer").AddComponent<Customer>();
            customer.ForceDealOffer();
            g.Host.Frames(1, 3f);
            customer.SetIsAwaitingDelivery(true);
            new MSGConversation().SendMessage(new Message { sender = Message.ESenderType.Other }, true);
            Game.Officer(new Vector3(0, 0, 20));
            g.Host.Frames(1, 0.5f);
            // Each of the four kinds (deal, wait, text, police at 20 m) must add exactly one cue.
            Assert.Equal(new[] { 1, 1, 1, 1 }, Game.Cues().Zip(before, (a, b) => a - b));

            var deal = UnityEngine.Object.FindObjectsOfType<AudioClip>().First(c => c.name == "ws_cue_Deal");
            var samples = new float[deal.samples];
            deal.GetData(samples, 0);
            // 17640 samples at 44100 Hz mono is 0.4 s. The peak must lie between 0.4 and 0.57, and
            // sample 6292 (5292 + 1000, about 0.143 s in) must be silent.
            Assert.Equal((17640, 1, 44100), (deal.samples, deal.channels, deal.frequency));
            Assert.InRange(samples.Max(Math.Abs), 0.4f, 0.57f);
            Assert.Equal(0f, samples[5292 + 1000]);
        }

        [Fact]
        public void PoliceArrowPointsAtTheNearestOfficerUntilThePhoneOpens()
        {
            g.Reload();
            AccessMod.PoliceArrow.Value = true;
            var officer = Game.Officer(new Vector3(10, 0, 0));
            g.Host.Frames(1, 0.5f);
            var canvas = GameObject.Find("EldeLio_AccessArrow");
            var arrow = canvas.transform.Find("Arrow");
            // For an officer 10 m along +x, the arrow sits right of centre by 18% of the screen
            // height: 960 + 194.4 = 1154.4 on a 1920×1080 screen, turned 270°.
            Assert.Equal(1920 / 2f + 1080 * 0.18f, arrow.position.x, 3);
            Assert.Equal(270f, arrow.localEulerAngles.z, 3);
            Assert.Equal("POLICE 10m", canvas.GetComponentInChildren<Text>().text);

            // An open phone hides the arrow canvas. With the phone closed and no officer left, it
            // stays hidden.
            PlayerSingleton<Phone>.Instance.IsOpen = true;
            g.Host.Frames(1);
            Assert.False(canvas.activeSelf);
            PlayerSingleton<Phone>.Instance.IsOpen = false;
            UnityEngine.Object.Destroy(officer.gameObject);
            g.Host.Frames(1, 0.5f);
            Assert.False(canvas.activeSelf);
        }

        [Fact]
        public void TapToSprintKeepsRunningUntilThePlayerStops()
        {
            g.Reload();
            AccessMod.TapSprint.Value = true;
            var pm = PlayerSingleton<PlayerMovement>.Instance;
            GameInput.MotionAxis = new Vector2(0, 1);
            g.Host.Tap(GameInput.ButtonCode.Sprint);
            g.Host.Frames(30);
            Assert.True(pm.ForceSprint);

            // A 0.5 s stop ends the latch, unlike the 0.2 s stop in AccessRulesTests that it holds
            // through. Moving again gives no sprint.
            GameInput.MotionAxis = Vector2.zero;
            g.Host.Frames(1, 0.5f);
            GameInput.MotionAxis = new Vector2(0, 1);
            g.Host.Frames(1);
            Assert.False(pm.ForceSprint);
            // MotionAxis is static and shared by every test, so it is put back to zero.
            GameInput.MotionAxis = Vector2.zero;
        }
    }
}
