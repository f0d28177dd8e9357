/*
 * Gates shop items behind a player rank and gives each locked item an 'Unlocks at' label. Items
 * maps an item id to the rank and tier that gate it. Tick writes each entry onto the matching
 * StorableItemDefinition, at most once every five seconds. LockText gives a label only while the
 * local player is below the gate. Dev builds a one-line report of the current rank and of an
 * item's definition.
 */
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne;
using UnityEngine;

// Rank gates for shop items. Locked items say 'Unlocks at <rank>'. RequiredRank and RequiresLevelToPurchase are set on the definition and the shop's own check reads them, so the gate is real and the game shows the badge itself.
internal static class WsRank
{
    static readonly string[] Names = {
        "Street Rat", "Hoodlum", "Peddler", "Hustler", "Bagman", "Enforcer",
        "Shot Caller", "Block Boss", "Underlord", "Baron", "Kingpin" };
    static readonly string[] Roman = { "", "I", "II", "III", "IV", "V" };
    internal static readonly Dictionary<string, (int rank, int tier)> Items =
        new Dictionary<string, (int, int)>();

    /// <summary>
    /// Both indices are clamped, rank to 0..10 and tier to 1..5, so out-of-range input never
    /// throws; for example (12, 0) gives "Kingpin I".
    /// </summary>
    internal static string Name(int rank, int tier)
    {
        return Names[Mathf.Clamp(rank, 0, 10)] + " " + Roman[Mathf.Clamp(tier, 1, 5)];
    }

    /// <summary>
    /// Returns false while there is no LevelManager instance, but returns true on any exception, so
    /// no label shows before the manager is ready.
    /// </summary>
    internal static bool Reached(int rank, int tier)
    {
        try
        {
            var lm = NetworkSingleton<LevelManager>.Instance;
            if (lm == null) return false;
            return lm.GetFullRank() >= new FullRank((ERank)rank, tier);
        }
        catch { return true; } // manager not ready, defer to the game's own gate
    }

    internal static string LockText(string id)
    {
        (int rank, int tier) r;
        // A null id, an id missing from Items, or a rank already reached all give null.
        return id != null && Items.TryGetValue(id, out r) && !Reached(r.rank, r.tier)
            ? "Unlocks at " + Name(r.rank, r.tier) : null;
    }

    /// <summary>
    /// The earliest unscaled time at which Tick may run again; a run at 12.3 s sets it to 17.3 s.
    /// </summary>
    static float _next;
    internal static void Tick()
    {
        if (Items.Count == 0 || Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 5f;
        foreach (var kv in Items)
        {
            try
            {
                var d = Registry.GetItem<StorableItemDefinition>(kv.Key);
                if (d == null) continue;
                var req = new FullRank((ERank)kv.Value.rank, kv.Value.tier);
                // A definition is only written when one of its two fields differs, so definitions
                // already gated are left alone.
                if (!d.RequiresLevelToPurchase || d.RequiredRank != req)
                {
                    d.RequiresLevelToPurchase = true;
                    d.RequiredRank = req;
                }
            }
            catch { /* registry or level manager not ready yet, leave it */ }
        }
    }

    /// <summary>
    /// Each lookup has its own try, so a missing level manager still leaves "?" in the report while
    /// the item details print.
    /// </summary>
    internal static string Dev(string id)
    {
        string rank = "?";
        try { rank = NetworkSingleton<LevelManager>.Instance.GetFullRank().ToString(); } catch { }
        try
        {
            var d = Registry.GetItem<StorableItemDefinition>(id);
            if (d == null) return "rank " + rank + " | " + id + " not found";
            return "rank " + rank + " | " + id + " price " + d.BasePurchasePrice
                + " needsRank " + d.RequiresLevelToPurchase + " " + d.RequiredRank
                + " lock '" + (LockText(id) ?? "none") + "'";
        }
        catch (System.Exception e) { return "rank " + rank + " | " + id + " error " + e.Message; }
    }
}
