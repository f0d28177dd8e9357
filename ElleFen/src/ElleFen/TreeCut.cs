using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Instancing;
using Il2CppScheduleOne.Map;
using UnityEngine;

namespace ElleFen;
/// <summary>
/// Add-ons share state through scene objects rather than statics: the root's x position is a
/// version counter, each "c|" child is one clearing, and one "L|" child marks the add-on that edits
/// the maps.
/// </summary>
internal static class TreeCut
{
    /// <summary>
    /// Every add-on finds the shared root by this exact name, so changing it splits them apart.
    /// </summary>
    private const string RootName = "WS_TreeClearings";
    private static GameObject _root;
    private static float _checkAt;
    private static bool _leader;
    private static float _tick;
    private static int _logged;

    private static Transform Root()
    {
        if (_root == null)
        {
            _root = GameObject.Find(RootName);
            // Kept across scene loads so clearings and the leader marker outlive a map change.
            if (_root == null) { _root = new GameObject(RootName); UnityEngine.Object.DontDestroyOnLoad(_root); }
        }
        return _root.transform;
    }

    private static void Bump()
    {
        Transform r = Root();
        // Any add-on bumps the version after a change, and the leader compares it with
        // _seenVersion. The float counts whole steps exactly only up to 16,777,216.
        Vector3 p = r.localPosition; p.x += 1f; r.localPosition = p;
    }

    private static Transform Find(string name)
    {
        Transform r = Root();
        for (int i = 0; i < r.childCount; i++)
        {
            Transform c = r.GetChild(i);
            if (c != null && c.name == name) { return c; }
        }
        return null;
    }

    /// <summary>A tree was felled at this spot: remember it so every map keeps it gone.</summary>
    public static void Add(string key, Vector3 centre, float radius)
    {
        if (key == null) { return; }
        try
        {
            // The "c|" prefix is what the leader gathers. Me keeps each add-on's keys apart so
            // Reset withdraws only its own.
            string name = "c|" + Me + "|" + key;
            Transform spot = Find(name);
            if (spot == null) { spot = new GameObject(name).transform; spot.SetParent(Root(), false); }
            // Local position is used, so moving the root's x for the version never shifts the
            // stored centres.
            spot.localPosition = centre;
            spot.localScale = new Vector3(radius, 1f, 1f);
            Bump();
        }
        catch (Exception ex) { FortifyApi.Log("Trees: " + ex.Message); }
    }

    /// <summary>A felled tree grew back in the save: let it grow here too.</summary>
    public static void Remove(string key)
    {
        if (key == null) { return; }
        try
        {
            Transform spot = Find("c|" + Me + "|" + key);
            if (spot != null)
            {
                // Destroy is deferred, so the child is detached first to drop out of childCount
                // and Find within this frame.
                spot.SetParent(null);
                UnityEngine.Object.Destroy(spot.gameObject);
                Bump();
            }
        }
        catch { }
    }

