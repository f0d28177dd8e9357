/*
 * Hides instanced trees inside circular clearings by editing the game's per-instance position
 * textures, and coordinates every loaded copy of this class through one shared scene object. Add
 * and Remove store each clearing as a child of a persistent root GameObject, then bump the root's
 * x position, which serves as a change counter. Update runs at most every half second and elects
 * one leader through a heartbeat child. Only the leader collects all clearings; Apply then reads
 * each tree set's positions, sinks the instances inside a clearing far below ground, and writes
 * them back by one of three methods. Restore undoes those writes and reactivates trunk objects
 * using the recorded Set entries and the Trunks list.
 */
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Instancing;
using Il2CppScheduleOne.Map;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace DP_PreRollShop.ElleFen;

internal static class TreeCut
{
    /// <summary>
    /// Root finds an existing object with this name before it creates one, so every copy of this
    /// class in the process shares a single hierarchy.
    /// </summary>
    private const string RootName = "WS_TreeClearings";

    private static GameObject _root;

    /// <summary>
    /// Looks the root up by name only when the cached reference is null or destroyed, since Unity's
    /// == null covers both cases. A new root is marked DontDestroyOnLoad so clearings survive scene
    /// loads.
    /// </summary>
    private static Transform Root()
    {
        if (_root == null)
        {
            _root = GameObject.Find(RootName);
            if (_root == null)
            {
                _root = new GameObject(RootName);
                Object.DontDestroyOnLoad(_root);
            }
        }
        return _root.transform;
    }

    /// <summary>
    /// The root's local x works as a version number: each change adds 1, and Update compares it
    /// with _seenVersion to decide whether to recompute.
    /// </summary>
    private static void Bump()
    {
        var t = Root();
        var p = t.localPosition;
        p.x += 1f;
        t.localPosition = p;
    }

    /// <summary>
    /// Linear search of the direct children by exact name; returns null when there is no match.
    /// </summary>
    private static Transform Find(string name)
    {
        var t = Root();
        for (var i = 0; i < t.childCount; i++)
        {
            var c = t.GetChild(i);
            if (c != null && c.name == name) return c;
        }
        return null;
    }

    public static void Add(string key, Vector3 centre, float radius)
    {
        if (key == null) return;
        try
        {
            // Clearing names carry Me, so a key only matches clearings this copy added. The centre
            // is stored in localPosition and the radius in localScale.x, and Update reads both
            // back.
            var n = "c|" + Me + "|" + key;
            var o = Find(n);
            if (o == null)
            {
                o = new GameObject(n).transform;
                o.SetParent(Root(), false);
            }
            o.localPosition = centre;
            o.localScale = new Vector3(radius, 1f, 1f);
            Bump();
        }
        catch (System.Exception e)
        {
            FortifyApi.Log("Trees: " + e.Message);
        }
    }

    public static void Remove(string key)
    {
        if (key == null) return;
        try
        {
            var t = Find("c|" + Me + "|" + key);
            if (t != null)
            {
                // Detaching first takes the child out of childCount at once, because Destroy only
                // takes effect at the end of the frame. Without it, an Update in the same frame
                // would still collect the clearing.
                t.SetParent(null);
                Object.Destroy(t.gameObject);
                Bump();
            }
        }
        catch { }
    }

    /// <summary>
    /// Identity string used in clearing and leader names; Update checks for its "#safe3" part when
    /// deciding whether a foreign leader marker may be taken over.
    /// </summary>
    private static readonly string Me = typeof(TreeCut).Assembly.GetName().Name + ":" + typeof(TreeCut).FullName + "#safe2#safe3";

    /// <summary>
    /// One edited tree set. D is the instance data and Orig its texture at edit time. Mine is the
    /// replacement (mode 0) or the pushed copy (mode 2), and Backup is an unedited copy for mode 2.
    /// OrigPx holds the saved pixels for mode 1, and Mode is the value Write returned.
    /// </summary>
    private sealed class Set
    {
        public InstanceObjectData D;
        public Texture2D Orig;
        public Texture2D Mine;
        public Texture2D Backup;
        public Color[] OrigPx;
        public int Mode;
    }

    private static readonly System.Collections.Generic.List<Set> Sets = new System.Collections.Generic.List<Set>();

