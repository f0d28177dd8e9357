using CysaRia;
using Xunit;

namespace Look.Tests
{
    [Collection("Look")]
    public sealed class HudStackTests
    {
        readonly LookHost _h;
        public HudStackTests(LookHost h) { _h = h; }

        // HUD placement: a fresh claim of a lower order pushes a widget down below it, 10 px apart
        // at 1080 rows; equal or higher orders, the widget's own claim and claims older than three
        // frames don't.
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
