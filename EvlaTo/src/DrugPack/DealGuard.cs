using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using MelonLoader;
using UnityEngine;

namespace DrugPack
{
    /// <summary>
    /// Drops repeated deal hand-overs: the same contract handed over again within 8 seconds, the
    /// same customer's client hand-over again within 3 seconds, and a second deal completion popup
    /// within 1.5 seconds are skipped. The first call of each goes through untouched.
    /// </summary>
    internal static class DealGuard
    {
        private const string Flag = "EldeLio.DealGuard";
        private static int _dropped;

        public static void Patch()
        {
            try
            {
                // This uses the same process-wide flag as the other patches, so the prefixes are
                // never added twice.
                if (AppDomain.CurrentDomain.GetData(Flag) != null) return;
                AppDomain.CurrentDomain.SetData(Flag, "on");
                var h = new HarmonyLib.Harmony(Flag);
                Hook(h, typeof(Il2CppScheduleOne.Economy.Customer), "ProcessHandover", "HandoverPrefix");
                Hook(h, typeof(Il2CppScheduleOne.Economy.Customer), "ProcessHandoverClient", "ClientPrefix");
                Hook(h, typeof(Il2CppScheduleOne.UI.DealCompletionPopup), "PlayPopup", "PopupPrefix");
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[Drug Pack] Deal guard couldn't start: " + ex.Message);
            }
        }

        private static void Hook(HarmonyLib.Harmony h, Type t, string name, string prefix)
        {
            try
            {
                var m = AccessTools.DeclaredMethod(t, name);
                if (m != null)
                    h.Patch(m, prefix: new HarmonyMethod(typeof(DealGuard).GetMethod(prefix, BindingFlags.Static | BindingFlags.NonPublic)));
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[Drug Pack] Deal guard: " + name + " (" + ex.Message + ")");
            }
        }

        // Same key again inside the window is skipped entirely.
        private static bool Seen(Dictionary<IntPtr, float> map, IntPtr key, float window)
        {
            // A zero pointer is never tracked, so such calls always go through.
            if (key == IntPtr.Zero) return false;
            // Unscaled time keeps the windows the same length under pause or a changed time scale.
            float now = Time.unscaledTime;
            // A skipped repeat doesn't refresh the stored time, so the window runs from the last
            // call that passed. With an 8s window, calls at 0s, 5s and 9s give pass, skip, pass.
            if (map.TryGetValue(key, out var last) && now - last < window)
            {
                _dropped++;
                // This logs at most once every 30s. _dropped counts skips from both maps.
                if (now - _loggedAt > 30f) { _loggedAt = now; MelonLogger.Msg($"[Drug Pack] Dropped a repeated deal hand-over ({_dropped} so far) - kept the game from looping."); }
                return true;
            }
            // Past 200 keys the whole map is forgotten, so a repeat that arrives right after a
            // clear goes through.
            if (map.Count > 200) map.Clear();
            map[key] = now;
            return false;
        }

        // Contract handover: the same contract again within 8s is skipped.
        private static bool HandoverPrefix(Il2CppScheduleOne.Economy.Customer __instance, Il2CppScheduleOne.Quests.Contract contract)
        {
            // Returning false skips the game's method. A null contract or any exception lets it
            // run.
            try { return contract == null || !Seen(Contracts, contract.Pointer, 8f); }
            catch { return true; }
        }

        // Client hand-over: the same customer again within 3s is skipped.
        private static bool ClientPrefix(Il2CppScheduleOne.Economy.Customer __instance)
        {
            try { return __instance == null || !Seen(Clients, __instance.Pointer, 3f); }
            catch { return true; }
        }

        // The deal-done popup shows at most once per 1.5s.
        private static bool PopupPrefix()
        {
            float now = Time.unscaledTime;
            // _popupAt starts at -10, so the first popup always shows.
            if (now - _popupAt < 1.5f) return false;
            _popupAt = now;
            return true;
        }

        private static readonly Dictionary<IntPtr, float> Contracts = new Dictionary<IntPtr, float>();
        private static readonly Dictionary<IntPtr, float> Clients = new Dictionary<IntPtr, float>();
        private static float _popupAt = -10f;
        /// <summary>
        /// This starts at -100, so the first dropped repeat is logged at once.
        /// </summary>
        private static float _loggedAt = -100f;
    }
}