    /// <summary>
    /// Rustle-sound objects that Apply deactivated and Restore reactivates.
    /// </summary>
    private static readonly System.Collections.Generic.List<GameObject> Trunks = new System.Collections.Generic.List<GameObject>();

    /// <summary>
    /// Snapshot of every clearing (centre, radius), taken from all copies' children at the last
    /// change.
    /// </summary>
    private static readonly System.Collections.Generic.List<(Vector3 c, float r)> Live = new System.Collections.Generic.List<(Vector3 c, float r)>();

    /// <summary>
    /// A new root starts at x 0, so -1 makes the first leader tick count as a change; Forget resets
    /// the value to -1.
    /// </summary>
    private static float _seenVersion = -1f;

    /// <summary>
    /// Time of the next check that the edited sets still point at the expected textures.
    /// </summary>
    private static float _checkAt;

    private static readonly string LeadName = "L|" + Me;

    private static bool _leader;

    private static float _tick;

    /// <summary>
    /// Caps the per-set log lines at three for the life of the process.
    /// </summary>
    private static int _logged;

    public static void Update()
    {
        if (Time.unscaledTime < _tick) return;
        _tick = Time.unscaledTime + 0.5f;
        try
        {
            var t = Root();
            Transform owner = null;
            for (var i = 0; i < t.childCount; i++)
            {
                var c = t.GetChild(i);
                // Only the first leader marker counts; its localPosition.x holds its holder's last
                // heartbeat in unscaledTime.
                if (c != null && c.name.StartsWith("L|")) { owner = c; break; }
            }
            var now = Time.unscaledTime;
            if (owner == null)
            {
                owner = new GameObject(LeadName).transform;
                owner.SetParent(t, false);
                owner.localPosition = new Vector3(now, 0f, 0f);
            }
            else if (owner.name != LeadName)
            {
                // A foreign marker is taken over when its heartbeat is more than 3 seconds old or
                // its name lacks "#safe3". Taking over only renames the marker, so the previous
                // holder sees a different name on its next tick and steps down.
                if (now - owner.localPosition.x > 3f || !owner.name.Contains("#safe3")) owner.name = LeadName;
            }
            var wasLeader = _leader;
            _leader = owner.name == LeadName;
            if (!_leader)
            {
                // Losing the lead restores the tracked edits and trunks, which the new leader can't
                // find while they are off, bumps so it cuts again from there, and resets the
                // version so a later lead reapplies.
                if (wasLeader) { Restore(true); Forget(); Bump(); }
                return;
            }
            // Refreshes the heartbeat so other copies see that this leader is alive.
            owner.localPosition = new Vector3(now, 0f, 0f);
            var v = t.localPosition.x;
            var changed = v != _seenVersion;
            // Runs every 5 seconds even without a version change. It checks that each set still
            // points at the texture this code expects (Mine for mode 0, Orig otherwise); a swapped
            // texture means the edit is lost, and a set with no data or texture also counts as
            // changed.
            if (!changed && now >= _checkAt)
            {
                _checkAt = now + 5f;
                if (Live.Count > 0)
                {
                    foreach (var set in Sets)
                    {
                        if (set.D != null && set.D.PositionData != null)
                        {
                            var mine = set.Mode == 0 ? set.Mine : set.Orig;
                            if (mine == null || set.D.PositionData.GetInstanceID() == mine.GetInstanceID()) continue;
                        }
                        changed = true;
                        break;
                    }
                }
            }
            if (!changed) return;
            _seenVersion = v;
            _checkAt = now + 5f;
            Live.Clear();
            // Collects clearings from every copy, not only this one, because the leader applies
            // them all.
            for (var i = 0; i < t.childCount; i++)
            {
                var c = t.GetChild(i);
                if (c != null && c.name.StartsWith("c|")) Live.Add((c.localPosition, c.localScale.x));
            }
            Apply();
        }
        catch { }
    }

