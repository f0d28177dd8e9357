using System;
using System.Collections.Generic;
using System.Text;
using MelonLoader;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.Tiles;
using UnityEngine;

namespace DrugPack;

// Gives modded items their own shelf model. Storage racks show a stored-item model per item, and
// modded items that reuse the painkiller's stand-in all look the same. Each such item gets a copy
// of the stand-in with its meshes hidden and a tile painted with the item's own icon. Items that
// have a model of their own keep it.
internal static class ShelfLook
{
    /// <summary>
    /// Holds the IDs finished for good, including skipped ones. Items still waiting for a model or
    /// icon are left out so a later pass retries them.
    /// </summary>
    private static readonly HashSet<string> Done = new HashSet<string>();
    private static GameObject _holder;
    // the item registry can grow between passes: look again until every item is handled
    private static int _lastCount = -1;
    private static StoredItem _painkiller;
    private static float _next;
    private static int _made, _failed, _pending;
    private static bool _told;

    public static void Update()
    {
        float now = Time.unscaledTime;
        if (now < _next) return;
        // _next is still 0 only on the first call, so the two Patch calls run once.
        if (_next == 0f)
        {
            DealerUnpack.Patch();
            DealGuard.Patch();
        }
        // At most one pass every 8 seconds of unscaled time, so passes go on while the game is
        // paused.
        _next = now + 8f;
        try { Pass(); }
        catch { }
    }

    private static void Pass()
    {
        Registry r = Singleton<Registry>.Instance;
        if (r == null) return;
        if (_painkiller == null)
        {
            var stand = Registry.GetItem<StorableItemDefinition>("paracetamol");
            if (stand == null || stand.StoredItem == null) return; // still loading
            _painkiller = stand.StoredItem;
        }
        var items = r.GetAllItems();
        if (items == null) return;
        // No new items and none waiting means there is nothing to do. With 140 items last pass,
        // 140 now and _pending 0, it returns here.
        if (items.Count == _lastCount && _pending == 0) return;
        _lastCount = items.Count;
        _pending = 0;
        int before = _made;
        for (int i = 0; i < items.Count; i++)
        {
            try
            {
                ItemDefinition d = items[i];
                if (d == null || d.ID == null || Done.Contains(d.ID)) continue;
                if (d.ID.IndexOf('_') < 0) { Done.Add(d.ID); continue; } // not a modded id
                StorableItemDefinition item = d.TryCast<StorableItemDefinition>();
                if (item == null) { Done.Add(d.ID); continue; }
                // Not added to Done. _pending makes the next pass look again even if the count
                // hasn't changed.
                if (item.StoredItem == null || item.Icon == null) { _pending++; continue; }
                if (!IsPainkiller(item.StoredItem)) { Done.Add(d.ID); continue; }
                // Marked before Make, so an item whose copy fails or throws is not tried again.
                Done.Add(d.ID);
                StoredItem own = Make(item);
                if (own != null)
                {
                    item.StoredItem = own;
                    _made++;
                }
            }
            catch (Exception e)
            {
                if (_failed++ < 3)
                    MelonLogger.Warning("[Drug Pack] Shelf model: " + e.Message);
            }
        }
        if (!_told)
        {
            // the summary waits until at least 20 modded items are registered, so an early pass
            // racing the other mods' loading says nothing
            var sb = new StringBuilder();
            int n = 0;
            for (int i = 0; i < items.Count; i++)
            {
                ItemDefinition q = items[i];
                if (q?.ID == null) continue;
                if (!(q.ID.StartsWith("htf_") || q.ID.StartsWith("vl_") || q.ID.StartsWith("tb_") ||
                    q.ID.StartsWith("ek_") || q.ID.StartsWith("pr_") || q.ID.StartsWith("ad_") || q.ID.StartsWith("dl_") ||
                    q.ID.StartsWith("ls_") || q.ID.StartsWith("pp_") || q.ID.StartsWith("pl_"))) continue;
                StorableItemDefinition s = q.TryCast<StorableItemDefinition>();
                if (s == null) continue;
                n++;
                if (n <= 12)
                    sb.Append(q.ID).Append('=').Append(s.StoredItem != null ? s.StoredItem.name : "none")
                      .Append(s.Icon == null ? "(no icon)" : "").Append("; ");
            }
            if (n >= 20)
            {
                _told = true;
                MelonLogger.Msg("[Drug Pack] Shelf models: " + n + " modded item(s), " + _made + " moved off the painkiller stand-in, " + _failed +
                    " failed (" + (_painkiller != null ? _painkiller.name : "?") + ").");
            }
        }
        if (_made > before)
            MelonLogger.Msg("[Drug Pack] Shelf models: " + (_made - before) + " modded item(s) now show their own picture on storage racks.");
    }

