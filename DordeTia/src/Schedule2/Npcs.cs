/*
 * Wraps registry NPCs in Info records keyed by native pointer. Records are reused across rebuilds,
 * so each NPC's movement, agent and ID lookups run only once. All rebuilds the list at most once a
 * second. Reset drops everything. NpcCompat reads a movement's capsule collider through a direct
 * field and, after the first failure, through GetComponent.
 */
using System.Collections.Generic;
using Il2CppScheduleOne.NPCs;
using UnityEngine;

namespace Schedule2;

internal static class NpcCompat {
    static bool _no;

    // Out of line, so a game build without the field fails here and Cap falls back.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static CapsuleCollider Field(NPCMovement m) => m._capsuleCollider;

    internal static CapsuleCollider Cap(NPCMovement m) {
        if (m == null) return null;
        if (!_no) {
            try { return Field(m); } catch (System.Exception) { _no = true; }
        }
        return m.GetComponent<CapsuleCollider>();
    }
}

internal static class Npcs {
    internal sealed class Info {
        public nint Key;
        public Il2CppScheduleOne.NPCs.NPC Npc;
        NPCMovement _move;
        UnityEngine.AI.NavMeshAgent _agent;
        Transform _agentTr;
        bool _haveMove;
        /// <summary>
        /// _haveMove is set before the lookup, so a throwing lookup leaves Move, Agent and AgentTr
        /// null for good instead of retrying on every read.
        /// </summary>
        public NPCMovement Move { get { if (!_haveMove) { _haveMove = true; try { _move = Npc.Movement; _agent = _move != null ? _move._agent : null; _agentTr = _agent != null ? _agent.transform : null; } catch { } } return _move; } }
        public UnityEngine.AI.NavMeshAgent Agent { get { _ = Move; return _agent; } }
        public Transform AgentTr { get { _ = Move; return _agentTr; } }
        string _id; bool _haveId;
        /// <summary>
        /// Id becomes an empty string when the NPC's ID is null or reading it throws, and it is
        /// read only once.
        /// </summary>
        public string Id { get { if (!_haveId) { _haveId = true; try { _id = Npc.ID ?? ""; } catch { _id = ""; } } return _id; } }
    }

    static readonly List<Info> _list = new();
    static readonly Dictionary<nint, Info> _byKey = new();
    static readonly HashSet<nint> _seen = new();
    static float _at = -10f;
    static int _count = -1;

    public static List<Info> All {
        get {
            float t = Time.unscaledTime;
            // The t >= _at check forces a rebuild whenever the clock reads earlier than the last
            // build.
            if (t - _at < 1f && t >= _at) return _list;
            _at = t;
            try {
                var reg = Il2CppScheduleOne.NPCs.NPCManager.NPCRegistry;
                int n = reg != null ? reg.Count : 0;
                _list.Clear(); _seen.Clear();
                for (int i = 0; i < n; i++) {
                    var np = reg[i];
                    if (np == null) continue;
                    nint k = np.Pointer;
                    // An existing Info is kept unless its NPC was destroyed, so cached lookups
                    // survive rebuilds. A pointer whose old NPC is dead gets a fresh record.
                    if (!_byKey.TryGetValue(k, out var info) || info.Npc == null) { info = new Info { Key = k, Npc = np }; _byKey[k] = info; }
                    _list.Add(info); _seen.Add(k);
                }
                // Stale keys are pruned only once more than 32 extra accumulate. For example, 40
                // live NPCs with 73 stored keys triggers a sweep, but 72 does not.
                if (_byKey.Count > _list.Count + 32) {
                    var gone = new List<nint>();
                    foreach (var kv in _byKey) if (!_seen.Contains(kv.Key)) gone.Add(kv.Key);
                    foreach (var k in gone) _byKey.Remove(k);
                }
                _count = n;
            } catch { }
            return _list;
        }
    }

    /// <summary>
    /// Setting _at back to -10 makes the next All call rebuild from the registry.
    /// </summary>
    public static void Reset() { _list.Clear(); _byKey.Clear(); _at = -10f; }
}
