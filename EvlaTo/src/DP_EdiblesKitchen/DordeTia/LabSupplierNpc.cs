using System;
using UnityEngine;
using MelonLoader;
using S1API.Entities;
using S1API.Entities.Supplier;

namespace DP_EdiblesKitchen.DordeTia
{
    // The lab's own supplier: a physical NPC that sells and delivers the lab's gear.
    public abstract class LabSupplierNpc : NPC
    {
        public override bool IsPhysical { get { return true; } }
        public override bool IsSupplier { get { return true; } }

        protected override void ConfigurePrefab(NPCPrefabBuilder b)
        {
            var d = LabHost.Def;
            var p = d.Supplier;
            b.WithIdentity(p.Id, p.First, p.Last)
             .WithAppearanceDefaults(av => LabNpcs.Dress(av, p))
             .WithSpawnPosition(LabNpcs.Spots(d.Region, 7)[0])
             .WithSupplierDefaults(s =>
             {
                 // With no stations the top price stays 0, so the base limit comes to 0 before the
                 // minimums below.
                 float top = 0;
                 foreach (var sp in d.Stations) top = Mathf.Max(top, sp.Price);
                 float mult = 1f;
                 // If the multiplier callback throws, 1 is used; a negative multiplier counts as
                 // 0.
                 try { mult = Mathf.Max(0f, ZenroLix.Kit.PriceMultiplier?.Invoke() ?? 1f); } catch { }
                 // For example, a top price of 12000 at multiplier 1 gives 14400, which rounds up
                 // to 14500.
                 float unit = Mathf.Ceil(top * mult * 1.2f / 500f) * 500f; // the dearest station's price, with the price multiplier and a mark-up, rounded up to 500
                 // The master supplier serves every lab, so its order limits are higher.
                 bool master = LabNpcs.IsMasterSupplier();
                 // Master: at least 25000 and at least 80000 or unit plus 4000. Otherwise: unit,
                 // and the larger of 8000 and unit plus 4000.
                 s.WithOrderLimits(master ? Mathf.Max(unit, 25000f) : unit, master ? Mathf.Max(80000f, unit + 4000f) : Mathf.Max(8000f, unit + 4000f));
                 var items = LabNpcs.AllLabItems();
                 foreach (var item in items) s.WithDeliveryItem(item);
                 if (master) ZenroLix.Kit.Log?.Msg(d.Title + ": " + p.First + " stocks " + items.Count + " item(s) for every running lab: " + string.Join(", ", items) + ".");
                 // Deliveries go to the lab's stash when one is set.
                 var old = LabHost.StashDrop;
                 if (!string.IsNullOrEmpty(old)) s.WithStashDeadDrop(old);
                 s.WithRecommendationMessage(master ? "My friend <NAME> supplies every lab in town. I've passed your number on." : "My friend <NAME> sorts out everything for " + d.KindName.ToLowerInvariant() + ". I've passed your number on.")
                  .WithUnlockHint("You can now order lab gear from <NAME>.");
             });
        }

        protected override void OnCreated()
        {
            base.OnCreated();
            // A failed appearance build is ignored, so the supplier is still registered below.
            try { Appearance.Build(); } catch { }
            LabNpcs.SupplierNpc = this;
        }
    }
}
