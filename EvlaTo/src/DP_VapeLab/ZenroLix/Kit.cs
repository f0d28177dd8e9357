using System;
using System.Collections.Generic;
using UnityEngine;

namespace DP_VapeLab.ZenroLix;

/// <summary>
/// Settings shared with the host that loads this kit.
/// </summary>
internal static class Kit
{
    public static MelonLoader.MelonLogger.Instance Log;
    public static string Prefix = "wk_";                  // this kit's name prefix for what it adds
    public static string ModelResourcePrefix = "ZenroLix.models.";   // an embedded .asset is "<namespace>.<file>.asset"
    public static string Title = "EldeLio";          // shown in the log
    public static string SaveKey = "Items";               // this kit's slot in the shared save file

    public static string[] Stores = new[] { "Dan's Hardware", "Handy Hank's Hardware" };
    /// <summary>
    /// Read through a function so the multiplier can change during play; the default leaves prices
    /// unchanged.
    /// </summary>
    public static Func<float> PriceMultiplier = () => 1f;

    public static KeyCode RotateKey = KeyCode.R;
    public static KeyCode DevGiveKey = KeyCode.U;

    /// <summary>Custom "Use":Name properties that move or cycle a placed copy.</summary>
    public delegate bool UseHandler(Placement.Placed p, RaycastHit hit, out string hint);
    /// <summary>
    /// Keys match regardless of case, so "Slide" and "slide" find the same handler.
    /// </summary>
    public static readonly Dictionary<string, UseHandler> Use = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>How an item goes down: return true and set hint, or false to leave it.</summary>
    public delegate bool Placer(ItemSpec spec, Camera cam, Il2CppScheduleOne.PlayerScripts.Player player, out string hint);
    /// <summary>
    /// Looked up by name regardless of case, as with Use.
    /// </summary>
    public static readonly Dictionary<string, Placer> CustomPlace = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>True while something else owns the click.
    /// This kit's own placement stands off.</summary>
    public static Func<bool> Busy = () => false;

    public static Action<Placement.Placed> Reparse;

    public static Func<Placement.Placed, bool> CanPickUp;

    /// <summary>A piece has been placed, a piece has been taken. A handler that throws is
    /// logged and does not stop the placement.</summary>
    public static event Action<Placement.Placed> Created;
    public static event Action<Placement.Placed> Removed;

    internal static void RaiseCreated(Placement.Placed p)
    {
        // An exception stops the rest of the invocation list, so handlers after the one that
        // throws are not called.
        try { Created?.Invoke(p); }
        catch (Exception ex) { Log?.Warning($"{p?.Spec?.Name}: {ex.Message}"); }
    }

    internal static void RaiseRemoved(Placement.Placed p)
    {
        try { Removed?.Invoke(p); }
        catch (Exception ex) { Log?.Warning($"{p?.Spec?.Name}: {ex.Message}"); }
    }
}
