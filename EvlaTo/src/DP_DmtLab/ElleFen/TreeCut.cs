using System;
using System.Collections.Generic;
using Il2CppScheduleOne.Instancing;
using Il2CppScheduleOne.Map;
using UnityEngine;

namespace DP_DmtLab.ElleFen;

// Tree clearings shared by every build that carries this helper. Each clearing is a
// marker object under one persistent root; one build leads and applies all of them.
internal static class TreeCut
{
    /// <summary>
    /// Tags every marker this build writes. Update looks for "#safe3" in a leading marker's name to
    /// decide whether it may take that marker over at once.
    /// </summary>
    private static readonly string Me = typeof(TreeCut).Assembly.GetName().Name + ":" + typeof(TreeCut).FullName + "#safe2#safe3";

    // Texture edits and hidden props made by this build while it leads; undone by Restore.
    private static readonly List<Set> Sets = new List<Set>();
    private static readonly List<GameObject> Trunks = new List<GameObject>();

    // Position and radius of every mark, read off the root before Apply.
    private static readonly List<(Vector3 Pos, float Size)> Live = new List<(Vector3, float)>();

    // The root's x position last seen by the leader, -1 until Apply runs after Forget.
    private static float _seenVersion = -1;

    /// <summary>
    /// Any child whose name starts with "L|" counts as the leading marker. This build leads only
    /// while that marker carries exactly this name.
    /// </summary>
    private static readonly string LeadName = "L|" + Me;

    private sealed class Set
    {
        public InstanceObjectData D;

        // Orig is the texture the game loaded; Mine is the edited copy, Backup a copy
        // of the original pixels.
        public Texture2D Orig, Mine, Backup;

        /// <summary>
        /// Filled only in mode 1, from the texture just before it is overwritten.
        /// </summary>
        public Color[] OrigPx;
        public int Mode;   // 1 writes the original pixels in place, 2 copies on the graphics card, 0 swaps a fresh texture
    }

    private static GameObject _root;
    private static float _checkAt, _tick;
    private static bool _leader;
    /// <summary>
    /// Counts the sets logged so far. Apply logs details for the first three only, and the count is
    /// never reset.
    /// </summary>
    private static int _logged;

    // Persists across scene loads and is shared with other builds by name.
    private static readonly string RootName = "WS_" + "Tree" + "Clear" + "ings";

    private static Transform Root()
    {
        if (_root == null)
        {
            // Reuses a root that another build already made, so every build reads and writes the
            // same marks.
            _root = GameObject.Find(RootName);
            if (_root == null)
            {
                _root = new GameObject(RootName);
                UnityEngine.Object.DontDestroyOnLoad(_root);
            }
        }

        return _root.transform;
    }

    // Moving the root is the version counter the leader watches for added or removed marks.
    private static void Bump()
    {
        var r = Root();
        var p = r.localPosition;
        // Each Add, Remove or Reset moves the root one unit along x. For example, a root at x = 0
        // sits at x = 2 after two Adds. The root starts at 0 and only grows, so it never equals
        // the -1 in _seenVersion, and the first leading pass always applies.
        p.x += 1;
        r.localPosition = p;
    }

    // Markers are direct children of the root.
    private static Transform Find(string name)
    {
        var r = Root();
        for (int i = 0; i < r.childCount; i++)
        {
            var t = r.GetChild(i);
            if (t != null && t.name == name) return t;
        }

        return null;
    }

    public static void Add(string key, Vector3 centre, float radius)
    {
        if (key == null) return;
        try
        {
            // Keys are scoped to this build, so equal keys from other builds never collide. The
            // leader still applies the "c|" markers of every build.
            var name = "c|" + Me + "|" + key;
            var marker = Find(name);
            if (marker == null)
            {
                marker = new GameObject(name).transform;
                marker.SetParent(Root(), false);
            }

            marker.localPosition = centre;
            // Only scale.x is read back, as the radius.
            marker.localScale = new Vector3(radius, 1f, 1f);
            // Bumps even when the marker already existed, so moving or resizing a mark also
            // triggers a new pass.
            Bump();
        }
        catch (Exception ex)
        {
            FortifyApi.Log("Trees: " + ex.Message);
        }
    }

