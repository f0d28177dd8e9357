/*
 * Written from its one caller, Schedule2Game's S2Game.L: the log the property-kit code writes to. In this
 * build the kit runs inside the Treehouse Hideout, so it writes to that mod's log.
 */
namespace FirehouseRooftop
{
    internal static class RoofCore
    {
        internal static MelonLoader.MelonLogger.Instance Log => TreehouseHideout.TreeCore.Log;
    }
}
