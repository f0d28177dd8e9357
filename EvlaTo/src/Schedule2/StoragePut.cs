/*
 * Put places an item into a storage entity's unlocked slots. Count sums the units of an item id
 * held there. DevPut finds a property by code, picks one of its buildables by index and inserts an
 * item through either the game's InsertItem or Put. It replies with a status string.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using S1 = Il2CppScheduleOne;
using ST = Il2CppScheduleOne.Storage;
using PR = Il2CppScheduleOne.Property;
using IA = Il2CppScheduleOne.ItemFramework;

namespace Schedule2;

// One place that knows how an item goes into a storage unit. This puts into specific slots and reports
// how many went in, so a partial outcome is visible rather than silent.
static class StoragePut
{
    // Into existing slots: fill matching stacks first, then empty slots. Returns the quantity actually placed.
    public static int Put(ST.StorageEntity s, IA.ItemInstance it)
    {
        if (s == null || it == null) return 0;
        // A quantity below 1 is treated as 1, so a zero-quantity item still tries to place one
        // unit.
        int want = Math.Max(1, it.Quantity);
        int left = want;
        Il2CppSystem.Collections.Generic.List<IA.ItemSlot> slots = null;
        try { slots = s.ItemSlots; } catch { }
        if (slots == null) return 0;
        // Example: 25 units, a matching stack with room for 5 and an empty slot with capacity 20.
        // Pass 0 adds 5, pass 1 stores a copy of 20, and left reaches 0. A slot that throws is
        // skipped.
        for (int pass = 0; pass < 2 && left > 0; pass++)
        {
            for (int i = 0; i < slots.Count && left > 0; i++)
            {
                var slot = slots[i];
                if (slot == null) continue;
                try
                {
                    if (slot.IsLocked || slot.IsAddLocked) continue;
                    var cur = slot.ItemInstance;
                    if (pass == 0)
                    {
                        if (cur == null || !cur.CanStackWith(it)) continue;
                        int n = Math.Min(left, slot.GetCapacityForItem(it));
                        if (n <= 0) continue;
                        slot.ChangeQuantity(n);
                        left -= n;
                    }
                    else
                    {
                        if (cur != null) continue;
                        int n = Math.Min(left, slot.GetCapacityForItem(it));
                        if (n <= 0) continue;
                        // The slot receives a copy of size n; the passed instance's own Quantity
                        // is not reduced here.
                        slot.SetStoredItem(it.GetCopy(n));
                        left -= n;
                    }
                }
                catch { }
            }
        }
        // Returns units placed: 10 wanted with room for only 6 returns 6, and the caller must
        // handle the remaining 4.
        return want - left;
    }

    // How many of a given item id a storage unit holds.
    public static int Count(ST.StorageEntity s, string id)
    {
        int n = 0;
        try
        {
            var slots = s.ItemSlots;
            for (int i = 0; slots != null && i < slots.Count; i++)
            {
                var it = slots[i]?.ItemInstance;
                // Id match ignores case. Any failure, including a null storage, returns the count
                // reached so far.
                if (it != null && string.Equals(it.ID, id, StringComparison.OrdinalIgnoreCase)) n += it.Quantity;
            }
        }
        catch { }
        return n;
    }

    // Dev-only: "old" drives the game's InsertItem path; anything else drives Put.
    public static string DevPut(string propCode, string idx, string id, string qty, string how)
    {
        try
        {
            PR.Property hit = null;
            foreach (var p in UnityEngine.Object.FindObjectsOfType<PR.Property>())
                if (p != null && string.Equals(p.PropertyCode, propCode, StringComparison.OrdinalIgnoreCase)) { hit = p; break; }
            if (hit == null) return "no property " + propCode;
            var ents = hit.BuildableItems;
            // idx and qty are parsed as integers; a parse failure or a failing index throws and
            // comes back as a message starting "devput:".
            var pb = ents[int.Parse(idx)];
            var s = pb != null ? pb.GetComponent<ST.StorageEntity>() : null;
            if (s == null) return "not storage";
            int want = int.Parse(qty);
            // A quantity of zero or less inserts nothing and only reports the current count.
            if (want > 0)
            {
                var def = S1.Registry.GetItem(id);
                var it = def != null ? def.GetDefaultInstance(want) : null;
                if (it == null) return "no item " + id;
                if (how == "old") s.InsertItem(it, true);
                else Put(s, it);
            }
            // The reply gives the storage's total count of the id afterwards, not how many units
            // this call placed.
            return id + " on " + propCode + "#" + idx + ": " + Count(s, id);
        }
        catch (Exception e) { return "devput: " + e.Message; }
    }

}
