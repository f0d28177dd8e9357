using System;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using UnityEngine;

namespace DP_PreRollShop.ZenroLix;
/// <summary>Settings and hooks shared by every pack.</summary>
internal static class Kit {
    public static MelonLogger.Instance Log;
    /// <summary>
    /// Host.Init overwrites Prefix, Title and ModelResourcePrefix, so these defaults hold only
    /// until then.
    /// </summary>
    public static string Prefix = "wk_";
    public static string ModelResourcePrefix = "ZenroLix.models.";
    public static string Title = "EldeLio";
    public static string SaveKey = "Items";
    public static string[] Stores = { "Dan's Hardware", "Handy Hank's Hardware" };
    /// <summary>
    /// The default of 1 leaves prices unchanged.
    /// </summary>
    public static Func<float> PriceMultiplier = () => 1f;

    public static KeyCode RotateKey = KeyCode.R;
    public static KeyCode DevGiveKey = KeyCode.U;

    /// <summary>Return true to stop the rest running on this click.</summary>
    public delegate bool UseHandler(Placement.Placed p, RaycastHit hit, out string hint);

    /// <summary>Lets a pack place an item itself. Return true with the hint when it did the placing.</summary>
    public delegate bool Placer(ItemSpec spec, UnityEngine.Camera cam, Player player, out string hint);
    /// <summary>
    /// Both tables ignore case, so keys that differ only in case replace each other.
    /// </summary>
    public static readonly System.Collections.Generic.Dictionary<string, Placer> CustomPlace =
        new(System.StringComparer.OrdinalIgnoreCase);
    public static readonly System.Collections.Generic.Dictionary<string, UseHandler> Use =
        new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The default is never busy.
    /// </summary>
    public static Func<bool> Busy = () => false;

    /// <summary>Fired when a piece is placed and when it is removed.</summary>
    public static event Action<Placement.Placed> Created;
    public static event Action<Placement.Placed> Removed;
    /// <summary>
    /// A throwing subscriber is logged with the item name. Subscribers after it in the invocation
    /// list are skipped for that event.
    /// </summary>
    internal static void RaiseCreated(Placement.Placed p) { try { Created?.Invoke(p); } catch (Exception e) { Log?.Warning(p?.Spec?.Name + ": " + e.Message); } }
    internal static void RaiseRemoved(Placement.Placed p) { try { Removed?.Invoke(p); } catch (Exception e) { Log?.Warning(p?.Spec?.Name + ": " + e.Message); } }

    /// <summary>Who may pick this up.</summary>
    public static Func<Placement.Placed, bool> CanPickUp;

    public static Action<Placement.Placed> Reparse;
}
