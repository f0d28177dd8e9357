using System;
using System.Collections.Generic;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using UnityEngine;



namespace DP_DmtLab.ZenroLix;

/// <summary>What a module sells and how it is placed.</summary>
internal sealed class ItemSpec
{
    public string Id;
    public string Name;
    public string Description;
    public float Price;
    public PlaceKind Kind;
    public Func<GameObject> BuildModel;
    public Func<GameObject> IconModel;
    public string[] Stores;
    public bool NotSold;
    public bool SoldWithFyb;
    public float FitLift;
    public Bounds? FitBounds;
    public GameObject Template;
    /// <summary>
    /// 10 unless the module sets another limit.
    /// </summary>
    public int StackLimit = 10;
    /// <summary>
    /// 90 unless the module sets another step.
    /// </summary>
    public float RotateStep = 90f;
    /// <summary>
    /// Gray unless the module chooses a colour.
    /// </summary>
    public Color IconColor = Color.gray;
}

/// <summary>Settings and hooks that the modules share with the kit.</summary>
internal static class Kit
{
    /// <summary>
    /// Null until Host.Init sets it, which is why every use is written Log?.
    /// </summary>
    public static MelonLogger.Instance Log;

    /// <summary>The key a module's section of the save is filed under.</summary>
    public static string SaveKey = "Items";

    /// <summary>Fires when a placement is created, so that anything that keeps track of placements can pick it up.</summary>
    public static event Action<Placement.Placed> Created;

    /// <summary>Tells the listeners that a placement was created; a listener that throws is logged.</summary>
    internal static void RaiseCreated(Placement.Placed p)
    { try { Created?.Invoke(p); }
        catch (Exception e) { Log?.Warning(p?.Spec?.Name + ": " + e.Message); } }

    /// <summary>Fires each time a placement is taken out of the world, so that anything that kept track of it can let go of it.</summary>
    public static event Action<Placement.Placed> Removed;
    /// <summary>
    /// A throwing listener is logged and does not reach the caller. A null placement logs with an
    /// empty name.
    /// </summary>
    internal static void RaiseRemoved(Placement.Placed p)
    { try { Removed?.Invoke(p); }
        catch (Exception e) { Log?.Warning(p?.Spec?.Name + ": " + e.Message); } }
    /// <summary>The name every one of the module's saved objects starts with.</summary>
    public static string Prefix = "wk_";

    /// <summary>Where the module's model .unity3d files are embedded.</summary>
    public static string ModelResourcePrefix = "ZenroLix.models.";

    /// <summary>Shown to the player as the module's name.</summary>
    public static string Title = "EldeLio";

    /// <summary>The hardware stores these are sold at.</summary>
    public static string[] Stores = { "Dan's Hardware", "Handy Hank's Hardware" };

    /// <summary>Multiplies the items' prices.</summary>
    public static Func<float> PriceMultiplier = () => 1f;

    /// <summary>Turns the piece being placed.</summary>
    public static KeyCode RotateKey = KeyCode.R;

    /// <summary>
    /// Gives an item only while LeftAlt is held and the dev keys setting is on.
    /// </summary>
    public static KeyCode DevGiveKey = KeyCode.U;

    /// <summary>Uses a placed piece under the crosshair. Returns whether it was used, and gives the hint to show.</summary>
    public delegate bool UseHandler(Placement.Placed p, RaycastHit hit, out string hint);

    /// <summary>Places a held item in a way of its own. Returns whether it was placed, and gives the hint to show.</summary>
    public delegate bool Placer(ItemSpec spec, Camera cam, Player player, out string hint);

    /// <summary>The use handlers, keyed without regard to case.</summary>
    public static readonly Dictionary<string, UseHandler> Use = new Dictionary<string, UseHandler>(StringComparer.OrdinalIgnoreCase);

    /// <summary>The module's own kinds of placement, keyed without regard to case.</summary>
    public static readonly Dictionary<string, Placer> CustomPlace = new Dictionary<string, Placer>(StringComparer.OrdinalIgnoreCase);

    /// <summary>True while another handler is in the middle of its own use, in which case nothing else gets a say.</summary>
    public static Func<bool> Busy = () => false;

    /// <summary>Decides whether a placement may be picked up.</summary>
    public static Func<Placement.Placed, bool> CanPickUp;

    public static Action<Placement.Placed> Reparse;
}
