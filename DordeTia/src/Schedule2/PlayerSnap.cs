/*
 * Caches the non-null player list once per frame. On top of that, it answers whether a spot lies
 * within 80 m of any player or the camera, refreshing those positions once per frame too.
 */
using System.Collections.Generic;
using Il2CppScheduleOne.PlayerScripts;

namespace Schedule2;

// PlayerScripts.Player.PlayerList, once a frame.
internal static class PlayerSnap {
    static readonly List<Player> _l = new();
    static int _f = -1;

    public static List<Player> List() {
        if (_f == UnityEngine.Time.frameCount) return _l;
        _f = UnityEngine.Time.frameCount; _l.Clear();
        try {
            var g = Player.PlayerList;
            for (int n = g != null ? g.Count : 0, i = 0; i < n; i++) { var p = g[i]; if (p != null) _l.Add(p); }
        } catch { }
        return _l;
    }
}

// True when a player or the camera is within 80 m of the spot, or when none is known.
internal static class PinNear {
    static int _f = -1;
    static readonly List<UnityEngine.Vector3> _p = new();

    public static bool Near(UnityEngine.Vector3 spot) {
        int f = UnityEngine.Time.frameCount;
        if (f != _f) {
            _f = f; _p.Clear();
            try { foreach (var pl in PlayerSnap.List()) if (pl != null) _p.Add(pl.transform.position); } catch { }
            if (CamSnap.Pos(out var cam)) _p.Add(cam);
        }
        if (_p.Count == 0) return true;
        // 6400 is 80 squared, so comparing squared distances avoids a square root. A player 79 m
        // away gives 6241 and counts as near.
        for (int i = 0; i < _p.Count; i++) if ((_p[i] - spot).sqrMagnitude < 6400f) return true;
        return false;
    }
}
