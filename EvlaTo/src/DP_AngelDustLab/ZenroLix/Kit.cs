using System;
using System.Collections.Generic;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using UnityEngine;

namespace DP_AngelDustLab.ZenroLix;

// The kit's shared settings and hooks for the mod that hosts it.
internal static class Kit
{
    /// <summary>
    /// Null until Host.Init sets it; callers use ?. so nothing is logged before then.
    /// </summary>
    public static MelonLogger.Instance? Log;

    public static Func<Placement.Placed, bool> CanPickUp;
    public static Action<Placement.Placed> Reparse;

    // Fires for an item placed in the world, so a mod can attach its own behaviour.
    public static event Action<Placement.Placed> Created;

    // Fires for an item removed from the world, so a mod can drop whatever it kept for it.
    public static event Action<Placement.Placed> Removed;

    internal static void RaiseCreated(Placement.Placed p)
    {
        // A throwing subscriber stops the later subscribers for this item. The warning names the
        // spec, or is blank if there is none.
        try { Created?.Invoke(p); }
        catch (Exception ex) { Log?.Warning(p?.Spec?.Name + ": " + ex.Message); }
    }

    internal static void RaiseRemoved(Placement.Placed p)
    {
        try { Removed?.Invoke(p); }
        catch (Exception ex) { Log?.Warning(p?.Spec?.Name + ": " + ex.Message); }
    }

    /// <summary>
    /// Defaults only; Host.Init replaces Prefix, Title and ModelResourcePrefix.
    /// </summary>
    public static string Prefix = "wk_";

    // Embedded resources package this kit with their namespace as the assembly prefix.
    public static string ModelResourcePrefix = "ZenroLix.models.";
    public static string Title = "EldeLio";
    public static string SaveKey = "Items";

    public static string[] Stores =
    {
        "Dan's Hardware", "Handy Hank's Hardware",
    };

    // Multiplies the store price.
    public static Func<float> PriceMultiplier = () => 1f;

    public static KeyCode RotateKey = KeyCode.R;
    public static KeyCode DevGiveKey = KeyCode.U;
    public delegate bool UseHandler(Placement.Placed p, RaycastHit hit, out string hint);
    /// <summary>
    /// Keys ignore case, so "Tv" and "tv" share one handler.
    /// </summary>
    public static readonly Dictionary<string, UseHandler> Use = new(StringComparer.OrdinalIgnoreCase);

    // A custom placer gets the camera, the player and the spec, and reports a hint.
    public delegate bool Placer(ItemSpec spec, Camera cam, Player player, out string hint);
    public static readonly Dictionary<string, Placer> CustomPlace = new(StringComparer.OrdinalIgnoreCase);

    // Whether opening a use prompt right now would collide with a modal screen of the
    // game's own. Defaults to false.
    public static Func<bool> Busy = () => false;
}
