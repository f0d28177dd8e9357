using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppSteamworks;
using ModTests;
using UnityEngine;
using Xunit;

namespace Look.Tests
{
    /// <summary>What IMGUI paints, seen from postfixes on GUIStyle.Draw and GUI.Label.</summary>
    static class Paint
    {
        public static readonly List<(GUIStyle Style, Rect At, Color Color)> Drawn = new();
        static bool _on;

        public static void Watch()
        {
            Drawn.Clear();
            if (_on) return;
            _on = true;
            var h = new Harmony("Look.Tests.Paint");
            h.Patch(AccessTools.Method(typeof(GUIStyle), "Draw", new[] { typeof(Rect), typeof(bool), typeof(bool), typeof(bool), typeof(bool) }),
                postfix: new HarmonyMethod(typeof(Paint), nameof(DrawPost)));
            h.Patch(AccessTools.Method(typeof(GUI), "Label", new[] { typeof(Rect), typeof(string), typeof(GUIStyle) }),
                postfix: new HarmonyMethod(typeof(Paint), nameof(LabelPost)));
        }

        static void DrawPost(GUIStyle __instance, Rect position) => Drawn.Add((__instance, position, GUI.color));
        static void LabelPost(Rect position, GUIStyle style) => Drawn.Add((style, position, GUI.color));
    }

    /// <summary>Look's jobs on the Treehouse Hideout, started beside it: its Ui, FortifyApi and Shared.</summary>
    [Collection("Look")]
    public sealed class SuiteLookTests
    {
        readonly LookHost _h;
        public SuiteLookTests(LookHost h) { _h = h; }

        static readonly Type Ui = Tree("ElleFen.Ui"), Api = Tree("ElleFen.FortifyApi"), Shared = Tree("ElleFen.Shared");
        static Type Tree(string name) => typeof(TreehouseHideout.TreeCore).Assembly.GetType(name, true);
        static object Call(Type t, string name, params object[] args) =>
            t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(null, args);

        static bool Rounded((GUIStyle Style, Rect At, Color Color) d) => d.Style.border.left == 11;

        // Job 2 with the rounding rule: the Treehouse's own panels and buttons paint rounded in the
        // game's colours; a button too small to round keeps its own flat look.
        [Fact]
        public void SuiteUiPaintsRoundedInTheGamesColours()
        {
            Paint.Watch();
            Call(Ui, "Fill", new Rect(100, 100, 400, 300), new Color(0.1f, 0.1f, 0.1f, 0.9f));
            var p = Assert.Single(Paint.Drawn);
            Assert.True(Rounded(p));
            Assert.Equal(0.1353f, p.Color.r, 3);
            Assert.Equal(0.92f, p.Color.a, 3);

            Paint.Watch();
            Call(Ui, "Fill", new Rect(100, 100, 20, 300), new Color(0.1f, 0.1f, 0.1f, 0.9f));
            Assert.False(Rounded(Assert.Single(Paint.Drawn)));

            Paint.Watch();
            Assert.False((bool)Call(Ui, "Button", new Rect(100, 100, 200, 40), "Climb up", true, false, 17));
            Assert.Equal(new Color(0.30f, 0.30f, 0.30f, 1f), Assert.Single(Paint.Drawn, Rounded).Color);
            Paint.Watch();
            Call(Ui, "Button", new Rect(100, 100, 200, 40), "Build", true, true, 17);
            Assert.Equal(new Color(0.18f, 0.5f, 0.78f, 1f), Assert.Single(Paint.Drawn, Rounded).Color);
            Paint.Watch();
            Call(Ui, "Button", new Rect(100, 100, 200, 40), "Sold out", false, false, 17);
            Assert.Equal(new Color(0.18f, 0.18f, 0.18f, 0.85f), Assert.Single(Paint.Drawn, Rounded).Color);

            Paint.Watch();
            Call(Ui, "Button", new Rect(100, 100, 24, 16), "x", true, false, 12);
            Assert.DoesNotContain(Paint.Drawn, Rounded);
            Assert.True(Paint.Drawn.Count >= 5);                    // its own fill, frame strips and label
        }

        // Job 4: the Treehouse's hints ride the game's prompt, a keyed line as a prompt to act and any
        // other as a label; its own hint box is drawn only where there is no player camera.
        [Fact]
        public void HintsRideTheGamesPrompt()
        {
            _h.Host.LoadSave();
            Paint.Watch();
            Call(Api, "Hint", "[E] Climb the ladder");
            var io = UnityEngine.Object.FindObjectOfType<InteractableObject>();
            Assert.Equal("[E] Climb the ladder", io.message);
            Assert.Equal(InteractableObject.EInteractableState.Default, io.interactionState);
            Assert.Same(PlayerSingleton<PlayerCamera>.Instance.transform, io.transform.parent);
            Call(Api, "Hint", "Too far from the treehouse");
            Assert.Equal("Too far from the treehouse", io.message);
            Assert.Equal(InteractableObject.EInteractableState.Label, io.interactionState);
            Assert.Empty(Paint.Drawn);

            _h.Host.LeaveScene();                                   // no player camera: the mod's own box
            Paint.Watch();
            Call(Api, "Hint", "Too far from the treehouse");
            Assert.NotEmpty(Paint.Drawn);
            _h.Host.LoadSave();
        }

        // Job 6: the co-op fix on the Treehouse's own Shared: a lobby counts with someone else in it,
        // a guest reads the host's data, and Shared's update runs only where this machine owns the lobby.
        [Fact]
        public void CoopFixOnTheSuitesShared()
        {
            try
            {
                _h.Host.EnterLobby(1, true, 77, 1, 1, 2);
                var args = new object[] { default(CSteamID) };
                Assert.True((bool)Shared.GetMethod("InLobby").Invoke(null, args));
                Assert.Equal(77ul, ((CSteamID)args[0]).m_SteamID);
                Call(Shared, "Set", "tree_lot", "built");
                _h.Host.Frames(1);
                Assert.Equal("built", SteamMatchmaking.GetLobbyMemberData(new CSteamID(77), new CSteamID(1), "tree_lot"));
                Assert.True(Play.Logged("Co-op: sharing mod state with 1 other player(s) in the lobby."));
            }
            finally { _h.Host.LeaveLobby(); }
        }
    }
}
