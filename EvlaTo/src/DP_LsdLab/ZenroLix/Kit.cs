using System;
using System.Collections.Generic;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using UnityEngine;

namespace DP_LsdLab.ZenroLix
{
    internal sealed class ItemSpec
    {
        public string Id, Name, Description;
        public float Price;
        public PlaceKind Kind;
        public Func<GameObject> BuildModel;
        public Func<GameObject> IconModel;
        /// <summary>
        /// This is the default stack size when a spec leaves it unset.
        /// </summary>
        public int StackLimit = 10;
        /// <summary>
        /// With the default of 90, four rotations make a full turn.
        /// </summary>
        public float RotateStep = 90f;
        public Color IconColor = Color.grey;
        // Stores that sell this item.
        public string[] Stores;

        public bool NotSold;

        public float FitLift;
        public Bounds? FitBounds;

        public bool SoldWithFyb;

        public GameObject Template;
    }

    // Shared settings and hooks that the mods set for the kit.
    internal static class Kit
    {
        public static MelonLogger.Instance Log;

        // a mod's chance to refuse a pickup (the furnace mid-batch, say); true means go ahead
        public static Func<Placement.Placed, bool> CanPickUp;

        public static Action<Placement.Placed> Reparse;

        // Raised when a placed object appears and when it goes.
        public static event Action<Placement.Placed> Created;
        public static event Action<Placement.Placed> Removed;

        /// <summary>
        /// A throwing subscriber is logged with the item name and never reaches the caller.
        /// Subscribers after it in the list are skipped for that event.
        /// </summary>
        internal static void RaiseCreated(Placement.Placed p) { try { Created?.Invoke(p); } catch (Exception e) { Log?.Warning(p?.Spec?.Name + ": " + e.Message); } }
        internal static void RaiseRemoved(Placement.Placed p) { try { Removed?.Invoke(p); } catch (Exception e) { Log?.Warning(p?.Spec?.Name + ": " + e.Message); } }

        // Each mod names its own namespaces inside the kit, so two mods in one pack
        // can never pick up each other's saves or items.
        public static string Prefix = "wk_";             // item ids and the save record
        /// <summary>
        /// Host.Init overwrites this with the mod's namespace plus ".models.".
        /// </summary>
        public static string ModelResourcePrefix = "ZenroLix.models."; // this mod's embedded models
        public static string Title = "Bench Works";        // log and message prefix
        public static string SaveKey = "Items";            // key inside the save record

        // Who sells these things.
        public static string[] Stores = { "Dan's Hardware", "Handy Hank's Hardware" };
        /// <summary>
        /// The default factor of 1 leaves each item at its own Price.
        /// </summary>
        public static Func<float> PriceMultiplier = () => 1f;

        public static KeyCode RotateKey = KeyCode.R;
        public static KeyCode DevGiveKey = KeyCode.U;

        // A mod's answer to E on one of its placed objects; returns false to fall through
        // to the normal single pickup.
        public delegate bool UseHandler(Placement.Placed p, RaycastHit hit, out string hint);
        /// <summary>
        /// Keys match regardless of case, so "Lamp" and "lamp" share one handler.
        /// </summary>
        public static readonly Dictionary<string, UseHandler> Use =
            new Dictionary<string, UseHandler>(StringComparer.OrdinalIgnoreCase);

        // A mod's own placer for a spec. Returns true
        // when it handled the aim.
        public delegate bool Placer(ItemSpec spec, Camera cam, Player player, out string hint);
        public static readonly Dictionary<string, Placer> CustomPlace =
            new Dictionary<string, Placer>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// By default the kit is never busy.
        /// </summary>
        public static Func<bool> Busy = () => false;
    }
}
