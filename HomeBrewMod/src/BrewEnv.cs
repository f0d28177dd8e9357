using DordeTia;
using UnityEngine;

namespace HomeBrewMod
{
    // Where a brew stands: a ferment kept dark and at 70-80 F comes out a quality step better
    // (the fermenters' descriptions and Earl's intro). The stations' rank locks go to WsRank.
    internal static class BrewEnv
    {
        internal const float WarmMin = 21.1f, WarmMax = 26.7f;   // 70-80 F in the game's Celsius

        /// <summary>LabDef.FinishQuality: a fermenting batch finished warm and dark gains a step, up to 4.</summary>
        internal static int Adjust(LabStations.Station st, int q)
        {
            var go = st?.P?.Go;
            if (go == null || st.Spec.Verb != "Fermenting") return q;
            var pos = go.transform.position;
            float t = AcBoost.TempAt(pos);
            return t >= WarmMin && t <= WarmMax && Dark(go, pos) ? Mathf.Min(q + 1, 4) : q;
        }

        /// <summary>No lit lamp (point or spot light, not the station's own) reaches the spot.</summary>
        internal static bool Dark(GameObject station, Vector3 pos)
        {
            foreach (var l in Object.FindObjectsOfType<Light>())
            {
                if (l == null || !l.enabled || l.intensity <= 0f || l.type == LightType.Directional) continue;
                if (l.transform.IsChildOf(station.transform)) continue;
                if ((l.transform.position - pos).sqrMagnitude <= l.range * l.range) return false;
            }
            return true;
        }

        /// <summary>Each station in BrewCore.Locks is gated at its rank (tier 1..4 is Hoodlum..Bagman).</summary>
        internal static void ApplyRankLocks()
        {
            if (WsRank.Items.Count == 0)
                foreach (var (id, tier, _) in BrewCore.Locks) WsRank.Items[id] = (tier, 1);
            WsRank.Tick();
        }
    }
}
