/*
 * Holds the item description type, Kit's shared settings and hooks, and Locals, which ties chosen
 * NPCs to nearby local NPCs. Locals.Keep runs at most every 5 seconds and refreshes the locals
 * list from Schedule2.LocalsCache at most every 60 seconds. It then adds two-way connections until
 * each NPC has two local ones, and at least one the player knows if the NPC is still locked.
 */
using System;
using System.Collections.Generic;
using DP_PillPress.ElleFen;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI.Shop;

namespace DP_PillPress.ZenroLix;

internal sealed class ItemSpec
{
    public string Id;
    public string Name;
    public string Description;
    public float Price;
    public PlaceKind Kind;
    /// <summary>
    /// Default stack size when a spec does not set one.
    /// </summary>
    public int StackLimit = 10;
    public float RotateStep = 90f;          // degrees
    public System.Func<GameObject> BuildModel;
    public System.Func<GameObject> IconModel;    // the model to photograph for the catalogue icon
    public Color IconColor = Color.gray;
    public string[] Stores;                 // null = Kit.Stores
    public bool NotSold;                    // placeable, never listed in a shop
    public bool SoldWithFyb;                // listed only when Fortify is present
    public float FitLift;
    public Bounds? FitBounds;
    public GameObject Template;             // set by registration
}

internal static class Kit
{
    public static MelonLoader.MelonLogger.Instance Log;
    public static string Prefix = "wk_";                        // this mod's item ids all start with this; set in Host.Init
    public static string ModelResourcePrefix = "ZenroLix.models."; // '.'-separated path of this mod's embedded models; set in Host.Init
    public static string Title = "EldeLio";                // shown in Notify calls; set in Host.Init
    public static string SaveKey = "Items";

    public static string[] Stores = { "Dan's Hardware", "Handy Hank's Hardware" };

    /// <summary>Raised when one of this mod's items is created or removed in the world.</summary>
    public static event Action<Placement.Placed> Created;
    public static event Action<Placement.Placed> Removed;

    internal static void RaiseCreated(Placement.Placed p)
    {
        // An exception from a subscriber is logged with the item name and not rethrown;
        // subscribers after the failing one in the invocation list do not run.
        try { Created?.Invoke(p); } catch (Exception e) { Log?.Warning(p?.Spec?.Name + ": " + e.Message); }
    }

    internal static void RaiseRemoved(Placement.Placed p)
    {
        try { Removed?.Invoke(p); } catch (Exception e) { Log?.Warning(p?.Spec?.Name + ": " + e.Message); }
    }

    /// <summary>
    /// The default returns 1, leaving prices as set in each spec.
    /// </summary>
    public static Func<float> PriceMultiplier = () => 1f;   // optional consumer scaling

    public delegate bool Placer(ItemSpec spec, Camera cam, Il2CppScheduleOne.PlayerScripts.Player player, out string hint);
    public delegate bool UseHandler(Placement.Placed p, RaycastHit hit, out string hint);

    /// <summary>
    /// Keyed by item id without regard to case, so "WK_Press" and "wk_press" are the same entry.
    /// </summary>
    public static readonly Dictionary<string, UseHandler> Use = new(StringComparer.OrdinalIgnoreCase);
    public static readonly Dictionary<string, Placer> CustomPlace = new(StringComparer.OrdinalIgnoreCase);

    public static KeyCode RotateKey = KeyCode.R;
    public static KeyCode DevGiveKey = KeyCode.U;   // with Left Alt held, calls Placement.DevGive

    // other mods may set this to report that they are busy.
    public static Func<bool> Busy = () => false;

    /// <summary>A mod may refuse to give back an item it dealt out, by returning false. null lets anything out.</summary>
    public static Func<Placement.Placed, bool> CanPickUp;

    public static Action<Placement.Placed> Reparse;
}

internal static class Locals
{
    /// <summary>
    /// The number of local connections each NPC is given.
    /// </summary>
    const int Nearest = 2;

    /// <summary>
    /// Starting at -100 makes the 60-second age check pass from the start.
    /// </summary>
    static float _localsAt = -100;
    static readonly List<NPC> _locals = new();
    /// <summary>
    /// Sets hold the native Pointer, so NPCs are matched by the underlying game object, not by
    /// wrapper reference.
    /// </summary>
    static readonly HashSet<nint> _localSet = new();
    /// <summary>
    /// NPCs whose sample status has already been logged, so the reason is added only to the first
    /// log line for each.
    /// </summary>
    static readonly HashSet<nint> _reported = new();

