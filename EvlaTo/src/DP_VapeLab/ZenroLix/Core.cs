using DP_VapeLab.ElleFen;
using MelonLoader;
using UnityEngine;

namespace DP_VapeLab.ZenroLix;

// Settings shared by the pack's parts.
internal static class Core
{
    // The prompt of this pack's own in-world buttons.
    internal const string PickupLabel = "Hold Right Click";
    /// <summary>
    /// Read from Kit on every access, so it always reflects Kit's current logger.
    /// </summary>
    public static MelonLogger.Instance Log => Kit.Log;
    // The shared use key.
    public static KeyCode ViewKey => FortifyApi.UseKey;
    public static KeyCode RotateKey => Kit.RotateKey;
}