    public static void Remove(string key)
    {
        if (key == null) return;
        try
        {
            var marker = Find("c|" + Me + "|" + key);
            if (marker != null)
            {
                // Destroy only takes effect later. Detaching first drops the marker from
                // childCount at once, so a pass in the same frame no longer sees it.
                marker.SetParent(null);
                UnityEngine.Object.Destroy(marker.gameObject);
                Bump();
            }
        }
        catch
        {
        }
    }

    // Runs twice a second at most; only the build holding the leading marker applies the marks.
    public static void Update()
    {
        // Uses unscaled time, so the check keeps running while the game's time scale is zero.
        if (Time.unscaledTime < _tick) return;
        _tick = Time.unscaledTime + 0.5f;

        try
        {
            var r = Root();

            // find the leading marker, whichever build wrote it.
            Transform lead = null;
            for (int i = 0; i < r.childCount; i++)
            {
                var t = r.GetChild(i);
                if (t != null && t.name.StartsWith("L|")) { lead = t; break; }
            }

            var now = Time.unscaledTime;
            if (lead == null)
            {
                lead = new GameObject(LeadName).transform;
                lead.SetParent(r, false);
                // The leading marker's x holds the time of its holder's last refresh. All builds
                // read the same Time.unscaledTime, so the values compare directly.
                lead.localPosition = new Vector3(now, 0, 0);
            }
            else if (lead.name != LeadName)
            {
                // take it over when its holder has not refreshed it for three
                // seconds, or when it was written by an older build.
                if (now - lead.localPosition.x > 3f || !lead.name.Contains("#safe3"))
                {
                    lead.name = LeadName;
                }
            }

            var wasLeader = _leader;
            _leader = lead.name == LeadName;
            if (!_leader)
            {
                // Forget also resets _seenVersion, so regaining the lead later forces a full pass.
                if (wasLeader) { Restore(true); Forget(); Bump(); }
                return;
            }

            // Refreshed every half second, well inside the three seconds after which another build
            // may take the lead.
            lead.localPosition = new Vector3(now, 0, 0);

            var version = r.localPosition.x;
            var added = version != _seenVersion;

            // With no change to the marks, look every five seconds whether the game
            // has swapped an edited texture back out.
            if (!added && now >= _checkAt)
            {
                _checkAt = now + 5f;
                if (Live.Count > 0)
                {
                    foreach (var s in Sets)
                    {
                        if (s.D != null && s.D.PositionData != null)
                        {
                            // In mode 0 the edited copy is assigned. In modes 1 and 2 the original
                            // object stays assigned with edited content. A null set or a different
                            // texture counts as a change and forces a full pass.
                            var expected = s.Mode == 0 ? s.Mine : s.Orig;
                            if (expected == null) continue;
                            if (s.D.PositionData.GetInstanceID() == expected.GetInstanceID()) continue;
                        }
                        added = true;
                        break;
                    }
                }
            }

            if (!added) return;

            _seenVersion = version;
            _checkAt = now + 5f;

            Live.Clear();
            for (int i = 0; i < r.childCount; i++)
            {
                var t = r.GetChild(i);
                // The "L|" marker is left out. Only clearing marks are collected.
                if (t != null && t.name.StartsWith("c|")) Live.Add((t.localPosition, t.localScale.x));
            }

            Apply();
        }
        catch { }
    }

    /// <summary>
    /// Distance is measured on the ground plane only, and height is ignored. For a mark of radius
    /// 10 with pad 2.5, a tree 12 m away is cleared and one 12.5 m away is not. With no marks
    /// nothing is cleared.
    /// </summary>
    private static bool Cleared(float x, float z, float pad)
    {
        foreach (var l in Live)
        {
            var dx = x - l.Pos.x;
            var dz = z - l.Pos.z;
            var r = l.Size + pad;
            if (dx * dx + dz * dz < r * r) return true;
        }

        return false;
    }

    // A readable float copy of a position texture: copied directly when the asset is
    // readable, otherwise drawn into a float render target and read back. Null when the
    // card has no such target.
    private static Texture2D Readable(Texture2D tex)
    {
        var w = tex.width;
        var h = tex.height;

        try
        {
            if (tex.isReadable)
            {
                // A linear float copy, so positions outside [0, 1] keep their values.
                var c = new Texture2D(w, h, TextureFormat.RGBAFloat, false, true);
                c.SetPixels(tex.GetPixels());
                c.Apply(false, false);
                c.filterMode = tex.filterMode;
                c.wrapMode = tex.wrapMode;
                c.name = "WS_TreeCut";
                return c;
            }
        }
        catch { }

        try
        {
            if (!SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBFloat)) return null;
        }
        catch { return null; }

