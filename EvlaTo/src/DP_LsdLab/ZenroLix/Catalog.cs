/*
 * Registers the pack's item specs in insertion order and indexes them by id, ignoring case. It
 * builds each spec's model template on request and parents root models under Models.Root.
 */
using System;
using System.Collections.Generic;

namespace DP_LsdLab.ZenroLix;

/// <summary>The pack's items, listed in order and looked up by id.</summary>
internal static class Catalog
{
    public static readonly List<ItemSpec> Items = new();
    private static readonly Dictionary<string, ItemSpec> ById = new(StringComparer.OrdinalIgnoreCase);

    public static void Add(ItemSpec s)
    {
        Items.Add(s);
        // A repeated id replaces the earlier spec in the lookup, but both stay in Items.
        ById[s.Id] = s;
    }

    public static ItemSpec Get(string id)
    {
        // Null, empty or unknown ids all return null.
        if (string.IsNullOrEmpty(id) || !ById.TryGetValue(id, out var spec))
            return null;
        return spec;
    }

    /// <summary>Build the model of every item that doesn't have one yet.</summary>
    public static void BuildTemplates()
    {
        foreach (var spec in Items)
        {
            // Specs that already have a template or have no builder are skipped, so calling this
            // again builds only the missing ones.
            if (spec.Template != null || spec.BuildModel == null)
                continue;
            try
            {
                spec.Template = spec.BuildModel();
                if (spec.Template != null && spec.Template.transform.parent == null)
                    spec.Template.transform.SetParent(Models.Root, false);
            }
            catch (Exception e)
            {
                Kit.Log?.Error("Couldn't build the " + spec.Name + " model: " + e.Message);
            }
        }
    }
}
