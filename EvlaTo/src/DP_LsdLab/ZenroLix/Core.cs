/*
 * Exposes the pack's shared pickup prompt, logger, and view and rotate keys, each read from
 * elsewhere.
 */
using MelonLoader;
using UnityEngine;

namespace DP_LsdLab.ZenroLix;

internal static class Core
{
    internal const string PickupLabel = "Hold Right Click";

    public static MelonLogger.Instance Log => Kit.Log;

    public static KeyCode ViewKey => DP_LsdLab.ElleFen.FortifyApi.UseKey;

    public static KeyCode RotateKey => Kit.RotateKey;
}
