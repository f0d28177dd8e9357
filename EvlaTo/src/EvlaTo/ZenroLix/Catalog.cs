/*
 * Registry of item specs. Add keeps them in insertion order in Items and indexes them by Id
 * case-insensitively; a repeated Id replaces the earlier one in the lookup but not in the list.
 * Get returns null for an empty or unknown id. BuildTemplates builds each missing model once.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Storage;
using UnityEngine;

namespace EvlaTo.ZenroLix
{
    internal static class Catalog
    {
        public static readonly List<ItemSpec> Items = new();
        static readonly Dictionary<string, ItemSpec> ById = new(StringComparer.OrdinalIgnoreCase);

        public static void Add(ItemSpec s) { Items.Add(s); ById[s.Id] = s; }

        public static ItemSpec Get(string id) => !string.IsNullOrEmpty(id) && ById.TryGetValue(id, out var s) ? s : null;

        // Builds the model template of every item that has a builder but no template yet
        public static void BuildTemplates()
        {
            foreach (var sp in Items)
            {
                if (sp.Template != null || sp.BuildModel == null) continue;
                try
                {
                    sp.Template = sp.BuildModel();
                    // Templates the builder already parented stay where they are; loose ones go
                    // under Models.Root.
                    if (sp.Template != null && sp.Template.transform.parent == null)
                        sp.Template.transform.SetParent(Models.Root, false);
                }
                catch (Exception e) { Kit.Log?.Error($"Couldn't build the {sp.Name} model: " + e.Message); }
            }
        }
    }
}
