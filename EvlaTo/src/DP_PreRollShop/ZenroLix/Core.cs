using DP_PreRollShop.ElleFen;
using MelonLoader;
using UnityEngine;

namespace DP_PreRollShop.ZenroLix
{
    /// <summary>Shared shortcuts: the log, the view and rotate keys, the pickup prompt.</summary>
    internal static class Core
    {
        /// <summary>
        /// Read on each access, so these always follow the current values in Kit and FortifyApi.
        /// </summary>
        public static MelonLogger.Instance Log => Kit.Log;
        public static KeyCode ViewKey => FortifyApi.UseKey;
        public static KeyCode RotateKey => Kit.RotateKey;
        /// <summary>Prompt text shown for picking things up.</summary>
        internal const string PickupLabel = "Hold Right Click";
    }
}
