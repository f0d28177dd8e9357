using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppScheduleOne.Instancing;
using Il2CppScheduleOne.Map;
using UnityEngine;

namespace DP_LsdLab.ElleFen;

/// <summary>
/// Cut every tree inside a cleared area off the lot. The game draws its
/// trees from instancing data whose position texture holds one texel per
/// tree (its offset in red-green-blue); a tree is cut by rewriting its
/// texel's height so it sits far underground. The rustle object of a
/// cleared tree is switched off as well.
///
/// The edit goes into the original texture where it can be written, onto
/// it by a graphics-card copy, or into a private copy bound in its place.
/// Cleared spots are not saved - a remembered area is cleared again on
/// load by calling Add again. Each mod's clearings are tagged with its
/// own name, so they never retract one another's.
/// </summary>
internal static class TreeCut
{
    // Shared by every copy of this helper, so whichever is elected re-cuts
    // for all; the tag names the mod so that removing or resetting retracts
    // only its own clearings.
    private const string RootName = "WS_TreeClearings";
    /// <summary>
    /// The "#safe3" tag is what Update checks for: a leader node whose name lacks it is taken over
    /// at once, whatever its clock says.
    /// </summary>
    private static readonly string Me =
        typeof(TreeCut).Assembly.GetName().Name + ":" + typeof(TreeCut).FullName + "#safe2#safe3";
    private static GameObject _root;
    private readonly static List<Set> Sets = new List<Set>();
    private readonly static List<GameObject> Trunks = new List<GameObject>();
    private static float _checkAt;

    // One copy of this helper is elected (through a leader node under the
    // root) and redoes the cut once a clearing arrives or leaves.
    private readonly static List<(Vector3 c, float r)> Live = new List<(Vector3, float)>();
    /// <summary>
    /// Only the first child starting with "L|" is treated as the leader node, so all copies contend
    /// for the same one.
    /// </summary>
    private readonly static string LeadName = "L|" + Me;
    private static bool _leader;
    /// <summary>
    /// Starts at -1 so the first check after election or Forget sees a difference from the root's x
    /// and re-reads the clearings.
    /// </summary>
    private static float _seenVersion = -1f;
    private static float _tick;
    private static int _logged;

    // The node the clearings are kept under; each clearing is a child of it,
    // named c|<owner>|<key>, with its centre as position and radius as x scale.
    private static Transform Root()
    {
        if (_root == null)
        {
            _root = GameObject.Find(RootName);
            // Every copy looks up the same name, so the first to run creates the root and the rest
            // find it. DontDestroyOnLoad keeps it across scene loads.
            if (_root == null) { _root = new GameObject(RootName); UnityEngine.Object.DontDestroyOnLoad(_root); }
        }
        return _root.transform;
    }

    // Nudge the root so every copy of this helper re-reads the clearings,
    // whichever of them placed them.
    private static void Bump()
    {
        Transform r = Root(); Vector3 p = r.localPosition; p.x += 1f; r.localPosition = p;
    }

    // Exactly this mod's node for a key, or null.
    private static Transform Find(string name)
    {
        Transform r = Root();
        for (int i = 0; i < r.childCount; i++)
        {
            Transform c = r.GetChild(i);
            if (c != null && c.name == name) return c;
        }
        return null;
    }

    /// <summary>Remember a cleared spot and re-cut; cheap to call again.</summary>
    public static void Add(string key, Vector3 centre, float radius)
    {
        if (key == null) return;
        try
        {
            string name = "c|" + Me + "|" + key;
            Transform n = Find(name);
            if (n == null) { n = new GameObject(name).transform; n.SetParent(Root(), false); }
            n.localPosition = centre; n.localScale = new Vector3(radius, 1f, 1f);
            Bump();
        }
        catch (Exception ex) { FortifyApi.Log("Trees: " + ex.Message); }
    }

    /// <summary>Take a spot back off the lot - its own, by key.</summary>
    public static void Remove(string key)
    {
        if (key == null) return;
        // Destroy takes effect only at the end of the frame, so the node is detached first. That
        // way a scan of the root in this same frame no longer counts it.
        try { Transform n = Find("c|" + Me + "|" + key); if (n != null) { n.SetParent(null); UnityEngine.Object.Destroy(n.gameObject); Bump(); } } catch { }
    }

