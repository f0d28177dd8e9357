/*
 * Puts items into a player's inventory or a storage entity. WsInvPut uses the inventory when the
 * whole quantity fits there. Otherwise it tries a worn backpack found by reflection and falls back
 * to the inventory's own add. StoragePut fills storage slots in two passes and counts items by ID.
 * DevPut finds a property by code and feeds one of its buildables through either path, reporting
 * the resulting count.
 */
using System.Reflection;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Storage;
using UnityEngine;

namespace Schedule2;

// Falls back to a worn backpack when the inventory itself is full.
internal static class WsInvPut {
    static bool _looked;
    static FieldInfo _slotsF;
    static FieldInfo _wornF;
    static MethodInfo _touched;

    public static bool Fits(PlayerInventory inv, ItemInstance it, int q = -1) {
        if (inv == null || it == null) return false;
        // A negative q means the item's own quantity, with a minimum of 1, so an empty stack still
        // asks for one unit.
        if (q < 0) q = System.Math.Max(1, it.Quantity);
        try { if (inv.CanItemFitInInventory(it, q)) return true; } catch { }
        // When the inventory refuses, the item fits only if the backpack's free room summed over
        // all slots covers q. For example, slots with room 3 and 5 accept q of 8.
        return BagRoom(it) >= q;
    }

    public static void Add(PlayerInventory inv, ItemInstance it) {
        if (inv == null || it == null) return;
        int q = System.Math.Max(1, it.Quantity);
        bool home = false;
        try { home = inv.CanItemFitInInventory(it, q); } catch { }
        // The inventory add runs when the inventory fits or when BagPut places nothing. Once
        // BagPut has placed any units, the inventory add is skipped.
        if (home || !BagPut(it, q)) inv.AddItemToInventory(it);
    }

    static Il2CppSystem.Collections.Generic.List<ItemSlot> Bag() {
        try {
            // The reflection lookup runs only once, even when it finds nothing, so a type loaded
            // later is not picked up.
            if (!_looked) {
                _looked = true;
                foreach (var asm in System.AppDomain.CurrentDomain.GetAssemblies()) {
                    System.Type t = null;
                    try { t = asm.GetType("BackpacksMod.Bag", false); } catch { }
                    if (t == null) continue;
                    var bf = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                    _slotsF = t.GetField("_slots", bf);
                    _wornF = t.GetField("Worn", bf);
                    _touched = t.GetMethod("Touched", bf, null, System.Type.EmptyTypes, null);
                    if (_slotsF != null) break;
                }
            }
            if (_slotsF == null) return null;
            // A Worn value of zero or less means no backpack is worn. A missing field or a non-int
            // value leaves the slots usable.
            if (_wornF != null && _wornF.GetValue(null) is int worn && worn <= 0) return null;
            return _slotsF.GetValue(null) as Il2CppSystem.Collections.Generic.List<ItemSlot>;
        } catch { return null; }
    }

    static int Room(ItemSlot s, ItemInstance it) {
        if (s == null) return 0;
        // Locked or add-locked slots count as having no room, and a failing capacity query counts
        // as zero.
        try { if (s.IsLocked || s.IsAddLocked) return 0; } catch { }
        try { return System.Math.Max(0, s.GetCapacityForItem(it, false)); } catch { return 0; }
    }

    static int BagRoom(ItemInstance it) {
        var slots = Bag(); if (slots == null) return 0;
        int room = 0;
        for (int i = 0; i < slots.Count; i++) room += Room(slots[i], it);
        return room;
    }

