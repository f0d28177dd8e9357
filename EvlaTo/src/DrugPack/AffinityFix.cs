using System;
using HarmonyLib;
using MelonLoader;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Product;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

namespace DrugPack
{
    /// <summary>
    /// Keeps a customer from freezing mid sale: when affinity is adjusted,
    /// any drug type on the customer without an affinity entry gets a neutral one.
    ///
    /// Patches AdjustAffinity and its two RPC methods on the customer. One bad frame
    /// must never take the mod's Update down with it.
    /// </summary>
    internal static class AffinityFix
    {
        /// <summary>
        /// This is a running total across the session. Update compares it before and after a sweep
        /// to decide whether to log.
        /// </summary>
        private static int _added;
        /// <summary>
        /// The list of drug types is filled on the first sweep that finds customers and is reused
        /// after that.
        /// </summary>
        private static EDrugType[] _types;
        private static Action<string> _log;

        /// <param name="log">status sink, may be null</param>
        public static void Apply(Harmony h, Action<string> log)
        {
            _log = log;
            try
            {
                // The two RPC names carry a numeric suffix. If a name no longer exists,
                // AccessTools returns null and only that method goes unpatched.
                foreach (var name in new[] { "AdjustAffinity", "RpcLogic___AdjustAffinity_3036964899", "RpcWriter___Server_AdjustAffinity_3036964899" })
                {
                    var m = AccessTools.Method(typeof(Customer), name);
                    if (m == null) continue;
                    // A prefix runs before the original, so the missing entry exists by the time
                    // the original reads the list.
                    h.Patch(m, prefix: new HarmonyMethod(typeof(AffinityFix), nameof(Prefix)));
                }
                if (log != null) log("Deal fix: customers accept every drug type the labs make (no more freeze after selling poppy or pill products).");
            }
            catch (Exception e)
            {
                if (log != null) log("Deal fix couldn't start: " + e.Message);
            }
        }

        /// <summary>
        /// This prefix returns void, so the original always runs. The parameter name drugType must
        /// match the original's parameter for Harmony to pass it in.
        /// </summary>
        private static void Prefix(Customer __instance, EDrugType drugType)
        {
            // Errors are swallowed so a bad customer can never block the affinity change itself.
            try { Ensure(__instance, drugType); } catch { }
        }

        /// <summary>
        /// Returns true only when an entry was added. It returns false for a null customer, null
        /// data, a null list, or a type that is already present. Null entries in the list are
        /// skipped.
        /// </summary>
        public static bool Ensure(Customer c, EDrugType type)
        {
            var data = c?.currentAffinityData;
            var l = data?.ProductAffinities;
            if (l == null) return false;
            for (int i = 0; i < l.Count; i++) { var e = l[i]; if (e != null && e.DrugType == type) return false; }
            var added = new ProductTypeAffinity();
            added.DrugType = type;
            // An affinity of 0 gives the new type a neutral starting point, neither liked nor
            // disliked.
            added.Affinity = 0f;
            l.Add(added);
            _added++;
            return true;
        }

        // Catch-up: a save that already has a stuck customer needs the entry now,
        // not at their next affinity change. Runs every 20 s and only touches registry
        // customers; costs nothing once caught up.
        private static float _sweepAt = -1f;
        /// <summary>
        /// unscaledTime keeps sweeps running while the game is paused or time-scaled. Because
        /// _sweepAt starts at -1, the first call sweeps at once.
        /// </summary>
        public static void Update()
        {
            if (Time.unscaledTime < _sweepAt) return;
            // The next sweep is scheduled before any work, so a sweep that throws still waits the
            // full 20 seconds.
            _sweepAt = Time.unscaledTime + 20f;
            try
            {
                // Registry customers only.
                var list = new System.Collections.Generic.List<Customer>();
                var reg = NPCManager.NPCRegistry;
                for (int i = 0; reg != null && i < reg.Count; i++)
                {
                    var npc = reg[i];
                    var c = npc != null ? npc.GetComponent<Customer>() : null;
                    if (c != null) list.Add(c);
                }
                if (list.Count == 0) return;
                var before = _added;
                if (_types == null) _types = (EDrugType[])Enum.GetValues(typeof(EDrugType));
                foreach (var c in list)
                {
                    if (c == null) continue;
                    var l = c.currentAffinityData?.ProductAffinities;
                    // A list with at least as many entries as there are drug types is treated as
                    // complete and skipped without a lookup.
                    if (l == null || l.Count >= _types.Length) continue; // full => nothing to do
                    foreach (var t in _types) Ensure(c, t);
                }
                // This logs only when the sweep actually added entries, so a caught-up save stays
                // quiet.
                if (_added > before && _log != null) _log("Deal fix: gave " + (_added - before) + " customer drug-type entries a neutral starting point.");
            }
            catch { }
        }
    }
}
