/*
 * The player's side of a lab: what the inventory holds of a recipe's inputs, taking them for a
 * batch (products by units, opening packs as needed, quality averaged over the units used), and
 * handing finished items and products back. Names and icons of inputs and outputs for the screen.
 */
using System;
using System.Collections.Generic;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Schedule2;
using UnityEngine;

namespace DordeTia;

internal static class LabInv
{
    static readonly string[] Qualities = { "Trash", "Poor", "Standard", "Premium", "Heavenly" };

    public static PlayerInventory Inv => PlayerSingleton<PlayerInventory>.Instance;

    static List<ItemSlot> Slots()
    {
        var list = new List<ItemSlot>();
        var hot = Inv?.hotbarSlots;
        for (int i = 0; hot != null && i < hot.Count; i++) if (hot[i] != null) list.Add(hot[i]);
        return list;
    }

    /// <summary>A product input matches its named product, or any of the game's own products of its
    /// drug type ("your weed, any strain"): a lab's products, whose ids carry their family, are not.</summary>
    public static bool Matches(InputSpec i, ProductItemInstance p)
    {
        if (i == null || p == null) return false;
        if (i.Product != null) return string.Equals(p.ID, LabHost.Def.Product(i.Product)?.Id, StringComparison.OrdinalIgnoreCase);
        var d = p.Definition?.TryCast<ProductDefinition>();
        return i.AnyOfType && d != null && MixGuard.Family(p.ID) == "game" && (int)d.DrugType == (int)(i.Type ?? LabHost.Def.InputType);
    }

    /// <summary>Units in one item: a pack holds its packaging's quantity, a loose one is one.</summary>
    public static int Per(ProductItemInstance p) => Math.Max(1, p?.AppliedPackaging?.Quantity ?? 1);

    public static int Have(InputSpec i) => LabWorkers.HaveIn(i, Slots());

    /// <summary>Takes n of an input from the inventory, all or nothing, adding the products'
    /// qualities (weighted by units) to qsum and qn. A part-used pack goes back loose.</summary>
    public static bool Take(InputSpec i, int n, ref int qsum, ref int qn)
    {
        var slots = Slots();
        if (LabWorkers.HaveIn(i, slots) < n) return false;
        int left = n;
        foreach (var slot in slots)
        {
            if (left <= 0) break;
            var inst = slot.ItemInstance;
            if (inst == null) continue;
            if (i.Item != null)
            {
                if (!string.Equals(inst.ID, i.Item, StringComparison.OrdinalIgnoreCase)) continue;
                int take = Math.Min(slot.Quantity, left);
                slot.ChangeQuantity(-take, false);
                left -= take;
                continue;
            }
            var p = inst.TryCast<ProductItemInstance>();
            if (!Matches(i, p)) continue;
            int per = Per(p), q = (int)p.Quality;
            int items = Math.Min(p.Quantity, (left + per - 1) / per);
            int used = Math.Min(items * per, left);
            var def = p.Definition?.TryCast<ProductDefinition>();
            var pack = p.AppliedPackaging;
            slot.ChangeQuantity(-items, false);
            qsum += q * used; qn += used; left -= used;
            if (items * per > used && def != null) Put(new ProductItemInstance(def, items * per - used, (EQuality)q, null));
            if (pack != null) Put(pack.GetDefaultInstance(items));
        }
        return left <= 0;
    }

    static void Put(ItemInstance it)
    {
        if (it != null) WsInvPut.Add(Inv, it);
    }

    /// <summary>Gives n of an item or product (products at quality q, a negative q as Standard)
    /// while they fit; returns how many went in.</summary>
    public static int Give(string id, int q, int n)
    {
        ItemDefinition def = null;
        try { def = Registry.GetItem(id); } catch { }
        var inv = Inv;
        if (def == null || inv == null) return 0;
        var pd = def.TryCast<ProductDefinition>();
        int given = 0, limit = Math.Max(1, def.StackLimit);
        while (given < n)
        {
            int k = Math.Min(limit, n - given);
            ItemInstance it = pd != null
                ? new ProductItemInstance(pd, k, (EQuality)Mathf.Clamp(q < 0 ? 2 : q, 0, 4), null)
                : def.GetDefaultInstance(k);
            if (it == null || !WsInvPut.Fits(inv, it, k)) break;
            WsInvPut.Add(inv, it);
            given += k;
        }
        return given;
    }

    /// <summary>Gives n packs of a product at quality q in the given packaging.</summary>
    public static void GiveProduct(ProductDefinition p, int q, int n, PackagingDefinition pack)
        => Put(new ProductItemInstance(p, n, (EQuality)Mathf.Clamp(q, 0, 4), pack));

    public static void GiveItem(ItemDefinition def, int n) => Put(def?.GetDefaultInstance(n));

    public static string QualityName(int q) => Qualities[Mathf.Clamp(q, 0, 4)];

    public static string ItemName(string id)
    {
        var own = LabHost.Def?.Item(id);
        if (own != null) return own.Name;
        try { return Registry.GetItem(id)?.Name ?? id; } catch { return id; }
    }

    public static string NameOf(InputSpec i)
    {
        if (!string.IsNullOrEmpty(i.Label)) return i.Label;
        if (i.Item != null) return ItemName(i.Item);
        if (i.Product != null) return LabHost.Def.Product(i.Product)?.Name ?? i.Product;
        return "any " + LabHost.Def.InputName;
    }

    /// <summary>The id of a product of the drug type: one the player carries, else one the game knows.</summary>
    public static string AnyOfTypeId(S1API.Products.DrugType t)
    {
        foreach (var slot in Slots())
        {
            var d = slot.ItemInstance?.Definition?.TryCast<ProductDefinition>();
            if (d != null && (int)d.DrugType == (int)t) return d.ID;
        }
        var all = ProductManager.Instance?.AllProducts;
        for (int i = 0; all != null && i < all.Count; i++)
            if (all[i] != null && (int)all[i].DrugType == (int)t) return all[i].ID;
        return null;
    }

    static Sprite IconOfId(string id)
    {
        try { return id == null ? null : Registry.GetItem(id)?.Icon; } catch { return null; }
    }

    public static Sprite IconOf(InputSpec i) =>
        IconOfId(i.Item ?? (i.Product != null ? LabHost.Def.Product(i.Product)?.Id : AnyOfTypeId(i.Type ?? LabHost.Def.InputType)));

    public static Sprite IconOfOutput(RecipeSpec r) =>
        IconOfId(r.OutProduct != null ? LabHost.Def.Product(r.OutProduct)?.Id : r.OutItem);
}