    // First pass tops up filled slots, second fills empty ones.
    static bool BagPut(ItemInstance it, int q) {
        var slots = Bag();
        // Total room is checked first, so nothing is placed unless the whole quantity fits.
        if (slots == null || BagRoom(it) < q) return false;
        int left = q;
        for (int pass = 0; pass < 2 && left > 0; pass++)
            for (int i = 0; i < slots.Count && left > 0; i++) {
                // The test skips empty slots in pass 0 and filled ones in pass 1.
                var s = slots[i]; if (s == null || (pass == 0) == (s.ItemInstance == null)) continue;
                int r = System.Math.Min(Room(s, it), left); if (r <= 0) continue;
                try { if (s.ItemInstance == null) s.SetStoredItem(it.GetCopy(r), true); else s.ChangeQuantity(r, true); left -= r; } catch { }
            }
        try { _touched?.Invoke(null, null); } catch { }
        // Returns true once any unit went in. For example, q of 5 with 2 left still returns true.
        return left < q;
    }
}

internal static class StoragePut {
    // Stacks onto matching slots first, then fills empty ones. Returns how many went in.
    public static int Put(StorageEntity s, ItemInstance it) {
        if (s == null || it == null) return 0;
        int q = System.Math.Max(1, it.Quantity);
        int left = q;
        Il2CppSystem.Collections.Generic.List<ItemSlot> slots = null;
        try { slots = s.ItemSlots; } catch { }
        if (slots == null) return 0;
        for (int pass = 0; pass < 2 && left > 0; pass++)
            for (int i = 0; i < slots.Count && left > 0; i++) {
                var sl = slots[i]; if (sl == null) continue;
                try {
                    if (sl.IsLocked || sl.IsAddLocked) continue;
                    var cur = sl.ItemInstance;
                    if (pass == 0) {
                        // Pass 0 only tops up slots whose current item stacks with the new one;
                        // pass 1 places copies into empty slots.
                        if (cur == null || !cur.CanStackWith(it, false)) continue;
                        int r = System.Math.Min(left, sl.GetCapacityForItem(it, false));
                        if (r > 0) { sl.ChangeQuantity(r, false); left -= r; }
                    } else if (cur == null) {
                        int r = System.Math.Min(left, sl.GetCapacityForItem(it, false));
                        if (r > 0) { sl.SetStoredItem(it.GetCopy(r), false); left -= r; }
                    }
                } catch { }
            }
        // Returns the number of units placed: q of 10 with 4 left reports 6. The caller's item is
        // not changed here.
        return q - left;
    }

    public static int Count(StorageEntity s, string id) {
        int n = 0;
        try {
            var slots = s.ItemSlots;
            for (int i = 0; slots != null && i < slots.Count; i++) {
                var it = slots[i]?.ItemInstance;
                // IDs match case-insensitively and quantities are summed across slots. A null
                // storage ends in the catch and gives 0.
                if (it != null && string.Equals(it.ID, id, System.StringComparison.OrdinalIgnoreCase)) n += it.Quantity;
            }
        } catch { }
        return n;
    }

    public static string DevPut(string propCode, string idx, string id, string qty, string how) {
        try {
            Il2CppScheduleOne.Property.Property prop = null;
            foreach (var p in UnityEngine.Object.FindObjectsOfType<Il2CppScheduleOne.Property.Property>())
                if (p != null && string.Equals(p.PropertyCode, propCode, System.StringComparison.OrdinalIgnoreCase)) { prop = p; break; }
            if (prop == null) return "no property " + propCode;
            // idx indexes the property's buildable items. Bad numbers throw and come back as a
            // devput message.
            var store = prop.BuildableItems[int.Parse(idx)]?.GetComponent<StorageEntity>();
            if (store == null) return "not storage";
            int q = int.Parse(qty);
            if (q > 0) {
                var it = Il2CppScheduleOne.Registry.GetItem(id)?.GetDefaultInstance(q);
                if (it == null) return "no item " + id;
                // "old" uses the game's InsertItem; any other value goes through Put.
                if (how == "old") store.InsertItem(it, true);
                else Put(store, it);
            }
            return id + " on " + propCode + "#" + idx + ": " + Count(store, id);
        } catch (System.Exception e) { return "devput: " + e.Message; }
    }
}
