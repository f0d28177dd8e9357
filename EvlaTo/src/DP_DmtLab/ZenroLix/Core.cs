/*
 * Pass-through label, logger and key bindings from Kit and FortifyApi.
 */
namespace DP_DmtLab.ZenroLix;

internal static class Core
{
    internal const string PickupLabel = "Hold Right Click";
    public static MelonLogger.Instance Log => Kit.Log;

    public static KeyCode ViewKey => FortifyApi.UseKey;
    public static KeyCode RotateKey => Kit.RotateKey;
}
