using MelonLoader;
using UnityEngine;

namespace EvlaTo.ZenroLix
{
    // Shared by everything: where the logs go, the two keys (view / rotate)
    internal static class Core
    {
        // Label text for picking things up
        internal const string PickupLabel = "Hold Right Click";

        public static MelonLogger.Instance Log => Kit.Log;

        /// <summary>
        /// Viewing shares FortifyApi's use key; rotating uses Kit's key.
        /// </summary>
        public static KeyCode ViewKey => ElleFen.FortifyApi.UseKey;
        public static KeyCode RotateKey => Kit.RotateKey;
    }
}