        var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear);
        // Any other format would clamp or round the positions, so it is treated as no copy.
        if (rt == null || rt.format != RenderTextureFormat.ARGBFloat)
        {
            if (rt != null) RenderTexture.ReleaseTemporary(rt);
            return null;
        }

        Graphics.Blit(tex, rt);
        // ReadPixels reads from the active target. The previous target is put back afterwards.
        var prev = RenderTexture.active;
        RenderTexture.active = rt;
        var copy = new Texture2D(w, h, TextureFormat.RGBAFloat, false, true);
        copy.ReadPixels(new Rect(0, 0, w, h), 0, 0);
        copy.Apply(false, false);
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);

        copy.filterMode = tex.filterMode;
        copy.wrapMode = tex.wrapMode;
        copy.name = "WS_TreeCut";
        return copy;
    }

    // Checks a read-back on a sample of about 2000 pixels: nearly all must be finite and
    // within world bounds, not every value may lie within [-1, 1], and the positions above
    // ground must not all fall inside a 3 m square.
    private static bool Sane(Color[] px, int n, Vector3 off)
    {
        if (n <= 0 || px == null || px.Length == 0) return false;

        // About 2000 samples. For example, n = 10000 gives a stride of 5, and any n below 4000
        // gives a stride of 1.
        var stride = Math.Max(1, n / 2000);
        int total = 0, real = 0;
        var blank = true;
        var mnX = float.MaxValue;
        var mxX = float.MinValue;
        var mnZ = float.MaxValue;
        var mxZ = float.MinValue;
        for (int i = 0; i < n && i < px.Length; i += stride)
        {
            var p = px[i];
            total++;
            // Non-finite samples still count in total, so they count against the 98% rule.
            if (float.IsNaN(p.r) || float.IsNaN(p.g) || float.IsNaN(p.b)
             || float.IsInfinity(p.r) || float.IsInfinity(p.g) || float.IsInfinity(p.b))
            {
                continue;
            }

            if (Mathf.Abs(p.r) > 1.001f || Mathf.Abs(p.b) > 1.001f || Mathf.Abs(p.g) > 1.001f) blank = false;

            var wx = p.r + off.x;
            var wy = p.g + off.y;
            var wz = p.b + off.z;
            // A sunk tree at y = -5000 still falls inside these bounds, so a set read back after
            // an edit still passes.
            if (Mathf.Abs(wx) < 4000f && Mathf.Abs(wz) < 4000f && wy > -6000f && wy < 2000f) real++;

            // only instances not already sunk count toward the spread
            if (wy > -1000f)
            {
                mnX = Mathf.Min(mnX, wx);
                mxX = Mathf.Max(mxX, wx);
                mnZ = Mathf.Min(mnZ, wz);
                mxZ = Mathf.Max(mxZ, wz);
            }
        }

        // For example, 2000 samples need at least 1960 inside world bounds.
        if (total == 0 || real < total * 0.98f) return false;

        if (total > 20 && blank) return false;
        // When no sample lies above -1000, or all share one x, mxX is not above mnX and this rule
        // does not reject.
        if (total > 20 && mxX > mnX && mxX - mnX < 3f && mxZ - mnZ < 3f) return false;

        return true;
    }

    // Undoes the last round, then sinks every instanced tree inside a mark below the
    // ground by editing the position textures of the instancing manager's tree sets,
    // and hides the single tree props inside a mark.
    private static void Apply()
    {
        int cleared = 0;
        int trunks = 0;
        int failed = 0;
        try
        {
            // Each pass starts from the game's own data. Instancing is restarted here only when no
            // marks remain.
            var restored = Sets.Count > 0;
            Restore(Live.Count == 0);

            if (Live.Count == 0) return;

            InstancingManager im = null;
            // The singleton lookup may throw. A scene search is the fallback.
            try { im = Il2CppScheduleOne.DevUtilities.Singleton<InstancingManager>.Instance; } catch { }
            if (im == null) im = UnityEngine.Object.FindObjectOfType<InstancingManager>();
            if (im != null && im.BackedInstanceObjects != null)
            {
                foreach (var d in im.BackedInstanceObjects)
                {
                    if (d == null || d.PositionData == null) continue;
                    var id = d.Id ?? "";
                    // Only sets whose Id contains "tree", in any case, are edited. A null Id never
                    // matches.
                    if (id.IndexOf("tree", StringComparison.OrdinalIgnoreCase) < 0) continue;

                    var orig = d.PositionData;
                    var n = d.InstanceCount;
                    var work = Readable(orig);
                    if (work == null)
                    {
                        failed++;
                        continue;
                    }

                    var px = work.GetPixels();
                    var off = d.PositionOffset;
                    var dirty = 0;

                    // a read that does not look like positions leaves the set as it is.
                    n = Math.Min(n, px.Length);
                    if (!Sane(px, n, off))
                    {
                        UnityEngine.Object.Destroy(work);
                        failed++;
                        continue;
                    }

                    for (int i = 0; i < n; i++)
                    {
                        var p = px[i];
                        // r and b hold x and z relative to the set's offset, and g holds the
                        // height.
                        if (!Cleared(p.r + off.x, p.b + off.z, 2.5f)) continue;

                        // well below anywhere the ground could still be in the way
                        p.g = -5000f - off.y;
                        // For example, with off.y = 10, g becomes -5010, a world height of -5000.
                        // That is below Sane's -1000 line, so sunk trees do not count toward the
                        // spread on a later read.
                        px[i] = p;
                        dirty++;
                    }

                    if (dirty == 0)
                    {
                        UnityEngine.Object.Destroy(work);
                        continue;
                    }

                    var set = new Set { D = d, Orig = orig };
                    int mode = Write(orig, px, work, set);
                    if (mode < 0)
                    {
                        UnityEngine.Object.Destroy(work);
                        failed++;
                        continue;
                    }

                    set.Mode = mode;
                    Sets.Add(set);

                    if (_logged++ < 3)
                        FortifyApi.Log("Trees: set " + (d.Id ?? "?") + " " + orig.format + (orig.isReadable ? " readable" : "")
                                       + " edited by " + (mode == 2 ? "copying on the graphics card" : mode == 1 ? "writing in place" : "a same-format copy") + ".");
                    cleared += dirty;
                }

                if (cleared > 0 || restored)
                {
                    try
                    {
                        // Instancing is restarted only when at least one tree was moved or put back.
                        im.DisableInstancing();
                        im.EnableInstancing();
                    }
                    catch { }
                }
            }

            // single trees are plain game objects rather than instances.
            foreach (var prop in UnityEngine.Object.FindObjectsOfType<FoliageRustleSound>())
            {
                // Single trees are found through their FoliageRustleSound component, and only when
                // the object's name starts with "Tree".
                if (prop == null || !prop.name.StartsWith("Tree", StringComparison.OrdinalIgnoreCase)) continue;
                Vector3 pos = prop.transform.position;
                if (!Cleared(pos.x, pos.z, 2.5f)) continue;
                prop.gameObject.SetActive(false);
                // Kept so that Restore can activate them again.
                Trunks.Add(prop.gameObject);
                trunks++;
            }
        }
        catch (Exception ex)
        {
            FortifyApi.Log("Trees: couldn't clear the lot (" + ex.Message + ").");
            // Sets and props recorded before the failure stay in the lists, so the next Restore
            // still undoes them.
            return;
        }

        if (failed > 0)
        {
            FortifyApi.Log("Trees: couldn't read the game's tree positions on this graphics card, so the trees were left as they are (" + failed + " set(s)).");
        }

        FortifyApi.Log($"Trees: {cleared} tree(s) cleared off the lot ({trunks} trunk(s)).");
    }

    // Puts the edited pixels into use. Returns 1 when the original was readable and
    // written in place (its pixels kept), 2 when the edit was copied onto it on the
    // graphics card (a copy of the original kept), 0 when an edited copy was assigned
    // in its place, and -1 when no copy could be made.
    private static int Write(Texture2D tex, Color[] px, Texture2D work, Set set)
    {
        int w = tex.width, h = tex.height;

        Texture2D Same(Color[] data)
        {
            // Same size and format as the original, which Graphics.CopyTexture needs to copy
            // between them.
            var t = new Texture2D(w, h, tex.format, false, true);
            t.SetPixels(data);
            t.Apply(false, false);
            t.filterMode = tex.filterMode;
            t.wrapMode = tex.wrapMode;
            t.name = "WS_TreeCut";
            return t;
        }

        try
        {
            if (tex.isReadable)
            {
                set.OrigPx = tex.GetPixels();
                tex.SetPixels(px);
                tex.Apply(false, false);
                // On every successful path work is destroyed here. On -1 the caller destroys it.
                UnityEngine.Object.Destroy(work);
                return 1;
            }
        }
        catch
        {
            set.OrigPx = null;
        }

        Texture2D mine = null;
        Texture2D back = null;

        try
        {
            mine = Same(px);
        }
        catch
        {
            mine = null;
        }

        if (mine == null) return -1;

        try
        {
            // Only mip 0 is copied, so this path is used only for single-mip textures.
            if (SystemInfo.copyTextureSupport != UnityEngine.Rendering.CopyTextureSupport.None
                && tex.mipmapCount == 1)
            {
                // The edits were made on a pixel array, so work still holds the pixels as read.
                // They serve as the backup.
                back = Same(work.GetPixels());
                Graphics.CopyTexture(mine, 0, 0, tex, 0, 0);
                set.Backup = back;
                set.Mine = mine;
                UnityEngine.Object.Destroy(work);
                return 2;
            }
        }
        catch
        {
            if (back != null) UnityEngine.Object.Destroy(back);
            set.Backup = null;
        }

        UnityEngine.Object.Destroy(work);
        // The original stays in Orig so that Restore can assign it back.
        set.D.PositionData = mine;
        set.Mine = mine;
        return 0;
    }

    private static void Forget()
    {
        // Drops the records without restoring any texture or prop.
        Sets.Clear();
        Trunks.Clear();
        _seenVersion = -1;
    }

    private static void Restore(bool restart)
    {
        var any = false;

        foreach (var s in Sets)
        {
            try
            {
                if (s.Mode == 1 && s.Orig != null && s.OrigPx != null)
                {
                    s.Orig.SetPixels(s.OrigPx);
                    s.Orig.Apply(false, false);
                    any = true;
                }
                else if (s.Mode == 2 && s.Orig != null && s.Backup != null)
                {
                    Graphics.CopyTexture(s.Backup, 0, 0, s.Orig, 0, 0);
                    any = true;
                }
                else if (s.D != null && s.Orig != null && s.Mine != null && s.D.PositionData != null
                    && s.D.PositionData.GetInstanceID() == s.Mine.GetInstanceID())
                {
                    // the edited copy is still assigned, so put the original back.
                    s.D.PositionData = s.Orig;
                    any = true;
                }

                // Edited copies and backups are destroyed even when nothing was put back.
                if (s.Mode != 1 && s.Mine != null) UnityEngine.Object.Destroy(s.Mine);
                if (s.Backup != null) UnityEngine.Object.Destroy(s.Backup);
            }
            catch
            {
            }
        }

        // Records are cleared even if a restore threw.
        Sets.Clear();

        foreach (var t in Trunks)
            if (t != null) t.SetActive(true);

        Trunks.Clear();

        if (restart && any)
        {
            try
            {
                var im = Il2CppScheduleOne.DevUtilities.Singleton<InstancingManager>.Instance;
                if (im != null)
                {
                    im.DisableInstancing();
                    im.EnableInstancing();
                }
            }
            catch { }
        }
    }

    public static void Reset()
    {
        try
        {
            var r = Root();
            var me = "c|" + Me + "|";
            bool any = false;

            // Walks backwards because detaching a child shifts the indexes of those after it.
            for (int i = r.childCount - 1; i >= 0; i--)
            {
                var t = r.GetChild(i);
                if (t != null && t.name.StartsWith(me))
                {
                    t.SetParent(null);
                    UnityEngine.Object.Destroy(t.gameObject);
                    any = true;
                }
            }
            if (any) Bump();

            // Update still returns early if its last pass was less than half a second ago.
            if (_leader) Update();
        }
        catch { }
    }
}
