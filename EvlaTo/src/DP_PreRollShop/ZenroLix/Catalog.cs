/*
 * Registers item specs in insertion order with a case-insensitive id lookup, and builds each
 * item's model template once, on demand, through BuildTemplates.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DP_PreRollShop.ZenroLix
{
    /// <summary>The item registry and the model templates built for it.</summary>
    internal static class Catalog
    {
        public static readonly List<ItemSpec> Items = new List<ItemSpec>();
        /// <summary>
        /// Adding a duplicate id replaces the lookup entry, while Items keeps both specs.
        /// </summary>
        private static readonly Dictionary<string, ItemSpec> ById = new Dictionary<string, ItemSpec>(StringComparer.OrdinalIgnoreCase);

        public static void Add(ItemSpec s) { Items.Add(s); ById[s.Id] = s; }
        /// <summary>
        /// Null, empty or unknown ids give null.
        /// </summary>
        public static ItemSpec Get(string id) => string.IsNullOrEmpty(id) || !ById.TryGetValue(id, out var s) ? null : s;

        /// <summary>
        /// Builds only items that have a builder and no template. A failure is logged and skipped
        /// so the rest still build, and a null result leaves the item to be retried on the next
        /// call. A template with no parent goes under Models.Root.
        /// </summary>
        public static void BuildTemplates()
        {
            foreach (var spec in Items)
                if (spec.Template == null && spec.BuildModel != null)
                    try { spec.Template = spec.BuildModel(); if (spec.Template != null && spec.Template.transform.parent == null) spec.Template.transform.SetParent(Models.Root, false); }
                    catch (Exception ex) { Kit.Log?.Error($"Couldn't build the {spec.Name} model: {ex.Message}"); }
        }
    }
}
