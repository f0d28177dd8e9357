/*
 * A physical supplier NPC whose prefab is built from the lab definition's Supplier person: its
 * identity, its appearance and the first of seven spots in the lab's region. Its order limits come
 * from the priciest station scaled by the price multiplier. A master supplier gets higher floors
 * and carries every running lab's items. OnCreated builds the appearance and stores the instance
 * in LabNpcs.SupplierNpc.
 */
using UnityEngine;
using DP_PillPress.ElleFen;
using DP_PillPress.ZenroLix;
using S1API.Entities;
using S1API.Entities.Supplier;

namespace DP_PillPress.DordeTia
{
    /// <summary>
    /// The lab's supplier: delivers every lab item, with order limits sized to the dearest station.
    /// </summary>
    public abstract class LabSupplierNpc : NPC
    {
        public override bool IsPhysical => true;
        public override bool IsSupplier => true;

        protected LabSupplierNpc() { }

        protected override void ConfigurePrefab(NPCPrefabBuilder b)
        {
            var d = LabHost.Def;
            PersonSpec p = d.Supplier;
            b.WithIdentity(p.Id, p.First, p.Last)
             .WithAppearanceDefaults(av => LabNpcs.Dress(av, p))
             .WithSpawnPosition(LabNpcs.Spots(d.Region, 7)[0])
             .WithSupplierDefaults(s =>
             {
                 float ceiling = 0;
                 // Ceiling is the highest price among the lab's stations.
                 foreach (var st in d.Stations) ceiling = Mathf.Max(ceiling, st.Price);
                 // 20% headroom at the current price multiplier, rounded up to 500
                 float mult = 1f; try { mult = Mathf.Max(0, Kit.PriceMultiplier?.Invoke() ?? 1f); } catch { }
                 // E.g. a ceiling of 3000 at multiplier 1 gives 3600, which rounds up to 4000.
                 float per = Mathf.Ceil(ceiling * mult * 1.2f / 500f) * 500f;
                 bool master = LabNpcs.IsMasterSupplier();     // the master supplier carries every running lab's items
                 // The first limit is per, at least 25000 for the master. The second is per + 4000
                 // with a floor of 8000, or 80000 for the master; e.g. per 4000 gives 4000 and
                 // 8000 for an ordinary supplier.
                 s.WithOrderLimits(master ? Mathf.Max(per, 25000f) : per, master ? Mathf.Max(80000, per + 4000) : Mathf.Max(8000, per + 4000));
                 var items = LabNpcs.AllLabItems();
                 foreach (var id in items) s.WithDeliveryItem(id);
                 if (master) Kit.Log?.Msg(d.Title + ": " + p.First + " stocks " + items.Count + " item(s) for every running lab: " + string.Join(", ", items) + ".");
                 string stash = LabHost.StashDrop;
                 // A stash dead drop is set only when LabHost provides one.
                 if (!string.IsNullOrEmpty(stash)) s.WithStashDeadDrop(stash);
                 s.WithRecommendationMessage(master
                     ? "My friend <NAME> supplies every lab in town. I've passed your number on."
                     : "My friend <NAME> sorts out everything for " + d.KindName.ToLowerInvariant() + ". I've passed your number on.");
                 s.WithUnlockHint("You can now order lab gear from <NAME>.");
             });
        }

        protected override void OnCreated()
        {
            base.OnCreated();
            // A failed appearance build is ignored, and the instance is still registered below.
            try { Appearance.Build(); } catch { }
            LabNpcs.SupplierNpc = this;
        }
    }
}
