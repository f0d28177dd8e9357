/*
 * Keeps item specs in registration order with a case-insensitive id index, and builds each spec's
 * model template on demand.
 */
namespace DP_DmtLab.ZenroLix;

internal static class Catalog
{
    public static readonly List<ItemSpec> Items = new();
    private static readonly Dictionary<string, ItemSpec> ById = new(StringComparer.OrdinalIgnoreCase);

    public static void Add(ItemSpec s)
    {
        Items.Add(s);
        // A repeated id appears twice in Items, while the index keeps the later spec.
        ById[s.Id] = s;
    }

    public static ItemSpec Get(string id) => string.IsNullOrEmpty(id) || !ById.TryGetValue(id, out var s) ? null : s;

    public static void BuildTemplates()
    {
        foreach (var s in Items)
        {
            // Specs that already have a template are skipped, so a later call only retries
            // failures and new specs; one failure is logged without stopping the rest.
            if (s.Template != null || s.BuildModel == null) continue;
            try
            {
                s.Template = s.BuildModel();
                if (s.Template != null && s.Template.transform.parent == null) s.Template.transform.SetParent(Models.Root, false);
            }
            catch (Exception e) { Kit.Log?.Error("Couldn't build the " + s.Name + " model: " + e.Message); }
        }
    }
}