    /// <summary>
    /// True when (x, z) lies strictly inside any clearing widened by pad; height is ignored and
    /// squared distances are compared. Example: centre (10, _, 20), radius 5, pad 2.5, point (15,
    /// 24) gives 25 + 16 = 41 &lt; 12.5² = 56.25, so the point is cleared.
    /// </summary>
    private static bool Cleared(float x, float z, float pad)
    {
        foreach (var s in Live)
        {
            var dx = x - s.c.x;
            var dz = z - s.c.z;
            var r = s.r + pad;
            if (dx * dx + dz * dz < r * r) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns a CPU-readable RGBAFloat linear copy of tex, or null. A readable source is copied
    /// directly; otherwise the source is blitted into a temporary ARGBFloat render texture and read
    /// back, which keeps float precision. The caller owns the result and destroys it.
    /// </summary>
    private static Texture2D Readable(Texture2D tex)
    {
        var w = tex.width;
        var h = tex.height;
        try
        {
            if (tex.isReadable)
            {
                var n = new Texture2D(w, h, TextureFormat.RGBAFloat, false, true);
                n.SetPixels(tex.GetPixels());
                n.Apply(false, false);
                n.filterMode = tex.filterMode;
                n.wrapMode = tex.wrapMode;
                n.name = "WS_TreeCut";
                return n;
            }
        }
        catch { }
        try
        {
            if (!SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBFloat)) return null;
        }
        catch { return null; }
        var r = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear);
        // Any temporary that is not really ARGBFloat is rejected, and it goes back to the pool
        // first.
        if (r == null || r.format != RenderTextureFormat.ARGBFloat)
        {
            if (r != null) RenderTexture.ReleaseTemporary(r);
            return null;
        }
        Graphics.Blit(tex, r);
        // ReadPixels reads from the active render texture, so the previous target is saved and put
        // back afterwards.
        var prev = RenderTexture.active;
        RenderTexture.active = r;
        var n2 = new Texture2D(w, h, TextureFormat.RGBAFloat, false, true);
        n2.ReadPixels(new Rect(0, 0, w, h), 0, 0);
        n2.Apply(false, false);
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(r);
        n2.filterMode = tex.filterMode;
        n2.wrapMode = tex.wrapMode;
        n2.name = "WS_TreeCut";
        return n2;
    }

    /// <summary>
    /// Checks that a sample of the pixels looks like world positions once the offset is added. It
    /// rejects non-finite or out-of-box data (under 98% plausible), data that all lies within ±1
    /// and so looks normalised, and x/z spreads under 3 units, which look like a collapsed set.
    /// </summary>
    private static bool Sane(Color[] px, int n, Vector3 off)
    {
        if (n <= 0 || px == null || px.Length == 0) return false;
        // Samples about 2000 pixels: for n = 10000 the stride is 5, which gives 2000 samples, and
        // at least 1960 of them must pass.
        var stride = Math.Max(1, n / 2000);
        var total = 0;
        var ok = 0;
        var allSmall = true;
        var lo = float.MaxValue;
        var hi = float.MinValue;
        var zlo = float.MaxValue;
        var zhi = float.MinValue;
        for (var i = 0; i < n && i < px.Length; i += stride)
        {
            var p = px[i];
            total++;
            // Non-finite samples add to total but never to ok, so they count against the 98%
            // threshold.
            if (float.IsNaN(p.r) || float.IsNaN(p.g) || float.IsNaN(p.b) || float.IsInfinity(p.r) || float.IsInfinity(p.g) || float.IsInfinity(p.b)) continue;
            if (Mathf.Abs(p.r) > 1.001f || Mathf.Abs(p.b) > 1.001f || Mathf.Abs(p.g) > 1.001f) allSmall = false;
            var wx = p.r + off.x;
            var wy = p.g + off.y;
            var wz = p.b + off.z;
            if (Mathf.Abs(wx) < 4000f && Mathf.Abs(wz) < 4000f && wy > -6000f && wy < 2000f) ok++;
            // Instances already sunk to -5000 still pass the box but stay out of the x/z spread.
            if (wy > -1000f)
            {
                lo = Mathf.Min(lo, wx);
                hi = Mathf.Max(hi, wx);
                zlo = Mathf.Min(zlo, wz);
                zhi = Mathf.Max(zhi, wz);
            }
        }
        if (total == 0 || ok < total * 0.98f) return false;
        if (total > 20 && allSmall) return false;
        if (total > 20 && hi > lo && hi - lo < 3f && zhi - zlo < 3f) return false;
        return true;
    }

