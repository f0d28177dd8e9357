using System;
using System.Collections.Generic;
using DP_PoppyLab.ZenroLix;
using S1API.Entities;
using UnityEngine;

namespace DP_PoppyLab.DordeTia
{
    /// <summary>The lab's own supplier, as its data names one. It stocks every item the
    /// lab can ask for (<see cref="LabNpcs.AllLabItems"/>), with order limits sized to the
    /// priciest station.</summary>
    public abstract class LabSupplierNpc : NPC
    {
        public override bool IsPhysical => true;
        public override bool IsSupplier => true;

        protected override void ConfigurePrefab(NPCPrefabBuilder b)
        {
            LabDef d = LabHost.Def;
            PersonSpec p = d.Supplier;
            b.WithIdentity(p.Id, p.First, p.Last)
                .WithAppearanceDefaults(av => LabNpcs.Dress(av, p))
                .WithSpawnPosition(LabNpcs.Spots(d.Region, 7)[0])
                .WithSupplierDefaults(s =>
                {
                    // The order limit has to clear the priciest station with room to spare.
                    float hi3 = 0f;
                    foreach (StationSpec st3 in d.Stations) hi3 = Mathf.Max(hi3, st3.Price);
                    // The pack's price multiplier scales the limit as it scales the prices.
                    float wm = 1f;
                    // A missing or throwing multiplier counts as 1; a negative one counts as 0.
                    try { wm = Mathf.Max(0f, Kit.PriceMultiplier?.Invoke() ?? 1f); }
                    catch { }
                    // Example: priciest station 3000 at multiplier 1 gives 3600, rounded up to
                    // 4000.
                    float hi = Mathf.Ceil(hi3 * wm * 1.2f / 500f) * 500f;
                    // The master supplier serves every running lab, so its book is looser.
                    bool master = LabNpcs.IsMasterSupplier();
                    // A normal supplier gets 4000 and 8000 from that example. The master gets at
                    // least 25000 and 80000.
                    s.WithOrderLimits(master ? Mathf.Max(hi, 25000f) : hi,
                                      master ? Mathf.Max(80000f, hi + 4000f) : Mathf.Max(8000f, hi + 4000f));
                    // Everything the lab can ask for runs through this one supplier.
                    List<string> items = LabNpcs.AllLabItems();
                    foreach (string i in items) s.WithDeliveryItem(i);
                    if (master)
                        Kit.Log?.Msg(d.Title + ": " + p.First + " stocks " + items.Count + " item(s) for every running lab: " + string.Join(", ", items) + ".");
                    // A blank field leaves the default dead drop untouched.
                    string drop = LabHost.StashDrop;
                    if (!string.IsNullOrEmpty(drop)) s.WithStashDeadDrop(drop);
                    s.WithRecommendationMessage(master
                        ? "My friend <NAME> supplies every lab in town. I've passed your number on."
                        : "My friend <NAME> sorts out everything for " + d.KindName.ToLowerInvariant() + ". I've passed your number on.");
                    s.WithUnlockHint("You can now order lab gear from <NAME>.");
                });
        }

        protected override void OnCreated()
        {
            base.OnCreated();
            // Build the appearance now so the dressing shows; a failure here is ignored.
            try { Appearance.Build(); } catch { }
            // Registered only after the base setup and the appearance build have run.
            LabNpcs.SupplierNpc = this;
        }
    }
}
