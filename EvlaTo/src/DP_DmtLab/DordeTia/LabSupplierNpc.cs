/*
 * Defines the lab's supplier as a physical NPC whose identity, looks and spawn point come from the
 * running lab's definition. Its supplier setup sizes the order limits from the priciest station
 * and the price multiplier, stocks every item LabNpcs reports for the running labs, and sets the
 * stash dead drop when one is named. The master supplier gets larger limits and logs its stock.
 * Once created, the NPC builds its appearance and registers itself in LabNpcs.SupplierNpc.
 */
using System.Collections.Generic;
using Il2CppScheduleOne.ItemFramework;
using S1API.Avatars;
using S1API.Entities;
using S1API.Entities.Supplier;
using UnityEngine;
using DP_DmtLab.ZenroLix;

namespace DP_DmtLab.DordeTia
{
    // The lab supplier: a physical NPC who delivers the gear of every running lab.
    public abstract class LabSupplierNpc : NPC
    {
        public override bool IsPhysical { get { return true; } }
        public override bool IsSupplier { get { return true; } }

        protected override void ConfigurePrefab(NPCPrefabBuilder b)
        {
            LabDef d = LabHost.Def;
            PersonSpec p = d.Supplier;
            // The spawn point is the first of seven spots LabNpcs picks in the lab's region.
            b.WithIdentity(p.Id, p.First, p.Last)
                .WithAppearanceDefaults(av => LabNpcs.Dress(av, p))
                .WithSpawnPosition(LabNpcs.Spots(d.Region, 7)[0])
                .WithSupplierDefaults(s =>
                {
                    // Checkout cap covers the priciest single station, with some headroom.
                    float top = 0f;
                    foreach (StationSpec st in d.Stations) top = Mathf.Max(top, st.Price);
                    float mult = 1f;
                    // A failing or missing multiplier counts as 1, and a negative one is lifted to
                    // 0.
                    try { mult = Mathf.Max(0f, Kit.PriceMultiplier?.Invoke() ?? 1f); } catch { }
                    // Rounded up to the next 500 after 20% headroom: a top price of 12,000 at
                    // multiplier 1 gives 14,400, so 14,500.
                    float cap = Mathf.Ceil(top * mult * 1.2f / 500f) * 500f;
                    bool master = LabNpcs.IsMasterSupplier();
                    // Both limits grow with the cap: the master supplier's are at least 25,000 and
                    // 80,000, any other at least the cap and 8,000, with the second always at
                    // least 4,000 above the cap.
                    s.WithOrderLimits(master ? Mathf.Max(cap, 25000f) : cap, master ? Mathf.Max(80000f, cap + 4000f) : Mathf.Max(8000f, cap + 4000f));
                    List<string> items = LabNpcs.AllLabItems();
                    foreach (string id in items) s.WithDeliveryItem(id);
                    if (master)
                        Kit.Log?.Msg(d.Title + ": " + p.First + " stocks " + items.Count + " item(s) for every running lab: " + string.Join(", ", items) + ".");
                    string drop = LabHost.StashDrop;
                    // The stash dead drop is only set when LabHost names one.
                    if (!string.IsNullOrEmpty(drop)) s.WithStashDeadDrop(drop);
                    s.WithRecommendationMessage(master
                        ? "My friend <NAME> supplies every lab in town. I've passed your number on."
                        : "My friend <NAME> sorts out everything for " + d.KindName.ToLowerInvariant() + ". I've passed your number on.");
                    s.WithUnlockHint("You can now order lab gear from <NAME>.");
                });
        }

        protected LabSupplierNpc()
        {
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