    public static void Update()
    {
        // Looking twice a second is plenty; this is called every frame.
        if (Time.unscaledTime < _tick) { return; }
        _tick = Time.unscaledTime + 0.5f;
        try
        {
            Transform root = Root();

            // One world leads and edits the maps for everyone; its marker child starts with "L|".
            Transform lead = null;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform c = root.GetChild(i);
                // The first "L|" child found decides the leader. Any others are ignored.
                if (c != null && c.name.StartsWith("L|")) { lead = c; break; }
            }
            float now = Time.unscaledTime;
            if (lead == null)
            {
                lead = new GameObject(LeadName).transform;
                lead.SetParent(root, false);
                // The marker's x holds the leader's last Time.unscaledTime as a heartbeat.
                lead.localPosition = new Vector3(now, 0f, 0f);
            }
            else if (lead.name != LeadName)
            {
                // Take over from a leader whose heartbeat went stale or that is of an older kind.
                bool squatter = now - lead.localPosition.x > 3f || !lead.name.Contains("#safe3");
                // Takeover renames the existing marker, so there is still only one.
                if (squatter) { lead.name = LeadName; }
            }

            bool was = _leader;
            _leader = lead.name == LeadName;
            if (!_leader)
            {
                // Losing the lead gives back what we changed, trunks included, which the new leader
                // can't find while they are off, and the bump has it cut again from there.
                if (was) { Restore(true); Forget(); Bump(); }
                return;
            }
            lead.localPosition = new Vector3(now, 0f, 0f);   // heartbeat: never look stale to a newcomer

            // Exact comparison is sound because the version only moves by whole steps.
            float version = root.localPosition.x;
            bool changed = version != _seenVersion;
            if (!changed && now >= _checkAt)
            {
                _checkAt = now + 5f;
                // Every few seconds make sure the edited maps are still the ones in use.
                if (Live.Count > 0)
                {
                    foreach (Set set in Sets)
                    {
                        // Mode 0 expects our copy to be assigned, while modes 1 and 2 edit the
                        // original, which must still be assigned. Any other texture means the game
                        // swapped it, so everything is rebuilt.
                        Texture2D use = set.Mode == 0 ? set.Mine : set.Orig;
                        if (set.D != null && set.D.PositionData != null)
                        {
                            if (use == null) { continue; }
                            if (set.D.PositionData.GetInstanceID() == use.GetInstanceID()) { continue; }
                        }
                        changed = true;
                        break;
                    }
                }
            }
            if (!changed) { return; }
            // Recorded before Apply, so a failing pass is retried only on the next bump or 5 s
            // check.
            _seenVersion = version;
            _checkAt = now + 5f;

            // Gather every clearing, whichever world added it.
            List<(Vector3 centre, float radius)> live = Live;
            live.Clear();
            for (int i = 0; i < root.childCount; i++)
            {
                Transform c = root.GetChild(i);
                if (c != null && c.name.StartsWith("c|"))
                {
                    live.Add((c.localPosition, c.localScale.x));
                }
            }
            Apply();
        }
        catch { }
    }

    /// <summary>Is this ground cleared? A forest has thousands of trees, ours are a handful.</summary>
    private static bool Cleared(float x, float z, float pad)
    {
        foreach ((Vector3 centre, float radius) in Live)
        {
            // Flat distance on x and z with a strict "<": radius 10 plus pad 2.5 clears trees
            // under 12.5 m away.
            float dx = x - centre.x, dz = z - centre.z;
            float r = radius + pad;
            if (dx * dx + dz * dz < r * r) { return true; }
        }
        return false;
    }

    /// <summary>A readable full-precision copy of the game's tree map, or null where none can be made.</summary>
    private static Texture2D Readable(Texture2D tex)
    {
        int w = tex.width, h = tex.height;
        try
        {
            if (tex.isReadable)
            {
                // Linear (last argument) and RGBAFloat keep the stored positions free of colour
                // conversion and rounding.
                Texture2D same = new Texture2D(w, h, TextureFormat.RGBAFloat, false, true);
                same.SetPixels(tex.GetPixels());
                same.Apply(false, false);
                same.filterMode = tex.filterMode;
                same.wrapMode = tex.wrapMode;
                same.name = "WS_TreeCut";
                return same;
            }
        }
        catch { }
        try
        {
            // A lower-precision target would round the positions on read-back.
            if (!SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBFloat))
            {
                // no full-precision render target: the positions could not be read back intact
                return null;
            }
        }
        catch { return null; }
        RenderTexture temp = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear);
        // If the temporary comes back in another format, the positions would not be exact.
        if (temp == null || temp.format != RenderTextureFormat.ARGBFloat)
        {
            if (temp != null) { RenderTexture.ReleaseTemporary(temp); }
            return null;
        }
        Graphics.Blit(tex, temp);
        // The previous active target is put back so other rendering is unaffected.
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = temp;
        Texture2D fresh = new Texture2D(w, h, TextureFormat.RGBAFloat, false, true);
        fresh.ReadPixels(new Rect(0, 0, w, h), 0, 0);
        fresh.Apply(false, false);
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(temp);
        fresh.filterMode = tex.filterMode;
        fresh.wrapMode = tex.wrapMode;
        fresh.name = "WS_TreeCut";
        // The caller owns the returned texture and must destroy it.
        return fresh;
    }

    /// <summary>Does this look like a real map of tree positions? If not, nothing is cut.</summary>
    private static bool Sane(Color[] px, int n, Vector3 off)
    {
        if (n <= 0 || px == null || px.Length == 0) { return false; }
        // Samples about 2000 entries: n = 50000 gives step 25.
        int step = Math.Max(1, n / 2000);
        int seen = 0, inRange = 0;
        bool allSmall = true;
        float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
        for (int i = 0; i < n && i < px.Length; i += step)
        {
            Color q = px[i];
            seen++;
            // NaN and infinite values are counted as seen but never as sane.
            if (!float.IsFinite(q.r) || !float.IsFinite(q.g) || !float.IsFinite(q.b)) { continue; }
            if (Mathf.Abs(q.r) > 1.001f || Mathf.Abs(q.b) > 1.001f || Mathf.Abs(q.g) > 1.001f) { allSmall = false; }
            float bx = q.r + off.x, by = q.g + off.y, bz = q.b + off.z;
            // The counter counts in-range samples. A sunk tree lies at y -5000 and still counts,
            // so a map this code already cut passes again.
            if (Mathf.Abs(bx) < 4000f && Mathf.Abs(bz) < 4000f
                && by > -6000f && by < 2000f) { inRange++; }
            // Trees above y -1000 give the bounds of the standing forest.
            if (by > -1000f)
            {
                minX = Mathf.Min(minX, bx); maxX = Mathf.Max(maxX, bx);
                minZ = Mathf.Min(minZ, bz); maxZ = Mathf.Max(maxZ, bz);
            }
        }
        // More than 2% out-of-range or non-finite samples rejects the map.
        if (seen == 0 || inRange < seen * 0.98f) { return false; }
        // Values that all lie within a unit range are not world positions.
        if (seen > 20 && allSmall) { return false; }
        // Every tree packed within a few metres is not a real forest.
        if (seen > 20 && maxX > minX && (maxX - minX) < 3f && (maxZ - minZ) < 3f) { return false; }
        return true;
    }

    private static void Apply()
    {
        int cut = 0;
        int trunks = 0;
        int failed = 0;
        try
        {
            // Each pass starts from the untouched maps. Instancing is restarted here only when
            // nothing is left to cut.
            bool hadSets = Sets.Count > 0;
            Restore(Live.Count == 0);
            if (Live.Count == 0) { return; }

            InstancingManager mgr = null;
            try { mgr = Singleton<InstancingManager>.Instance; } catch { }
            if (mgr == null) { mgr = UnityEngine.Object.FindObjectOfType<InstancingManager>(); }
            if (mgr != null && mgr.BackedInstanceObjects != null)
            {
                foreach (InstanceObjectData data in mgr.BackedInstanceObjects)
                {
                    if (data == null || data.PositionData == null) { continue; }
                    // Only instancing data whose Id contains "tree", in any case, is touched.
                    if ((data.Id ?? "").IndexOf("tree", StringComparison.OrdinalIgnoreCase) < 0) { continue; }
                    Texture2D original = data.PositionData;
                    var pixels = Readable(original);
                    if (pixels == null) { failed++; continue; }   // unreadable here: leave this forest alone, cut nothing
                    Il2CppStructArray<Color> px = pixels.GetPixels();
                    Vector3 off = data.PositionOffset;
                    // The count is clamped to the pixels actually present.
                    int n = Math.Min(data.InstanceCount, px.Length);
                    int done = 0;
                    // sanity first: if anything looks off we cut nothing.
                    if (!Sane(px, n, off))
                    {
                        UnityEngine.Object.Destroy(pixels);
                        failed++;
                        continue;
                    }
                    for (int i = 0; i < n; i++)
                    {
                        Color q = px[i];
                        // Channel r is x, g is y and b is z, all relative to the data's offset.
                        if (Cleared(q.r + off.x, q.b + off.z, 2.5f))
                        {
                            // Gives world y -5000: with off.y 12, g becomes -5012.
                            q.g = -5000f - off.y;       // sink it far under the ground
                            px[i] = q;
                            done++;
                        }
                    }
                    // No Set is kept, so Restore leaves this map alone.
                    if (done == 0) { UnityEngine.Object.Destroy(pixels); continue; }   // cut nothing: leave it all as it is
                    Set one = new Set { D = data, Orig = original };
                    // On success Write has destroyed pixels itself. On -1 it has not, so it is
                    // destroyed here.
                    int mode = Write(original, px, pixels, one);
                    if (mode < 0) { UnityEngine.Object.Destroy(pixels); failed++; continue; }
                    one.Mode = mode;
                    Sets.Add(one);
                    // Only the first three edited sets per process are logged.
                    if (_logged++ < 3)
                    {
                        FortifyApi.Log("Trees: set " + (data.Id ?? "?") + " "
                            + original.format + (original.isReadable ? " readable" : "") + " edited by "
                            + (mode == 2 ? "copying on the graphics card" : mode == 1 ? "writing in place" : "a same-format copy") + ".");
                    }
                    cut += done;
                }
                // The manager is restarted so it picks up the changed or restored positions.
                if (cut > 0 || hadSets) { try { mgr.DisableInstancing(); mgr.EnableInstancing(); } catch { } }
            }

            FoliageRustleSound[] sounds = UnityEngine.Object.FindObjectsOfType<FoliageRustleSound>();
            foreach (FoliageRustleSound s in sounds)
            {
                // Tree objects carrying a rustle sound are hidden and remembered so Restore can
                // show them again.
                if (s == null || !s.name.StartsWith("Tree", StringComparison.OrdinalIgnoreCase)) { continue; }
                Vector3 at = s.transform.position;
                if (Cleared(at.x, at.z, 2.5f))
                {
                    s.gameObject.SetActive(false);
                    Trunks.Add(s.gameObject);
                    trunks++;
                }
            }
        }
        catch (Exception ex) { FortifyApi.Log("Trees: couldn't clear the lot (" + ex.Message + ")."); return; }
        if (failed > 0) { FortifyApi.Log("Trees: couldn't read the game's tree positions on this graphics card, so the trees were left as they are (" + failed + " set(s))."); }
        FortifyApi.Log($"Trees: {cut} tree(s) cleared off the lot ({trunks} trunk(s)).");
    }

    /// <summary>mode 0: an edited copy is assigned to the instancing data;
    /// mode 1: edited in place, which every place the game named it picks up;
    /// mode 2: edited directly on the graphics card by a copy. -1: neither worked.</summary>
    private static int Write(Texture2D tex, Color[] px, Texture2D work, Set set)
    {
        int w = tex.width, h = tex.height;

        // A copy in the map's own format holding the given pixels.
        Texture2D Same(Color[] data)
        {
            Texture2D t = new Texture2D(w, h, tex.format, false, true);
            t.SetPixels(data);
            t.Apply(false, false);
            t.filterMode = tex.filterMode;
            t.wrapMode = tex.wrapMode;
            t.name = "WS_TreeCut";
            return t;
        }

        try
        {
            // The original pixels are taken before writing over them, for Restore.
            if (tex.isReadable)
            {
                set.OrigPx = tex.GetPixels();
                tex.SetPixels(px);
                tex.Apply(false, false);
                UnityEngine.Object.Destroy(work);
                return 1;
            }
        }
        catch { set.OrigPx = null; }

        Texture2D mine = null, backup = null;
        try { mine = Same(px); }
        catch { mine = null; }
        if (mine == null) { return -1; }

        // Copy the edited map over the original on the graphics card, keeping a copy of the
        // original to put back later. Only a map without a mip chain can be copied this way.
        try
        {
            // Only element 0, mip 0 is copied, so a map with a mip chain is left to mode 0.
            if (SystemInfo.copyTextureSupport != UnityEngine.Rendering.CopyTextureSupport.None && tex.mipmapCount == 1)
            {
                // work still holds the unedited pixels, because the edits went into px only.
                backup = Same(work.GetPixels());
                Graphics.CopyTexture(mine, 0, 0, tex, 0, 0);
                set.Backup = backup;
                set.Mine = mine;
                UnityEngine.Object.Destroy(work);
                return 2;
            }
        }
        catch
        {
            if (backup != null) { UnityEngine.Object.Destroy(backup); }
            set.Backup = null;
        }

        // Otherwise the edited copy takes the original's place
        UnityEngine.Object.Destroy(work);
        // Orig itself stays unchanged. Restore reassigns it only while our copy is still in use.
        set.D.PositionData = mine;
        set.Mine = mine;
        return 0;
    }

    /// <summary>Another world now leads: drop what we edited without touching the maps.</summary>
    private static void Forget()
    {
        Sets.Clear();
        Trunks.Clear();
        // The version is never negative, so regaining the lead forces a full rebuild.
        _seenVersion = -1f;
    }

    /// <summary>Give the maps and trunks back as they were.</summary>
    private static void Restore(bool restart)
    {
        bool anyCu = false;
        foreach (Set set in Sets)
        {
            try
            {
                if (set.Mode == 1 && set.Orig != null && set.OrigPx != null)
                    { set.Orig.SetPixels(set.OrigPx); set.Orig.Apply(false, false); anyCu = true; }
                else if (set.Mode == 2 && set.Orig != null && set.Backup != null)
                    { Graphics.CopyTexture(set.Backup, 0, 0, set.Orig, 0, 0); anyCu = true; }
                else if (set.D != null && set.Orig != null && set.Mine != null && set.D.PositionData != null && set.D.PositionData.GetInstanceID() == set.Mine.GetInstanceID())
                    { set.D.PositionData = set.Orig; anyCu = true; }
                // Modes 0 and 2 own a copy. Mode 1 edits in place and has none.
                if (set.Mode != 1 && set.Mine != null) { UnityEngine.Object.Destroy(set.Mine); }
                if (set.Backup != null) { UnityEngine.Object.Destroy(set.Backup); }
            }
            catch { }
        }
        Sets.Clear();
        foreach (GameObject t in Trunks) { if (t != null) { t.SetActive(true); } }
        Trunks.Clear();
        // Restart only when asked and something was actually put back.
        if (restart && anyCu)
        {
            try { var mgr = Singleton<InstancingManager>.Instance; if (mgr != null) { mgr.DisableInstancing(); mgr.EnableInstancing(); } } catch { }
        }
    }

    /// <summary>This DLC was just turned off: withdraw our clearings (so the persistent root does
    /// not keep trees felled behind a hidden lot) and, if we were the map worker, give the maps back.</summary>
    public static void Reset()
    {
        try
        {
            Transform root = Root();
            string pre = "c|" + Me + "|";
            bool any = false;
            // Counting down, because each detached child shifts the later indices.
            for (int i = root.childCount - 1; i >= 0; i--)
            {
                Transform c = root.GetChild(i);
                if (c != null && c.name.StartsWith(pre))
                {
                    c.SetParent(null);
                    UnityEngine.Object.Destroy(c.gameObject);
                    any = true;
                }
            }
            if (any) { Bump(); }
            // Only the leader has edited maps to rebuild from the clearings that remain.
            if (_leader) { Update(); }
        }
        catch { }
    }

    /// <summary>
    /// Each add-on that carries this class gets its own identity from its assembly. The "#safe3"
    /// marker is what leader takeover checks for.
    /// </summary>
    private static readonly string Me = typeof(TreeCut).Assembly.GetName().Name + ":" + typeof(TreeCut).FullName + "#safe2#safe3";

    private sealed class Set { public InstanceObjectData D; public Texture2D Orig, Mine, Backup; public Color[] OrigPx; public int Mode; }
    private static readonly List<Set> Sets = new List<Set>();
    private static readonly List<GameObject> Trunks = new List<GameObject>();
    /// <summary>
    /// Filled by Update, read by Cleared.
    /// </summary>
    private static readonly List<(Vector3 centre, float radius)> Live = new List<(Vector3, float)>();
    private static float _seenVersion = -1f;
    private static readonly string LeadName = "L|" + Me;
}
