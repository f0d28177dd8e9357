using System.Collections.Generic;
using S1API.Entities;
using S1API.GameTime;
using UnityEngine;
using DP_PillPress.ElleFen;

namespace DP_PillPress.ZenroLix;

/// <summary>
/// The pack's item catalog: each item's model is built only when the templates are built, so models
/// don't slow the boot. An item without a model builder keeps its own model.
/// </summary>
internal static class Catalog
{
    public static readonly List<ItemSpec> Items = new();
    private static readonly Dictionary<string, ItemSpec> ById = new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A repeated Id replaces the lookup entry, but both specs stay in Items.
    /// </summary>
    public static void Add(ItemSpec s) { Items.Add(s); ById[s.Id] = s; }

    /// <summary>
    /// Null, empty or unknown ids give null; ids match case-insensitively.
    /// </summary>
    public static ItemSpec Get(string id) => string.IsNullOrEmpty(id) || !ById.TryGetValue(id, out var s) ? null : s;

    public static void BuildTemplates()
    {
        foreach (var s in Items)
        {
            // Built items and items without a builder are skipped, so calling again builds only
            // what's missing, including a model whose builder failed before.
            if (s.Template != null || s.BuildModel == null) continue;
            // A template with no parent goes under Models.Root, keeping its local transform.
            try { s.Template = s.BuildModel(); if (s.Template != null && s.Template.transform.parent == null) s.Template.transform.SetParent(Models.Root, false); }
            catch (System.Exception e) { Kit.Log?.Error("Couldn't build the " + s.Name + " model: " + e.Message); }
        }
    }
}

internal static class Core
{
    // The pickup label of the pack's placed gear, kept as one name
    internal const string PickupLabel = "Hold Right Click";
    public static MelonLoader.MelonLogger.Instance Log => Kit.Log;
    // The pack's key for opening a placed station or living workspace
    public static KeyCode ViewKey => FortifyApi.UseKey;
    public static KeyCode RotateKey => Kit.RotateKey;
}
