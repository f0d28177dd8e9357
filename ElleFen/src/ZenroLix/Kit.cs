using System;
using System.Collections.Generic;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using UnityEngine;
using ElleFen;

namespace ZenroLix;

/// <summary>
/// The building side, shared by every mod in the folder: the settings and hooks each host
/// hands the kit.
/// </summary>
internal static class Kit
{
    public static MelonLogger.Instance Log;
    public static event Action<Placement.Placed> Created;
    public static event Action<Placement.Placed> Removed;
    /// <summary>
    /// A throwing subscriber is logged with the item's name instead of escaping, though handlers
    /// after it in the same event do not run.
    /// </summary>
    internal static void RaiseCreated(Placement.Placed p) { try { Created?.Invoke(p); } catch (Exception e) { Log?.Warning($"{p?.Spec?.Name}: {e.Message}"); } }
    internal static void RaiseRemoved(Placement.Placed p) { try { Removed?.Invoke(p); } catch (Exception e) { Log?.Warning($"{p?.Spec?.Name}: {e.Message}"); } }

    public static string Prefix = "wk_";
    /// <summary>
    /// Host.Init replaces this with the host's namespace plus ".models."; Prefix and Title are
    /// overwritten there too.
    /// </summary>
    public static string ModelResourcePrefix = "ZenroLix.models.";   // the host's own assembly
    public static string Title = "EldeLio";                    // the notices' title
    public static string SaveKey = "Items";
    public static string[] Stores = { "Dan's Hardware", "Handy Hank's Hardware" };

    /// <summary>
    /// Defaults leave list prices unchanged, with R to rotate and U for the dev give.
    /// </summary>
    public static Func<float> PriceMultiplier = () => 1f;
    public static KeyCode RotateKey = KeyCode.R;
    public static KeyCode DevGiveKey = KeyCode.U;

    /// <summary>Build and place this item; false with a hint when it can't be placed.</summary>
    public delegate bool Placer(ItemSpec spec, Camera cam, Player player, out string hint);
    /// <summary>Per-kind interaction for this host's items; false to shrug.</summary>
    public delegate bool UseHandler(Placement.Placed p, RaycastHit hit, out string hint);
    /// <summary>
    /// Keys ignore case, so "Barn" and "barn" name the same entry.
    /// </summary>
    public static readonly Dictionary<string, UseHandler> Use = new(StringComparer.OrdinalIgnoreCase);
    public static readonly Dictionary<string, Placer> CustomPlace = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Anything the host is doing of its own that must not be interrupted mid-task. Kept there
    /// because only the host knows; consulted wherever a task is about to be started.
    /// </summary>
    public static Func<bool> Busy = () => false;

    // What may be picked back up, as the host decides.
    public static Func<Placement.Placed, bool> CanPickUp;

    // Handed a placed item the host may need to read again.
    public static Action<Placement.Placed> Reparse;
}
