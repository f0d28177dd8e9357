/*
 * Bag looks up another assembly's static BackpacksMod.Bag fields once by reflection and returns
 * its slot list while the bag counts as worn. BagRoom sums the free capacity of those slots, and
 * BagPut fills them in two passes. Fits and Add ask the vanilla inventory first and turn to the
 * bag only when that check fails or throws.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using MelonLoader;
using UnityEngine;
using S1 = Il2CppScheduleOne;
using M = Il2CppScheduleOne.Messaging;
using PI = Il2CppScheduleOne.PlayerScripts;
using IA = Il2CppScheduleOne.ItemFramework;

namespace Schedule2;

// Put an item into the player's inventory, falling back to a backpack mod's bag when the vanilla
// inventory has no room for it.
static class WsInvPut
{
    static bool _looked;
    static FieldInfo _slotsF, _wornF;
    static MethodInfo _touched;

    static Il2CppSystem.Collections.Generic.List<IA.ItemSlot> Bag()
    {
        try
        {
            // The reflection lookup runs only once; if the type is not found then, every later
            // call returns null, even if the type loads afterwards.
            if (!_looked)
            {
                _looked = true;
                foreach (var a in System.AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type b = null;
                    try { b = a.GetType("BackpacksMod.Bag", false); } catch { }
                    if (b == null) continue;
                    var f = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
                    _slotsF = b.GetField("_slots", f);
                    _wornF = b.GetField("Worn", f);
                    _touched = b.GetMethod("Touched", f, null, Type.EmptyTypes, null);
                    // Scanning stops at the first Bag type that has a _slots field; otherwise it
                    // continues, and fields from a later match replace earlier ones.
                    if (_slotsF != null) break;
                }
            }
            if (_slotsF == null) return null;
            // A bag that is not worn is not used.
            if (_wornF != null)
            {
                var w = _wornF.GetValue(null);
                // Only an int Worn at zero or below disables the bag; a missing field or a non-int
                // value leaves it usable.
                if (w is int wn && wn <= 0) return null;
            }
            return _slotsF.GetValue(null) as Il2CppSystem.Collections.Generic.List<IA.ItemSlot>;
        }
        catch { return null; }
    }

    static int Room(IA.ItemSlot s, IA.ItemInstance it)
    {
        if (s == null) return 0;
        try { if (s.IsLocked || s.IsAddLocked) return 0; } catch { }
        try { return Math.Max(0, s.GetCapacityForItem(it)); } catch { return 0; }
    }

    static int BagRoom(IA.ItemInstance it)
    {
        var slots = Bag();
        if (slots == null) return 0;
        int r = 0;
        for (int i = 0; i < slots.Count; i++) r += Room(slots[i], it);
        return r;
    }

    static bool BagPut(IA.ItemInstance it, int q)
    {
        var slots = Bag();
        // Nothing is placed unless total room covers q; room 8 for q 10 returns false at once.
        if (slots == null || BagRoom(it) < q) return false;
        int left = q;
        for (int pass = 0; pass < 2 && left > 0; pass++)
        {
            for (int i = 0; i < slots.Count && left > 0; i++)
            {
                var s = slots[i];
                // Pass 0 visits only occupied slots and pass 1 only empty ones. Occupied slots are
                // not checked with CanStackWith, so Room's capacity alone decides.
                if (s == null || (pass == 0) == (s.ItemInstance == null)) continue;
                int n = Math.Min(Room(s, it), left);
                if (n <= 0) continue;
                try
                {
                    if (s.ItemInstance == null) s.SetStoredItem(it.GetCopy(n), true);
                    else s.ChangeQuantity(n, true);
                    left -= n;
                }
                catch { }
            }
        }
        // Touched, if found, is invoked once after placing, with any exception ignored.
        try { _touched?.Invoke(null, null); } catch { }
        // True if any unit went in, so a placement cut short by a throwing slot still reports
        // success.
        return left < q;
    }

    // Fits in the vanilla inventory, or in the bag.
    public static bool Fits(PI.PlayerInventory inv, IA.ItemInstance it, int q = -1)
    {
        if (inv == null || it == null) return false;
        // A negative q means the item's own quantity, at least 1.
        if (q < 0) q = Math.Max(1, it.Quantity);
        // A throwing vanilla check counts as no fit and falls through to the bag's room.
        try { if (inv.CanItemFitInInventory(it, q)) return true; } catch { }
        return BagRoom(it) >= q;
    }

    public static void Add(PI.PlayerInventory inv, IA.ItemInstance it)
    {
        if (inv == null || it == null) return;
        int q = Math.Max(1, it.Quantity);
        bool fits = false;
        try { fits = inv.CanItemFitInInventory(it, q); } catch { }
        // The vanilla add runs when the item fits there or when BagPut placed nothing. It is
        // skipped whenever BagPut reports any unit placed.
        if (fits || !BagPut(it, q)) inv.AddItemToInventory(it);
    }
}
