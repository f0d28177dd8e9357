using CysaRia;
using UnityEngine;
using Xunit;

namespace Look.Tests
{
    [Collection("Look")]
    public sealed class HudStackTests
    {
        readonly LookHost _h;
        public HudStackTests(LookHost h) { _h = h; }

        // Job 5: the Batting Cage's own leaderboard, drawn where the cage puts it (top right, 18 px
        // down), paints below NetWorth's fresh claim, 10 px apart, and claims its place in turn.
        [Fact]
        public void BattingCageBoardStacksBelowTheTopRightPieces()
        {
            _h.Host.Frames(20);                                 // the cage's board has this player's row
            HudStack.Here("networth", HudStack.NetWorth, 70, 132);
            Paint.Watch();
            typeof(BattingCage.CageCore).Assembly.GetType("BattingCage.Board", true).GetMethod("DrawBoard")
                .Invoke(null, new object[] { new Rect(1590, 18, 310, 0), 1f });
            var box = Paint.Drawn[0].At;
            Assert.Equal(new Rect(1590, 212, 310, 90), box);
            Assert.Equal(422f, HudStack.Top("laps", HudStack.Laps, 18));
        }

        // HUD placement: equal or higher orders, the widget's own claim and claims older than three
        // frames don't push a widget down.
        [Fact]
        public void LowerOrdersPushDownUntilTheirClaimGoesStale()
        {
            _h.Host.Frames(5);
            HudStack.Here("t_networth", HudStack.NetWorth, 70, 132);
            HudStack.Here("t_laps", HudStack.Laps, 0, 900);
            HudStack.Here("t_board", HudStack.Board, 300, 200);
            Assert.Equal(212f, HudStack.Top("t_minimap", HudStack.Minimap, 78));
            Assert.Equal(72f, HudStack.Top("t_other_networth", HudStack.NetWorth, 72));
            Assert.Equal(510f, HudStack.Top("t_under_board", HudStack.Board + 5, 0));
            Assert.Equal(212f, HudStack.Top("t_board", HudStack.Board + 5, 0));

            _h.Host.Frames(3);
            Assert.Equal(212f, HudStack.Top("t_minimap", HudStack.Minimap, 78));
            _h.Host.Frames(1);
            Assert.Equal(78f, HudStack.Top("t_minimap", HudStack.Minimap, 78));
        }
    }
}
