/*
 * Keeps a reused list of Info wrappers over the game's NPC registry, rebuilt in place when All is
 * read and the last rebuild is at least one unscaled second old. Info objects are kept per native
 * pointer across rebuilds, so the movement, nav agent and ID they fetch lazily survive refreshes.
 * Reset clears the list and the key map and forces the next read to rebuild.
 */
using System.Collections.Generic;
using UnityEngine;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Combat;
using NavAgent = UnityEngine.AI.NavMeshAgent;

namespace Schedule2;

static class Npcs
{
    internal sealed class Info
    {
        public nint Key;
        public NPC Npc;
        NPCMovement _move;
        NavAgent _agent;
        Transform _agentTr;
        bool _haveMove;
        string _id;
        bool _haveId;

        /// <summary>
        /// The first read fetches the movement, its agent and the agent's transform together; if
        /// any step throws, the rest stay null and the lookup is not retried.
        /// </summary>
        public NPCMovement Move { get { if (!_haveMove) { _haveMove = true; try { _move = Npc.Movement; _agent = _move != null ? _move._agent : null; _agentTr = _agent != null ? _agent.transform : null; } catch { } } return _move; } }
        public NavAgent Agent { get { _ = Move; return _agent; } }
        public Transform AgentTr { get { _ = Move; return _agentTr; } }
        /// <summary>
        /// Cached like Move; a null or throwing Npc.ID becomes an empty string.
        /// </summary>
        public string Id { get { if (!_haveId) { _haveId = true; try { _id = Npc.ID ?? ""; } catch { _id = ""; } } return _id; } }
    }

    static readonly List<Info> _list = new();
    static readonly Dictionary<nint, Info> _byKey = new();
    static readonly HashSet<nint> _seen = new();
    static float _at = -10f;
    static int _count = -1;

    public static List<Info> All
    {
        get
        {
            float now = Time.unscaledTime;
            // Under one second since the last rebuild, the same list is returned untouched; a
            // clock reading earlier than the last rebuild forces a rebuild. Every caller shares
            // this one list object.
            if (now - _at < 1f && now >= _at) return _list;
            _at = now;
            try
            {
                var reg = NPCManager.NPCRegistry;
                int c = reg != null ? reg.Count : 0;
                _list.Clear();
                _seen.Clear();
                for (int i = 0; i < c; i++)
                {
                    var n = reg[i];
                    if (n == null) continue;
                    nint key = n.Pointer;
                    // A wrapper is reused while its pointer is known and its Npc is non-null, so
                    // its cached lookups persist; otherwise a fresh one replaces it.
                    if (!_byKey.TryGetValue(key, out var inf) || inf.Npc == null) { inf = new Info { Key = key, Npc = n }; _byKey[key] = inf; }
                    _list.Add(inf);
                    _seen.Add(key);
                }
                // Stale keys are pruned only after more than 32 extra entries build up; with 50
                // live NPCs, up to 82 entries are kept before a sweep.
                if (_byKey.Count > _list.Count + 32)
                {
                    var dead = new List<nint>();
                    foreach (var k in _byKey.Keys) if (!_seen.Contains(k)) dead.Add(k);
                    foreach (var k in dead) _byKey.Remove(k);
                }
                _count = c;
            }
            catch { }
            return _list;
        }
    }

    public static void Reset() { _list.Clear(); _byKey.Clear(); _at = -10f; }
}
