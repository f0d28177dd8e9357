/*
 * Keeps the pack's custom items in an ordered list plus a case-insensitive id index, and builds
 * each item's model template once when asked.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using Schedule2;
using UnityEngine;
using UnityEngine.Rendering;

namespace DP_VapeLab.ZenroLix;

// The pack's custom items, looked up by id.
internal static class Catalog
{
    public static readonly List<ItemSpec> Items = new();
    private static readonly Dictionary<string, ItemSpec> ById = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A repeated id is listed twice in Items, while the index keeps only the later spec.
    /// </summary>
    public static void Add(ItemSpec s) { Items.Add(s); ById[s.Id] = s; }

    public static ItemSpec Get(string id)
        => !string.IsNullOrEmpty(id) && ById.TryGetValue(id, out var s) ? s : null;

    // Builds each item's model once, keeping it under the models root.
    public static void BuildTemplates()
    {
        foreach (var s in Items)
            if (s.Template == null && s.BuildModel != null)
            {
                // A failed build is logged and leaves Template null, so a later call tries that
                // item again.
                try
                {
                    s.Template = s.BuildModel();
                    // Only a model the builder left unparented is moved under the models root.
                    if (s.Template != null && s.Template.transform.parent == null)
                        s.Template.transform.SetParent(Models.Root, false);
                }
                catch (Exception e) { Kit.Log?.Error("Couldn't build the " + s.Name + " model: " + e.Message); }
            }
    }
}
