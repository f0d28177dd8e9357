/*
 * Keeps every registered item spec in insertion order and in a case-insensitive id lookup, and
 * builds each spec's template model on request.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZenroLix
{
    internal static class Catalog
    {
        public static readonly List<ItemSpec> Items = new List<ItemSpec>();
        private static readonly Dictionary<string, ItemSpec> ById =
            new Dictionary<string, ItemSpec>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A repeated id replaces the lookup entry, but both specs stay in Items.
        /// </summary>
        public static void Add(ItemSpec s) { Items.Add(s); ById[s.Id] = s; }
        public static ItemSpec Get(string id) => string.IsNullOrEmpty(id) ? null : (ById.TryGetValue(id, out var s) ? s : null);

        public static void BuildTemplates()
        {
            foreach (var s in Items)
            {
                // Specs that are already built or have no builder are skipped, so a later call
                // only retries specs whose earlier build threw or that were added since.
                if (s.Template != null || s.BuildModel == null) continue;
                try
                {
                    s.Template = s.BuildModel();
                    // A model the builder left without a parent is placed under Models.Root.
                    if (s.Template != null && s.Template.transform.parent == null)
                        s.Template.transform.SetParent(Models.Root, false);
                }
                catch (Exception e) { Kit.Log?.Error($"Couldn't build the {s.Name} model: {e.Message}"); }
            }
        }
    }
}
