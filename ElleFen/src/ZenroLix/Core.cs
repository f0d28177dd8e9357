/*
 * Gathers the pickup prompt text, the logger and the key bindings under one name.
 */
using UnityEngine;

namespace ZenroLix
{
    internal static class Core
    {
        internal const string PickupLabel = "Hold Right Click";

        public static MelonLoader.MelonLogger.Instance Log => Kit.Log;
        public static KeyCode ViewKey => ElleFen.FortifyApi.UseKey;
        public static KeyCode RotateKey => Kit.RotateKey;
    }
}
