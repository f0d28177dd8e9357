using System;
using System.Collections.Generic;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using UnityEngine;

namespace DP_PoppyLab.ZenroLix
{
    /// <summary>
    /// The placed items' shared settings and hooks, in one place. Events are
    /// multicast, errors logged so one subscriber cannot break the rest; custom
    /// behaviour goes through Use/CustomPlace; Busy defaults to false.
    /// </summary>
    internal static class Kit
    {
        public static MelonLogger.Instance Log;
        /// <summary>
        /// Defaults only. Host.Init overwrites Prefix, Title, ModelResourcePrefix and Log.
        /// </summary>
        public static string Prefix = "wk_";
        public static string ModelResourcePrefix = "ZenroLix.models.";
        public static string Title = "EldeLio";
        public static string SaveKey = "Items";
        public static string[] Stores = { "Dan's Hardware", "Handy Hank's Hardware" };
        /// <summary>
        /// The default of 1 leaves prices as they are.
        /// </summary>
        public static Func<float> PriceMultiplier = () => 1f;
        public static KeyCode RotateKey = KeyCode.R;
        public static KeyCode DevGiveKey = KeyCode.U;

        public static event Action<Placement.Placed> Created;     // new placed item
        public static event Action<Placement.Placed> Removed;     // placed item removed
        public static Func<Placement.Placed, bool> CanPickUp;
        /// <summary>
        /// Keys ignore case, so "Lamp" and "lamp" are the same entry.
        /// </summary>
        public static readonly Dictionary<string, UseHandler> Use
            = new Dictionary<string, UseHandler>(StringComparer.OrdinalIgnoreCase);
        public static readonly Dictionary<string, Placer> CustomPlace
            = new Dictionary<string, Placer>(StringComparer.OrdinalIgnoreCase);
        public static Func<bool> Busy = () => false;
        public static Action<Placement.Placed> Reparse;

        public delegate bool Placer(ItemSpec spec, Camera cam, Player player, out string hint);

        /// <summary>A custom handler for one use key: what that key does at a placed thing.</summary>
        public delegate bool UseHandler(Placement.Placed p, RaycastHit hit, out string hint);

        /// <summary>
        /// A throw from a subscriber is logged with the item's name instead of reaching the caller.
        /// A null item or spec gives an empty name.
        /// </summary>
        internal static void RaiseCreated(Placement.Placed p) { try { Created?.Invoke(p); } catch (Exception ex) { Log?.Warning((p?.Spec?.Name) + ": " + ex.Message); } }
        internal static void RaiseRemoved(Placement.Placed p) { try { Removed?.Invoke(p); } catch (Exception ex) { Log?.Warning((p?.Spec?.Name) + ": " + ex.Message); } }
    }
}