    public static string Report()
    {
        var sb = new StringBuilder();
        try
        {
            var all = Singleton<Registry>.Instance?.GetAllItems();
            sb.Append("items ").Append(all != null ? all.Count : -1)
              .Append(", painkiller ").Append(_painkiller != null ? _painkiller.name : "none")
              .Append(", made ").Append(_made).Append(" | ");
            for (int i = 0, s = 0; all != null && i < all.Count && s < 25; i++)
            {
                ItemDefinition d = all[i];
                if (d?.ID == null || d.ID.IndexOf('_') < 0) continue;
                StorableItemDefinition si = d.TryCast<StorableItemDefinition>();
                if (si == null) continue;
                s++;
                sb.Append(d.ID).Append('=').Append(si.StoredItem != null ? si.StoredItem.name : "null").Append("; ");
            }
        }
        catch (Exception e) { sb.Append(e.Message); }
        return sb.ToString();
    }

    private static bool IsPainkiller(StoredItem si)
    {
        // the stand-in itself, or a model whose name starts with the stand-in's name
        if (si.Pointer == _painkiller.Pointer) return true;
        string n = si.name ?? "";
        return n.StartsWith(_painkiller.name ?? "Paracetamol_Stored", StringComparison.Ordinal);
    }

    // build one item's model and put its own picture on it
    private static StoredItem Make(StorableItemDefinition s)
    {
        if (_holder == null)
        {
            _holder = new GameObject("WS_ShelfLooks");
            // The holder is inactive so the copies under it stay out of the scene. It is kept
            // across scene loads because definitions point at the copies.
            _holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_holder);
        }
        GameObject go = UnityEngine.Object.Instantiate(_painkiller.gameObject, _holder.transform);
        go.name = "Shelf_" + s.ID;
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        // Hide the copy's own meshes (footprint tiles are skipped) and measure them in the
        // model's own frame; with no mesh a default box is used.
        bool any = false;
        Bounds box = default(Bounds);
        Material lit = null;
        var ms = go.GetComponentsInChildren<MeshRenderer>(true);
        for (int i = 0; i < ms.Length; i++)
        {
            MeshRenderer r = ms[i];
            // Footprint tiles are neither hidden nor measured.
            if (UnderTile(r.transform, go.transform)) continue;
            MeshFilter f = r.GetComponent<MeshFilter>();
            if (f == null || f.sharedMesh == null) continue;
            Bounds m = ToLocal(go.transform, r.transform, f.sharedMesh.bounds);
            // The box starts from the first mesh. Encapsulating into the default Bounds would
            // stretch it to the origin.
            if (!any) { box = m; any = true; lit = r.sharedMaterial; }
            else box.Encapsulate(m);
            r.enabled = false;
        }
        // The default box is 0.14 x 0.16 x 0.1 and centred 0.08 up, so its bottom sits at y = 0.
        if (!any) box = new Bounds(new Vector3(0f, 0.08f, 0f), new Vector3(0.14f, 0.16f, 0.1f));
        // the first mesh's material is the base; only fall back to the render pipeline's Lit
        // shader when there is no mesh at all
        if (lit == null)
        {
            var lit2 = Shader.Find("Universal Render Pipeline/Lit");
            if (lit2 == null)
            {
                // With no material at all, the copy is destroyed and counted as failed. The item
                // is already in Done.
                UnityEngine.Object.Destroy(go);
                _failed++;
                return null;
            }
            lit = new Material(lit2);
        }
        GameObject tile = GameObject.CreatePrimitive(PrimitiveType.Cube);
        UnityEngine.Object.Destroy(tile.GetComponent<Collider>());
        tile.name = "Picture";
        tile.transform.SetParent(go.transform, false);
        // The tile stands on the bottom of the box: as wide and tall as the box's larger side,
        // and half its smaller side thick, facing along the smaller side.
        float face = Mathf.Clamp(Mathf.Max(box.size.x, box.size.z), 0.08f, 0.6f);
        float up = face;
        // A box 0.3 in x and 0.1 in z gives face 0.3, up 0.3, edge 0.05 and flat, so the scale is
        // (0.3, 0.3, 0.05).
        float edge = Mathf.Clamp(Mathf.Min(box.size.x, box.size.z) * 0.5f, 0.02f, 0.12f);
        bool flat = box.size.x >= box.size.z;
        // The unit cube's centre is raised half its height, so its bottom rests on the box's
        // bottom.
        tile.transform.localPosition = new Vector3(box.center.x, box.min.y + up * 0.5f, box.center.z);
        tile.transform.localScale = flat ? new Vector3(face, up, edge) : new Vector3(edge, up, face);
        // This is a copy, so the mesh's shared material is not changed.
        var m2 = new Material(lit);
        Texture2D tex = s.Icon.texture;
        Rect r2 = s.Icon.textureRect;
        // Sprite rect as a fraction of the texture. A 128x128 rect at (256, 0) in a 512x512 atlas
        // gives scale (0.25, 0.25) and offset (0.5, 0).
        Vector2 sc = new Vector2(r2.width / tex.width, r2.height / tex.height);
        Vector2 off = new Vector2(r2.x / tex.width, r2.y / tex.height);
        // set the icon on both the standard and the URP texture and colour properties
        m2.mainTexture = tex;
        m2.mainTextureScale = sc;
        m2.mainTextureOffset = off;
        if (m2.HasProperty("_BaseMap"))
        {
            m2.SetTexture("_BaseMap", tex);
            m2.SetTextureScale("_BaseMap", sc);
            m2.SetTextureOffset("_BaseMap", off);
        }
        if (m2.HasProperty("_BaseColor")) m2.SetColor("_BaseColor", Color.white);
        m2.color = Color.white;
        tile.GetComponent<MeshRenderer>().sharedMaterial = m2;
        return go.GetComponent<StoredItem>();
    }

    private static bool UnderTile(Transform t, Transform root)
    {
        for (; t != null && t != root; t = t.parent)
        {
            try { if (t.GetComponent<FootprintTile>() != null) return true; }
            catch { }
            string n = t.name ?? "";
            // "Footprint" matches in any case, "Tile" only with that capital.
            if (n.IndexOf("Footprint", StringComparison.OrdinalIgnoreCase) >= 0 ||
                n.IndexOf("Tile", StringComparison.Ordinal) >= 0) return true;
        }
        return false;
    }

    // a renderer's bounds in the model's own coordinates
    private static Bounds ToLocal(Transform root, Transform t, Bounds mb)
    {
        Vector3 c = mb.center, e = mb.extents;
        // Transforming all eight corners keeps rotation and scale right. Starting from the moved
        // centre keeps the origin out of the box.
        Bounds b = new Bounds(root.InverseTransformPoint(t.TransformPoint(c)), Vector3.zero);
        for (int i = 0; i < 8; i++)
        {
            // Each bit of i picks a sign: i = 5 gives (+x, -y, +z).
            Vector3 p = c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
            b.Encapsulate(root.InverseTransformPoint(t.TransformPoint(p)));
        }
        return b;
    }
}