    private static void Apply()
    {
        var trees = 0;
        var trunks = 0;
        var failed = 0;
        try
        {
            // Records whether edits existed before this pass, so instancing restarts even when
            // this pass clears nothing and the restored textures take effect.
            var had = Live.Count > 0 && Sets.Count > 0;
            // Undoes the previous edits so each pass starts from the game's own positions. Restore
            // restarts instancing only when no clearings remain; otherwise the restart happens
            // once at the end of this pass.
            Restore(Live.Count == 0);
            if (Live.Count == 0) return;
            InstancingManager m = null;
            try { m = Singleton<InstancingManager>.Instance; } catch { }
            if (m == null) m = Object.FindObjectOfType<InstancingManager>();
            if (m != null && m.BackedInstanceObjects != null)
            {
                foreach (var d in m.BackedInstanceObjects)
                {
                    if (d == null || d.PositionData == null) continue;
                    // Only sets whose Id contains "tree", in any case, are touched.
                    if ((d.Id ?? "").IndexOf("tree", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    var orig = d.PositionData;
                    var readTex = Readable(orig);
                    if (readTex == null)
                    {
                        failed++;
                        continue;
                    }
                    var px = readTex.GetPixels();
                    var off = d.PositionOffset;
                    // One pixel per instance, capped by both the instance count and the pixel
                    // count.
                    var n = Math.Min(d.InstanceCount, px.Length);
                    var hits = 0;
                    if (!Sane(px, n, off))
                    {
                        Object.Destroy(readTex);
                        failed++;
                        continue;
                    }
                    for (var i = 0; i < n; i++)
                    {
                        var p = px[i];
                        if (Cleared(p.r + off.x, p.b + off.z, 2.5f))
                        {
                            // Green holds local y, so this places the instance at world y -5000
                            // once the offset is added, which sinks it out of sight.
                            p.g = -5000f - off.y;
                            px[i] = p;
                            hits++;
                        }
                    }
                    // A set with no hits gets no Set record, and its texture stays as it is.
                    if (hits == 0)
                    {
                        Object.Destroy(readTex);
                        continue;
                    }
                    var s = new Set { D = d, Orig = orig };
                    var mode = Write(orig, px, readTex, s);
                    // Write leaves readTex alive on failure, so it is destroyed here.
                    if (mode < 0)
                    {
                        Object.Destroy(readTex);
                        failed++;
                        continue;
                    }
                    s.Mode = mode;
                    Sets.Add(s);
                    if (_logged++ < 3) FortifyApi.Log("Trees: set " + (d.Id ?? "?") + " " + orig.format + (orig.isReadable ? " readable" : "") + " edited by " + (mode == 2 ? "copying on the graphics card" : mode == 1 ? "writing in place" : "a same-format copy") + ".");
                    trees += hits;
                }
                if (trees > 0 || had)
                {
                    // Turning instancing off and on makes the manager pick up the changed
                    // textures.
                    try { m.DisableInstancing(); m.EnableInstancing(); } catch { }
                }
            }
            // Rustle-sound objects named "Tree…" inside a clearing are deactivated and tracked so
            // Restore can turn them back on.
            var rs = Object.FindObjectsOfType<FoliageRustleSound>();
            for (var i = 0; i < rs.Length; i++)
            {
                var f = rs[i];
                if (f == null || !f.name.StartsWith("Tree", StringComparison.OrdinalIgnoreCase)) continue;
                var p = f.transform.position;
                if (!Cleared(p.x, p.z, 2.5f)) continue;
                f.gameObject.SetActive(false);
                Trunks.Add(f.gameObject);
                trunks++;
            }
        }
        catch (Exception e)
        {
            FortifyApi.Log("Trees: couldn't clear the lot (" + e.Message + ").");
            return;
        }
        if (failed > 0) FortifyApi.Log("Trees: couldn't read the game's tree positions on this graphics card, so the trees were left as they are (" + failed + " set(s)).");
        FortifyApi.Log($"Trees: {trees} tree(s) cleared off the lot ({trunks} trunk(s)).");
    }

    /// <summary>
    /// Applies px to tex and returns the mode Restore uses. It returns 1 for an in-place rewrite of
    /// a readable texture after saving its pixels, 2 for a GPU copy with an unedited backup, 0 for
    /// pointing the data at a new texture, and -1 on failure. work is destroyed on every path
    /// except -1.
    /// </summary>
    private static int Write(Texture2D tex, Color[] px, Texture2D work, Set set)
    {
        var w = tex.width;
        var h = tex.height;
        // Builds a texture in tex's own format with no mips and linear colour.
        Texture2D Same(Color[] data)
        {
            var n = new Texture2D(w, h, tex.format, false, true);
            n.SetPixels(data);
            n.Apply(false, false);
            n.filterMode = tex.filterMode;
            n.wrapMode = tex.wrapMode;
            n.name = "WS_TreeCut";
            return n;
        }
        try
        {
            if (tex.isReadable)
            {
                set.OrigPx = tex.GetPixels();
                tex.SetPixels(px);
                tex.Apply(false, false);
                Object.Destroy(work);
                return 1;
            }
        }
        catch { set.OrigPx = null; }
        Texture2D clean = null;
        Texture2D kept = null;
        try { clean = Same(px); } catch { clean = null; }
        if (clean == null) return -1;
        try
        {
            // Needs device copy support, and only single-mip textures take this path; the rest
            // fall through to mode 0.
            if (SystemInfo.copyTextureSupport != CopyTextureSupport.None && tex.mipmapCount == 1)
            {
                // work still holds the unedited readback (px is a separate array), so it becomes
                // the backup that Restore copies back.
                kept = Same(work.GetPixels());
                Graphics.CopyTexture(clean, 0, 0, tex, 0, 0);
                set.Backup = kept;
                set.Mine = clean;
                Object.Destroy(work);
                return 2;
            }
        }
        catch
        {
            if (kept != null) Object.Destroy(kept);
            set.Backup = null;
        }
        Object.Destroy(work);
        set.D.PositionData = clean;
        set.Mine = clean;
        return 0;
    }

    private static void Forget()
    {
        Sets.Clear();
        Trunks.Clear();
        _seenVersion = -1f;
    }

    private static void Restore(bool restart)
    {
        var put = false;
        foreach (var s in Sets)
        {
            try
            {
                if (s.Mode == 1 && s.Orig != null && s.OrigPx != null)
                {
                    s.Orig.SetPixels(s.OrigPx);
                    s.Orig.Apply(false, false);
                    put = true;
                }
                else if (s.Mode == 2 && s.Orig != null && s.Backup != null)
                {
                    Graphics.CopyTexture(s.Backup, 0, 0, s.Orig, 0, 0);
                    put = true;
                }
                else if (s.D != null && s.Orig != null && s.Mine != null && s.D.PositionData != null && s.D.PositionData.GetInstanceID() == s.Mine.GetInstanceID())
                {
                    s.D.PositionData = s.Orig;
                    put = true;
                }
                // Mode 1 edits Orig itself, so there is no separate texture to destroy.
                if (s.Mode != 1 && s.Mine != null) Object.Destroy(s.Mine);
                if (s.Backup != null) Object.Destroy(s.Backup);
            }
            catch { }
        }
        Sets.Clear();
        foreach (var t in Trunks)
        {
            if (t != null) t.SetActive(true);
        }
        Trunks.Clear();
        // Restarts instancing only when the caller asks and at least one set was actually put
        // back.
        if (restart && put)
        {
            try
            {
                var m = Singleton<InstancingManager>.Instance;
                if (m != null)
                {
                    m.DisableInstancing();
                    m.EnableInstancing();
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Removes every clearing this copy added, scanning backwards because detaching shrinks the
    /// child list, and bumps the version once. A leader then calls Update, which still honours the
    /// half-second throttle.
    /// </summary>
    public static void Reset()
    {
        try
        {
            var t = Root();
            var pref = "c|" + Me + "|";
            var moved = false;
            for (var i = t.childCount - 1; i >= 0; i--)
            {
                var c = t.GetChild(i);
                if (c != null && c.name.StartsWith(pref))
                {
                    c.SetParent(null);
                    Object.Destroy(c.gameObject);
                    moved = true;
                }
            }
            if (moved) Bump();
            if (_leader) Update();
        }
        catch { }
    }
}
