/*
 * Written from its callers: Schedule2Game's PropKit* patches, the Treehouse Hideout's TreeLot (Register, Tick,
 * Reset) and the House Builder, which reads Specs and each spec's Owned, Frame, Centre, W, D and
 * Name by reflection. A mod registers a lot by code; once the lot's frame exists, Tick builds its
 * home: a game property under the frame, its bounds a box W wide, D deep and `height` high at
 * Centre. A code no place of the world has is the kit's: its saved data waits in the spec until the
 * home is built, then loads through the game's own LoadProperty, and its held employees follow.
 */
using System;
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Property;
using UnityEngine;

namespace Schedule2.Game
{
    internal static class PropKit
    {
        internal sealed class Spec
        {
            public string Code, Name;
            /// <summary>The lot's home, null until Tick builds it.</summary>
            public Property Prop;
            public Func<Transform> Frame;
            public Func<bool> Owned;
            public Vector3 Centre;
            public float W, D, Height;
            /// <summary>The saved data that waits for the home, with its JSON and the save's file name.</summary>
            public PropertyData Pending;
            public string PendingJson, PendingFile;
        }

        public static readonly Dictionary<string, Spec> Specs = new Dictionary<string, Spec>(StringComparer.OrdinalIgnoreCase);

        /// <summary>True while the kit itself hands a held property's data to the game's loader.</summary>
        internal static bool OurLoad;

        internal static Spec Find(string code) => code != null && Specs.TryGetValue(code, out var s) ? s : null;

        /// <summary>A registered lot's code, or any code no place of the world carries.</summary>
        internal static bool IsOurs(string code)
        {
            if (string.IsNullOrEmpty(code)) return false;
            if (Specs.ContainsKey(code)) return true;
            var all = Property.Properties;
            for (int i = 0; all != null && i < all.Count; i++)
                if (all[i] != null && all[i].PropertyCode == code) return false;
            return true;
        }

        internal static bool IsOurs(Property p)
        {
            if (p == null) return false;
            foreach (var s in Specs.Values) if (s.Prop == p) return true;
            return false;
        }

        internal static void SetOwned(Property p) => p.SetOwned();

        /// <summary>Registers a lot, or fills in the spec its held data made; nothing here reads the last flag.</summary>
        internal static void Register(string code, string name, Func<Transform> frame, Vector3 centre, float w, float d, Func<bool> owned, float height, bool listed)
        {
            var s = Find(code);
            if (s == null) Specs[code] = s = new Spec { Code = code };
            s.Name = name; s.Frame = frame; s.Centre = centre; s.W = w; s.D = d; s.Owned = owned; s.Height = height;
        }

        /// <summary>Once a frame: builds the homes whose frame exists, loads what waited for them, keeps ownership in step.</summary>
        internal static void Tick()
        {
            PropKitSave.Hook();
            foreach (var s in Specs.Values)
            {
                try
                {
                    if (s.Prop == null) Build(s);
                    if (s.Prop != null && !s.Prop.IsOwned && s.Owned != null && s.Owned()) SetOwned(s.Prop);
                }
                catch (Exception ex) { S2Game.L.Warning("Properties: " + s.Code + ": " + ex.Message); }
            }
        }

        private static void Build(Spec s)
        {
            var frame = s.Frame?.Invoke();
            if (frame == null) return;
            var go = new GameObject("PropKit_" + s.Code);
            go.transform.SetParent(frame, false);
            go.transform.localPosition = s.Centre;
            var p = go.AddComponent<Property>();
            p.PropertyCode = s.Code; p.PropertyName = s.Name;
            var bounds = new GameObject("Bounds");
            bounds.transform.SetParent(go.transform, false);
            var box = bounds.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = new Vector3(s.W, s.Height, s.D);
            box.center = new Vector3(0f, s.Height * 0.5f, 0f);
            p.propertyBoundsColliders = new[] { box };
            s.Prop = p;
            S2Game.L.Msg("Properties: " + s.Name + " is built.");
            if (s.Pending != null)
            {
                OurLoad = true;
                try { Singleton<PropertyManager>.Instance.LoadProperty(s.Pending, s.PendingJson); }
                finally { OurLoad = false; }
                s.Pending = null; s.PendingJson = null; s.PendingFile = null;
            }
            PropKitStaff.Replay(s.Code);
        }

        /// <summary>The save is left: every lot and held employee is forgotten, and the homes go.</summary>
        internal static void Reset()
        {
            foreach (var s in Specs.Values) if (s.Prop != null) UnityEngine.Object.Destroy(s.Prop.gameObject);
            Specs.Clear();
            OurLoad = false;
            PropKitStaff.Reset();
        }
    }
}
