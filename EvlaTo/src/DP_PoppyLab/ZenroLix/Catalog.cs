/*
 * Holds the item specs the machines produce: in Items in the order they were added, and in an
 * index by id that ignores case. It also builds each spec's model template when asked. Core
 * gathers a few shared settings that forward to Kit and the Fortify API.
 */
using System;
using System.Collections.Generic;
using S1API.Items;
using UnityEngine;

namespace DP_PoppyLab.ZenroLix
{
    /// <summary>The table of what the machines make.</summary>
    internal static class Catalog
    {
        public static readonly List<ItemSpec> Items = new List<ItemSpec>();

        /// <summary>
        /// Adding a second spec with the same id (ignoring case) keeps both in Items, but the index
        /// then points to the newer one.
        /// </summary>
        public static void Add(ItemSpec s)
        {
            Items.Add(s);
            ById[s.Id] = s;
        }

        public static ItemSpec Get(string id)
        {
            ItemSpec s;
            // Null, empty and unknown ids all give null.
            return !string.IsNullOrEmpty(id) && ById.TryGetValue(id, out s) ? s : null;
        }

        /// <summary>Build the 3D models once.</summary>
        public static void BuildTemplates()
        {
            foreach (var s in Items)
            {
                // Specs that already have a template or have no builder are skipped, so a repeat
                // call only retries those still without one.
                if (s.Template != null || s.BuildModel == null)
                {
                    continue;
                }
                try
                {
                    s.Template = s.BuildModel();
                    // Templates without a parent are moved under Models.Root, keeping their local
                    // values. Each failure is logged and the loop goes on to the next spec.
                    if (s.Template != null && s.Template.transform.parent == null)
                    {
                        s.Template.transform.SetParent(Models.Root, false);
                    }
                }
                catch (Exception e) { Kit.Log?.Error("Couldn't build the " + s.Name + " model: " + e.Message); }
            }
        }

        private static readonly Dictionary<string, ItemSpec> ById = new Dictionary<string, ItemSpec>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Shared bits.</summary>
    internal static class Core
    {
        internal const string PickupLabel = "Hold Right Click";
        /// <summary>The console log (MelonLoader's).</summary>
        public static MelonLoader.MelonLogger.Instance Log => Kit.Log;
        /// <summary>Which key opens a machine. Fortify's "Use".</summary>
        public static KeyCode ViewKey => ElleFen.FortifyApi.UseKey;
        /// <summary>Which key turns a bench item while carrying it.</summary>
        public static KeyCode RotateKey => Kit.RotateKey;
    }
}