    /// <summary>
    /// The elected copy watches for a clearing arriving or leaving, and for
    /// its edited textures having been replaced, and then cuts afresh.
    /// </summary>
    public static void Update()
    {
        // This runs at most twice a second, and it uses unscaled time so it keeps running while
        // the game is paused.
        if (Time.unscaledTime < _tick) return;
        _tick = Time.unscaledTime + 0.5f;
        try
        {
            // The leader keeps its node's clock running. A node whose clock
            // has stood still for three seconds, or that was placed by a
            // copy without "#safe3" in its name, is taken over.
            Transform root = Root();
            Transform lead = null;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform c = root.GetChild(i);
                if (c != null && c.name.StartsWith("L|")) { lead = c; break; }
            }
            float now = Time.unscaledTime;
            if (lead == null) { lead = new GameObject(LeadName).transform; lead.SetParent(root, false); lead.localPosition = new Vector3(now, 0f, 0f); }
            else if (lead.name != LeadName && (now - lead.localPosition.x > 3f || !lead.name.Contains("#safe3"))) lead.name = LeadName;
            bool was = _leader;
            _leader = lead.name == LeadName;
            // A copy that loses the lead undoes its edited sets and hidden trunks, which the new
            // leader can't find while they are off, and bumps so it cuts again from there.
            // _seenVersion is reset, so it re-cuts if it leads again.
            if (!_leader) { if (was) { Restore(true); Forget(); Bump(); } return; }
            lead.localPosition = new Vector3(now, 0f, 0f);
            float ver = root.localPosition.x;
            bool changed = ver != _seenVersion;
            // Anything that rebuilds a texture puts the original back without
            // touching the root, so every few seconds confirm that each edited
            // set still shows the texture the edit was made on, and redo it if not.
            if (!changed && now >= _checkAt)
            {
                _checkAt = now + 5f;
                if (Live.Count > 0)
                {
                    foreach (Set s in Sets)
                    {
                        if (s.D != null && s.D.PositionData != null)
                        {
                            // Mode 0 binds the private copy, so that copy must still be bound.
                            // Modes 1 and 2 edit the original, so the original must still be
                            // bound.
                            Texture2D want = s.Mode == 0 ? s.Mine : s.Orig;
                            if (want == null) continue;
                            if (s.D.PositionData.GetInstanceID() == want.GetInstanceID()) continue;
                        }
                        // A set whose data or texture has gone also counts as a change.
                        changed = true; break;
                    }
                }
            }
            if (!changed) return;
            _seenVersion = ver; _checkAt = now + 5f;
            Live.Clear();
            for (int i = 0; i < root.childCount; i++)
            {
                Transform c = root.GetChild(i);
                // Clearings of every mod are gathered, not just this one's. Each gives its centre
                // as the node's position and its radius as its x scale.
                if (c != null && c.name.StartsWith("c|")) Live.Add((c.localPosition, c.localScale.x));
            }
            Apply();
        }
        catch { }
    }

    // True once a spot sits inside a clearing of any mod, widened by pad.
    private static bool Cleared(float x, float z, float pad)
    {
        foreach ((Vector3 c, float r) in Live)
        {
            float dx = x - c.x, dz = z - c.z, rr = r + pad;
            // This is a strict test on squared distance, with pad added to the radius. With radius
            // 10 and pad 2.5, a tree 12 units away is cleared and one 12.5 away is not.
            if (dx * dx + dz * dz < rr * rr) return true;
        }
        return false;
    }

    // A readable half-float copy of a texture. When the texture itself
    // cannot be read back, it is drawn into a temporary target and that
    // is read instead.
    private static Texture2D Readable(Texture2D tex)
    {
        int w = tex.width, h = tex.height;
        try
        {
            if (tex.isReadable)
            {
                // The final true makes the copy linear, so position values are not
                // colour-converted.
                Texture2D clone = new Texture2D(w, h, TextureFormat.RGBAHalf, false, true);
                clone.SetPixels(tex.GetPixels());
                clone.Apply(false, false);
                clone.filterMode = tex.filterMode; clone.wrapMode = tex.wrapMode; clone.name = "WS_TreeCut";
                return clone;
            }
        }
        catch { }
        // The copy below is made into a half-precision float target; on a
        // card that cannot give one the trees simply are not cut.
        try { if (!SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBHalf)) return null; }
        catch { return null; }
        RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear);
        // The target can still come back at another format the platform
        // substituted, so it is only accepted at the format asked for.
        if (rt == null || rt.format != RenderTextureFormat.ARGBHalf) { if (rt != null) RenderTexture.ReleaseTemporary(rt); return null; }
        Graphics.Blit(tex, rt);
        // ReadPixels reads from the active target, so that target is swapped in here and the
        // previous one is restored afterwards.
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = rt;
        Texture2D c2 = new Texture2D(w, h, TextureFormat.RGBAHalf, false, true);
        c2.ReadPixels(new Rect(0, 0, w, h), 0, 0);
        c2.Apply(false, false);
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);
        c2.filterMode = tex.filterMode; c2.wrapMode = tex.wrapMode; c2.name = "WS_TreeCut";
        return c2;
    }

    // Does this texture hold positions as the cut assumes - plausible world
    // coordinates once the offset is added, not all tiny values, and not
    // every tree piled onto one spot?
    private static bool Sane(Color[] px, int n, Vector3 off)
    {
        if (n <= 0 || px == null || px.Length == 0) return false;
        // About 2000 texels are sampled. For 10000 trees the step is 5.
        int step = Math.Max(1, n / 2000), reads = 0, ok = 0;
        bool zero = true;
        float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
        for (int i = 0; i < n && i < px.Length; i += step)
        {
            Color p = px[i]; reads++;
            // A NaN or infinite texel is skipped but still counted in reads, so it counts against
            // the 98% rule.
            if (float.IsNaN(p.r) || float.IsNaN(p.g) || float.IsNaN(p.b) || float.IsInfinity(p.r) || float.IsInfinity(p.g) || float.IsInfinity(p.b)) continue;
            // zero stays true only while every component lies within ±1.001, which is what a
            // normalised or empty texture would give.
            if (Mathf.Abs(p.r) > 1.001f || Mathf.Abs(p.b) > 1.001f || Mathf.Abs(p.g) > 1.001f) zero = false;
            float x = p.r + off.x, y = p.g + off.y, z = p.b + off.z;
            if (Mathf.Abs(x) < 4000f && Mathf.Abs(z) < 4000f && y > -6000f && y < 2000f) ok++;
            // Trees already sunk below -1000 are left out of the spread, so a texture that was cut
            // before still passes.
            if (y > -1000f) { minX = Mathf.Min(minX, x); maxX = Mathf.Max(maxX, x); minZ = Mathf.Min(minZ, z); maxZ = Mathf.Max(maxZ, z); }
        }
        // At least 98% of samples must be plausible. Of 2000 reads, 1960 must be.
        if (reads == 0 || ok < reads * 0.98f) return false;
        if (reads > 20 && zero) return false;
        // The texture is rejected when the sampled trees spread less than 3 units in both x and z.
        if (reads > 20 && maxX > minX && maxX - minX < 3f && maxZ - minZ < 3f) return false;
        return true;
    }

    private static void Apply()
    {
        int trees = 0, trunks = 0, read = 0;
        try
        {
            // Every edit is undone before cutting, so each pass starts from the original
            // positions. Instancing is restarted here only when nothing will be cut afterwards;
            // otherwise the restart further on covers it.
            var had = Sets.Count > 0;
            Restore(Live.Count == 0);
            if (Live.Count == 0) return;
            InstancingManager im = null;
            // The singleton lookup may throw, so FindObjectOfType is the fallback.
            try { im = Il2CppScheduleOne.DevUtilities.Singleton<InstancingManager>.Instance; } catch { }
            if (im == null) im = UnityEngine.Object.FindObjectOfType<InstancingManager>();
            if (im != null && im.BackedInstanceObjects != null)
            {
                foreach (InstanceObjectData d in im.BackedInstanceObjects)
                {
                    if (d == null || d.PositionData == null) continue;
                    // Only sets whose id names them as trees are touched, and
                    // only when their positions pass the check below.
                    bool named = (d.Id ?? "").IndexOf("tree", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!named) continue;
                    Texture2D orig = d.PositionData;
                    Texture2D tex = Readable(orig);
                    if (tex == null) { read++; continue; }
                    var arr = tex.GetPixels();
                    Vector3 off = d.PositionOffset;
                    // The count is capped by both the stated instance count and the number of
                    // texels read.
                    int n = Math.Min(d.InstanceCount, arr.Length);
                    int cut = 0;
                    if (!Sane(arr, n, off)) { UnityEngine.Object.Destroy(tex); read++; continue; }
                    for (int i = 0; i < n; i++)
                    {
                        Color p = arr[i];
                        // A tree inside a clearing is sent to a height of -5000.
                        if (!Cleared(p.r + off.x, p.b + off.z, 2.5f)) continue;
                        // Green is stored relative to the offset, so subtracting off.y puts the
                        // tree at world height -5000. With off.y = 30, green becomes -5030.
                        p.g = -5000f - off.y; arr[i] = p; cut++;
                    }
                    // When no tree of this set lies in a clearing, the working copy is freed and
                    // nothing is recorded.
                    if (cut == 0) { UnityEngine.Object.Destroy(tex); continue; }
                    var key = new Set { D = d, Orig = orig };
                    int mode = Write(orig, arr, tex, key);
                    if (mode < 0) { UnityEngine.Object.Destroy(tex); read++; continue; }
                    key.Mode = mode; Sets.Add(key);
                    // _logged is never reset, so only the first three edited sets are ever logged.
                    if (_logged++ < 3) FortifyApi.Log("Trees: set " + (d.Id ?? "?") + " " + orig.format + (orig.isReadable ? " readable" : "") + " edited by " + (mode == 2 ? "copying on the graphics card" : (mode == 1 ? "writing in place" : "a same-format copy")) + ".");
                    trees += cut;
                }
                // Instancing is restarted so the game picks up the edited or restored data.
                if (trees > 0 || had) { try { im.DisableInstancing(); im.EnableInstancing(); } catch { } }
            }
            // The object rustling each tree is separate and keeps making
            // sound where the tree was cut.
            foreach (FoliageRustleSound f in UnityEngine.Object.FindObjectsOfType<FoliageRustleSound>())
            {
                if (f == null || !f.name.StartsWith("Tree", StringComparison.OrdinalIgnoreCase)) continue;
                Vector3 p = f.transform.position;
                if (!Cleared(p.x, p.z, 2.5f)) continue;
                // Hidden objects are listed so that Restore can switch them back on.
                f.gameObject.SetActive(false); Trunks.Add(f.gameObject); trunks++;
            }
        }
        catch (Exception ex) { FortifyApi.Log("Trees: couldn't clear the lot (" + ex.Message + ")."); return; }
        if (read > 0) FortifyApi.Log("Trees: couldn't read the game's tree positions on this graphics card, so the trees were left as they are (" + read + " set(s)).");
        FortifyApi.Log($"Trees: {trees} tree(s) cleared off the lot ({trunks} trunk(s)).");
    }

    // Write an edited copy of a tree texture back so the game draws it:
    // in place when the texture is readable (1), by a graphics-card copy
    // onto it with a backup kept (2), or else by binding a same-format
    // copy in its place (0). Returns -1 when no copy could be made.
    private static int Write(Texture2D tex, Color[] px, Texture2D work, Set set)
    {
        int w = tex.width, h = tex.height;
        Texture2D Same(Color[] data)
        {
            // The copy has the original's format, no mipmaps and linear values, so the bytes match
            // what the game expects.
            Texture2D c = new Texture2D(w, h, tex.format, false, true);
            c.SetPixels(data); c.Apply(false, false);
            c.filterMode = tex.filterMode; c.wrapMode = tex.wrapMode; c.name = "WS_TreeCut";
            return c;
        }
        // The original pixels are kept so Restore can put them back.
        try
        {
            if (tex.isReadable)
            {
                // The original pixels are saved before they are overwritten.
                set.OrigPx = tex.GetPixels(); tex.SetPixels(px); tex.Apply(false, false);
                UnityEngine.Object.Destroy(work); return 1;
            }
        }
        catch { set.OrigPx = null; }
        Texture2D mine = null, backup = null;
        try { mine = Same(px); } catch { mine = null; }
        if (mine == null) return -1;
        // The graphics-card copy is only used for textures without mipmaps.
        try
        {
            if (SystemInfo.copyTextureSupport != UnityEngine.Rendering.CopyTextureSupport.None && tex.mipmapCount == 1)
            {
                // work still holds the unedited pixels, because the edit was made on a separate
                // array. It therefore serves as the backup.
                backup = Same(work.GetPixels());
                Graphics.CopyTexture(mine, 0, 0, tex, 0, 0);
                set.Backup = backup; set.Mine = mine; UnityEngine.Object.Destroy(work); return 2;
            }
        }
        catch { if (backup != null) UnityEngine.Object.Destroy(backup); set.Backup = null; }
        UnityEngine.Object.Destroy(work);
        set.D.PositionData = mine;
        set.Mine = mine;
        return 0;
    }

    private static void Forget()
    {
        Sets.Clear(); Trunks.Clear(); _seenVersion = -1f;
    }

    private static void Restore(bool restart)
    {
        bool changed = false;
        foreach (Set s in Sets)
        {
            // Every step is guarded on its own: the textures can already
            // have been rebuilt out from under us.
            try
            {
                if (s.Mode == 1 && s.Orig != null && s.OrigPx != null) { s.Orig.SetPixels(s.OrigPx); s.Orig.Apply(false, false); changed = true; }
                else if (s.Mode == 2 && s.Orig != null && s.Backup != null) { Graphics.CopyTexture(s.Backup, 0, 0, s.Orig, 0, 0); changed = true; }
                else if (s.D != null && s.Orig != null && s.Mine != null && s.D.PositionData != null && s.D.PositionData.GetInstanceID() == s.Mine.GetInstanceID()) { s.D.PositionData = s.Orig; changed = true; }
                // Mode 1 makes no copy of its own. In modes 0 and 2 the copy is freed once the
                // original is back.
                if (s.Mode != 1 && s.Mine != null) UnityEngine.Object.Destroy(s.Mine);
                if (s.Backup != null) UnityEngine.Object.Destroy(s.Backup);
            }
            catch { }
        }
        Sets.Clear();
        foreach (GameObject g in Trunks) if (g != null) g.SetActive(true);
        Trunks.Clear();
        if (restart && changed) { try { var im = Il2CppScheduleOne.DevUtilities.Singleton<InstancingManager>.Instance; if (im != null) { im.DisableInstancing(); im.EnableInstancing(); } } catch { } }
    }

    // Take every clearing of this mod off the root. Safe to call with none
    // left; another mod's clearings under the same root are left as they are.
    public static void Reset()
    {
        try
        {
            Transform root = Root();
            string prefix = "c|" + Me + "|";
            bool changed = false;
            // The loop runs backwards because detaching a child shifts the indices of those after
            // it.
            for (int i = root.childCount - 1; i >= 0; i--)
            {
                Transform c = root.GetChild(i);
                if (c != null && c.name.StartsWith(prefix)) { c.SetParent(null); UnityEngine.Object.Destroy(c.gameObject); changed = true; }
            }
            if (changed) Bump();
            // When this copy is the elected one, the edits are redone at once
            // rather than on the next half-second check.
            if (_leader) Update();
        }
        catch { }
    }

    // One edited set: its data, the original texture and pixels, and the
    // copies made, kept until Restore puts the original back.
    private sealed class Set
    {
        public InstanceObjectData D;
        public Texture2D Orig;
        public Texture2D Mine;
        public Texture2D Backup;
        public Color[] OrigPx;
        /// <summary>
        /// 0 means a private copy is bound, 1 means the original was edited in place, and 2 means a
        /// graphics-card copy was made onto the original.
        /// </summary>
        public int Mode;
    }
}
