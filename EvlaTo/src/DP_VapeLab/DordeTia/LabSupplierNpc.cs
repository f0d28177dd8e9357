using MelonLoader;
using UnityEngine;
using S1API.Entities;
using S1API.Quests;
using M = DP_VapeLab.ZenroLix.Kit;

namespace DP_VapeLab.DordeTia
{
    /// <summary>
    /// The supplier of the lab gear: a physical NPC who sells the items of every running lab
    /// and delivers to the stash dead drop.
    /// </summary>
    public abstract class LabSupplierNpc : NPC
    {
        public override bool IsPhysical => true;
        public override bool IsSupplier => true;

        protected override void ConfigurePrefab(NPCPrefabBuilder b)
        {
            var d = LabHost.Def;
            var p = d.Supplier;
            b.WithIdentity(p.Id, p.First, p.Last)
                .WithAppearanceDefaults(av => LabNpcs.Dress(av, p))
                .WithSpawnPosition(LabNpcs.Spots(d.Region, 7)[0])
                .WithSupplierDefaults(s =>
                {
                    // Priciest station, scaled by the price multiplier, with headroom.
                    float priciest = 0f;
                    foreach (var st in d.Stations) priciest = Mathf.Max(priciest, st.Price);
                    float mult = 1f;
                    // A multiplier that throws or is missing counts as 1, and a negative one
                    // counts as 0.
                    try { mult = Mathf.Max(0f, M.PriceMultiplier?.Invoke() ?? 1f); } catch { }
                    // Priciest station price times the multiplier, plus 20%, rounded up to 500. A
                    // 3000 station at 1× gives 3600, so 4000.
                    float cap = Mathf.Ceil(priciest * mult * 1.2f / 500f) * 500f;
                    // The master supplier gets higher order limits.
                    bool master = LabNpcs.IsMasterSupplier();
                    // Without the master, the limits are the cap and the larger of 8000 and cap +
                    // 4000, so a 4000 cap gives 4000 and 8000. The master's limits are at least
                    // 25000 and 80000.
                    s.WithOrderLimits(master ? Mathf.Max(cap, 25000f) : cap, master ? Mathf.Max(80000f, cap + 4000f) : Mathf.Max(8000f, cap + 4000f));
                    var stock = LabNpcs.AllLabItems(); // the items of every running lab
                    foreach (var it in stock) s.WithDeliveryItem(it);
                    if (master) M.Log?.Msg(d.Title + ": " + p.First + " stocks " + stock.Count + " item(s) for every running lab: " + string.Join(", ", stock) + ".");
                    var drop = LabHost.StashDrop;
                    // The dead drop is set only when one is named.
                    if (!string.IsNullOrEmpty(drop)) s.WithStashDeadDrop(drop);
                    s.WithRecommendationMessage(master ? "My friend <NAME> supplies every lab in town. I've passed your number on." : "My friend <NAME> sorts out everything for " + d.KindName.ToLowerInvariant() + ". I've passed your number on.");
                    s.WithUnlockHint("You can now order lab gear from <NAME>.");
                });
        }

        protected override void OnCreated()
        {
            base.OnCreated();
            // A failed appearance build is ignored, and the NPC still registers as the supplier.
            try { Appearance.Build(); } catch { }
            LabNpcs.SupplierNpc = this;
        }
    }
}
