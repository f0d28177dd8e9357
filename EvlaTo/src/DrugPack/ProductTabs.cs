using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI.Phone.ProductManagerApp;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DrugPack;

// The Products app only has sections for the drug types it was built with, so a product of a
// type without one isn't listed. Before an entry is created, this clones an existing section for
// the missing type, empties it, relabels it and adds it to the app's own list of containers.
// Stock sections are never touched. If the patch can't be applied, the app is left alone.
internal static class ProductTabs
{
    private static Action<string> _log;
    /// <summary>
    /// Only the first three failures in Prefix are logged.
    /// </summary>
    private static int _errors;

    // Patched onto the mod's Harmony instance.
    public static void Apply(Harmony h, Action<string> log)
    {
        _log = log;
        try
        {
            MethodInfo create = AccessTools.Method(typeof(ProductManagerApp), "CreateEntry",
                new[] { typeof(ProductDefinition) });
            if (create == null)
            {
                log?.Invoke("Products app fix couldn't start: CreateEntry not found.");
                return;
            }
            h.Patch(create, prefix: new HarmonyMethod(typeof(ProductTabs), "Prefix"));
        }
        catch (Exception e)
        {
            log?.Invoke("Products app fix couldn't start: " + e.Message);
        }
    }

    /// <summary>
    /// Runs before every CreateEntry, so the section exists before the entry for this product is
    /// placed.
    /// </summary>
    private static void Prefix(ProductManagerApp __instance, ProductDefinition definition)
    {
        try
        {
            if (__instance != null && definition != null)
                Ensure(__instance, definition.DrugType);
        }
        catch (Exception e)
        {
            if (++_errors <= 3) _log?.Invoke("Products app section (" + e.Message + ").");
        }
    }

    // Text on the section's label; any other type uses its name.
    private static string Label(EDrugType t)
    {
        switch (t)
        {
            case EDrugType.MDMA: return "Pills";
            case EDrugType.Heroin: return "Heroin";
            default: return t.ToString();
        }
    }

    private static void Ensure(ProductManagerApp app, EDrugType type)
    {
        Il2CppSystem.Collections.Generic.List<ProductTypeContainer> cs = app.ProductTypeContainers;
        // A null or empty list leaves nothing to clone, so the app stays as it is.
        if (cs == null || cs.Count == 0) return;
        ProductTypeContainer proto = null;
        int sibling = -1;
        for (int i = 0; i < cs.Count; i++)
        {
            ProductTypeContainer c = cs[i];
            if (c == null) continue;
            if (c.DrugType == type) return; // the game's own section for this type, leave it alone
            if (c == app.FavouritesContainer) continue; // the Favorites block is not a drug section
            // The first drug section is the template, replaced by a Shrooms section whenever one
            // is found.
            if (proto == null || c.DrugType == EDrugType.Shrooms) proto = c;
            // Highest sibling index among sections sharing the template's parent. With sections at
            // 2, 3 and 4, the new one goes to 5.
            if (c.transform.parent == proto.transform.parent)
                sibling = Math.Max(sibling, c.transform.GetSiblingIndex());
        }
        if (proto == null) return;

        // The cloned type's name, used to pick which label texts to replace.
        string token = proto.DrugType.ToString();
        GameObject go = UnityEngine.Object.Instantiate(proto.gameObject, proto.transform.parent);
        go.name = "WS_" + Label(type) + "_Container";
        go.SetActive(true);
        if (sibling >= 0) go.transform.SetSiblingIndex(sibling + 1);

        ProductTypeContainer c2 = go.GetComponent<ProductTypeContainer>();
        // Without the component the clone is destroyed and the list is not changed.
        if (c2 == null)
        {
            UnityEngine.Object.Destroy(go);
            return;
        }
        c2._drugType = type;

        RectTransform enteries = c2.Enteries;
        if (enteries != null)
        {
            for (int i = enteries.childCount - 1; i >= 0; i--)
            {
                Transform ch = enteries.GetChild(i);
                // Only cloned product entries are removed. Other children of Enteries stay.
                if (ch != null && ch.GetComponent<ProductEntry>() != null)
                    UnityEngine.Object.Destroy(ch.gameObject);
            }
        }

        string want = Label(type);
        int done = 0;
        var texts = go.GetComponentsInChildren<TMP_Text>(true);
        for (int i = 0; i < texts.Length; i++)
        {
            TMP_Text t = texts[i];
            if (t == null) continue;
            if (enteries != null && t.transform.IsChildOf(enteries)) continue; // cloned product entries
            if (c2._noneDisplay != null && t.transform.IsChildOf(c2._noneDisplay)) continue; // a type's empty state
            string s = t.text ?? "";
            if (s.Length == 0) continue;
            // Later texts are relabelled only when they contain the cloned type's name or
            // "shroom".
            if (s.IndexOf(token, StringComparison.OrdinalIgnoreCase) < 0 &&
                s.IndexOf("shroom", StringComparison.OrdinalIgnoreCase) < 0 &&
                done != 0) continue; // only the first text and those naming the cloned type
            t.text = want;
            done++;
        }
        // Register the new section with the app's own list of containers.
        cs.Add(c2);
        try
        {
            // Rebuild the parent's layout now so the new section is placed at once. A failure here
            // is ignored.
            LayoutRebuilder.ForceRebuildLayoutImmediate(go.transform.parent as RectTransform);
        }
        catch { }
        _log?.Invoke("Products app: added a " + want + " section (the game has none for " +
            type.ToString() + " products, so they weren't listed).");
    }
}