    public static void Reset()
    {
        _locals.Clear(); _localSet.Clear(); _reported.Clear();
        _localsAt = -100f; _next = 0f;
    }

    static float _next;
    static bool _warned;

    /// <summary>Give any of the shown NPCs the locals for connections, if they have too few.</summary>
    public static void Keep(IList<NPC> ours, string title)
    {
        // _next moves forward before the work, so a run that throws also waits 5 seconds.
        if (ours == null || ours.Count == 0 || Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 5f;
        // Only the first exception is logged; _warned is not cleared by Reset.
        try
        {
            // Refreshes when the list is empty, its first entry is gone, or it is more than 60
            // seconds old.
            if (_locals.Count == 0 || _locals[0] == null || Time.unscaledTime - _localsAt > 60f) FindLocals();
            if (_locals.Count == 0) return;
            foreach (var n in ours) if (n != null) Link(n, title);
        }
        catch (Exception e) { if (!_warned) { _warned = true; Kit.Log?.Warning(title + ": linking customers to the locals (" + e.Message + ")."); } }
    }

    static void FindLocals()
    {
        _localsAt = Time.unscaledTime;
        _locals.Clear(); _localSet.Clear();
        Schedule2.LocalsCache.Fill(_locals, _localSet);
    }

    static bool Has(Il2CppSystem.Collections.Generic.List<NPC> list, NPC n)
    {
        // A linear scan comparing Pointer.
        for (int i = 0; i < list.Count; i++)
        {
            var c = list[i];
            if (c != null && c.Pointer == n.Pointer) return true;
        }
        return false;
    }

    // Connects both ways.
    static void Join(NPC me, NPC local)
    {
        var a = me.RelationData.Connections;
        if (!Has(a, local)) a.Add(local);
        // The local's side is skipped when its RelationData is null.
        var b = local.RelationData?.Connections;
        if (b != null && !Has(b, me)) b.Add(me);
    }

    static void Link(NPC me, string title)
    {
        var data = me.RelationData;
        var conns = data?.Connections;
        if (conns == null) return;

        // Counts the existing connections that are locals, and marks known if any of them is
        // unlocked.
        int have = 0;
        bool known = false;
        for (int i = 0; i < conns.Count; i++)
        {
            var c = conns[i];
            if (c == null) continue;
            if (_localSet.Contains(c.Pointer))
            {
                have++;
                if (c.RelationData != null && c.RelationData.Unlocked) known = true;
            }
        }
        // E.g. two local connections, neither unlocked and the NPC locked, does not return here
        // and goes on to the extra known-local step.
        if (have >= Nearest && (known || data.Unlocked)) return;

        // prefer locals in the same region, nearest first.
        var at = me.transform.position;
        var region = me.Region;
        var pool = new List<NPC>();
        // Same-region locals, or all locals if none share the region, sorted by squared distance.
        foreach (var l in _locals) if (l != null && l.Region == region) pool.Add(l);
        if (pool.Count == 0) pool.AddRange(_locals);
        pool.Sort((a, b) => (a.transform.position - at).sqrMagnitude.CompareTo((b.transform.position - at).sqrMagnitude));

        var added = new List<string>();
        foreach (var l in pool)
        {
            // Adds the nearest unconnected locals until the count reaches Nearest.
            if (have >= Nearest) break;
            if (Has(conns, l)) continue;
            Join(me, l);
            have++;
            if (l.RelationData.Unlocked) known = true;
            added.Add(l.FirstName);
        }
        // If no known local was reached and the NPC is locked, the nearest unlocked local is
        // joined even beyond Nearest.
        if (!known && !data.Unlocked)
            foreach (var l in pool)
                if (l.RelationData.Unlocked && !Has(conns, l)) { Join(me, l); added.Add(l.FirstName + " (you know them)"); break; }

        // Logs only when something was added and dev keys are on.
        if (added.Count == 0 || !FortifyApi.DevKeys) return;
        var why = "";
        if (!_reported.Contains(me.Pointer))
        {
            _reported.Add(me.Pointer);
            try
            {
                var c = me.GetComponent<Customer>();
                string r = null;
                // SampleOptionValid fills r with the reason, which goes into the "No sample yet"
                // text.
                bool ok = c != null && c.SampleOptionValid(ref r);
                why = data.Unlocked ? " Already a customer." : (ok ? " A sample can be offered now." : " No sample yet: " + r + ".");
            }
            catch (Exception e) { why = " (sample check: " + e.Message + ")"; }
        }
        Kit.Log?.Msg(title + ": " + me.FirstName + " knows " + string.Join(", ", added) + "." + why);
    }
}
