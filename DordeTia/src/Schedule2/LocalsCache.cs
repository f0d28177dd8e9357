/*
 * Builds a cached list of the registry's NPCs that can act as customers, leaving out any NPC whose
 * S1API wrapper type comes from an assembly other than S1API's own. Fill copies that cached list
 * and its pointer set into the caller's collections.
 */
using System.Collections.Generic;
using System.Reflection;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.NPCs;
using UnityEngine;

namespace Schedule2;

// Customers out of NPCManager.NPCRegistry, without other mods' NPCs.
// Rebuilt when the count moves, the first entry died, or after 300 s.
internal static class LocalsCache {
    static readonly List<NPC> _list = new();
    static readonly HashSet<nint> _set = new();
    /// <summary>
    /// _count starts at -1 and _at at -1000 so that the first Refresh always rebuilds: no registry
    /// count is negative, and 1000 s is longer than the 300 s window.
    /// </summary>
    static int _count = -1;
    static float _at = -1000f;

    internal static void Fill(List<NPC> into, HashSet<nint> set) {
        Refresh();
        // Fill only appends, so a caller that wants just the current locals must clear its own
        // list and set first.
        foreach (var n in _list) into.Add(n);
        foreach (var p in _set) set.Add(p);
    }

    static void Refresh() {
        var reg = NPCManager.NPCRegistry;
        int n = reg is null ? 0 : reg.Count;
        // A destroyed Unity object compares equal to null, so a dead first entry forces a rebuild
        // even when the count has not changed.
        bool dead = _list.Count > 0 && _list[0] == null;
        if (n == _count && !dead && Time.unscaledTime - _at < 300f) return;
        var t = Perf.Start(); _count = n; _at = Time.unscaledTime;
        _list.Clear(); _set.Clear();
        var mods = new HashSet<nint>();
        // Wrappers whose type is declared outside this assembly are collected by GameObject
        // pointer, and the registry pass below skips them.
        var mine = typeof(S1API.Entities.NPC).Assembly;
        try { foreach (var e in S1API.Entities.NPC.All)
                  try { if (e is not null && e.GetType().Assembly != mine && e.gameObject != null) mods.Add(e.gameObject.Pointer); }
                  catch { } }
        catch { }
        for (int i = 0; reg is not null && i < reg.Count; i++) {
            var np = reg[i];
            try {
                if (np == null || np.gameObject == null || mods.Contains(np.gameObject.Pointer)) continue;   // not one of ours
                if (np.RelationData == null || np.GetComponent<Customer>() == null) continue;   // animal or no customer
                _list.Add(np); _set.Add(np.Pointer);
            } catch { }
        }
        Perf.Stop("Locals.Find", t);
    }
}
