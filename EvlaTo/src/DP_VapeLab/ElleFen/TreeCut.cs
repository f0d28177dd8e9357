using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Instancing;
using MelonLoader;
using UnityEngine;

namespace DP_VapeLab.ElleFen
{
    /// <summary>
    /// Felling trees on placed land, shared by the Greenhouse and the Lab's Workshop. Each lot registers a clearing (centre and radius) here.
    /// Instanced trees inside a clearing are moved far underground in the game's position texture, and tree objects with a rustle sound are switched off.
    /// </summary>
    internal static class TreeCut
    {
        // A holder that survives scene loads, found by name so that several copies of this code share it.
        private const string RootName = "WS_TreeClearings";
        // Tells this copy's clearings and lead marker apart from those of other copies.
        private static readonly string Me = typeof(TreeCut).Assembly.GetName().Name + ":" + typeof(TreeCut).FullName + "#safe2#safe3";
        /// <summary>
        /// The "L|" prefix is what Update looks for, so all copies share one lead marker and take
        /// the lead by renaming it.
        /// </summary>
        private static readonly string LeadName = ("L|" + Me);
        private static GameObject _root;
        private static float _checkAt;
        private static float _seenVersion = -1f;
        private static bool _leader;
        private static float _tick;
        private static int _logged;
        // What was changed, so it can be put back before changing it again.
        private sealed class Set
        {
            public InstanceObjectData D; public Texture2D Orig, Mine, Backup;
            public Color[] OrigPx; public int Mode;
        }
        private static readonly List<Set> Sets = new List<Set>();
        private static readonly List<GameObject> Trunks = new List<GameObject>();
        private static readonly List<(Vector3 c, float r)> Live = new List<(Vector3, float)>();

        private static Transform Root()
        {
            if (_root == null)
            {
                _root = GameObject.Find(RootName);
                if (_root == null)
                {
                    _root = new GameObject(RootName);
                    // Kept across scene loads so clearings asked for early aren't lost
                    UnityEngine.Object.DontDestroyOnLoad(_root);
                }
            }
            return _root.transform;
        }

        // The holder's x position serves as a version counter that Update watches for changes.
        private static void Bump()
        {
            var t = Root(); var p = t.localPosition; p.x += 1f; t.localPosition = p;
        }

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
                // The name holds this copy's identity and the key, so adding an existing key moves
                // that clearing instead of adding a second one. The radius is kept in scale x.
                var name = ("c|" + Me + "|" + key);
                var o = Find(name);
                if (o == null)
                {
                    o = new GameObject(name).transform;
                    o.SetParent(Root(), false);
                }
                o.localPosition = centre;
                o.localScale = new Vector3(radius, 1f, 1f);
                Bump();
            }
            catch (Exception e) { FortifyApi.Log("Trees: " + e.Message); }
        }

        public static void Remove(string key)
        {
            if (key == null) return;
            try
            {
                var o = Find("c|" + Me + "|" + key);
                if (o != null)
                {
                    // Detaching first removes it from the holder's children now, since Destroy
                    // only takes effect at the end of the frame.
                    o.SetParent(null);
                    UnityEngine.Object.Destroy(o.gameObject);
                    Bump();
                }
            }
            catch { }
        }

        public static void Update()
        {
            // Unscaled time keeps the half-second throttle running while the game is paused.
            if (Time.unscaledTime < _tick) return;
            _tick = (Time.unscaledTime + 0.5f);
            try
            {
                var holder = Root();
                // Only one copy (the one whose name is on the lead marker) applies the clearings.
                Transform lead = null;
                for (var i = 0; i < holder.childCount; i++)
                {
                    var c = holder.GetChild(i);
                    if (c != null && c.name.StartsWith("L|")) { lead = c; break; }
                }
                var now = Time.unscaledTime;
                if (lead == null) { lead = new GameObject(LeadName).transform; lead.SetParent(holder, false); lead.localPosition = new Vector3(now, 0, 0); }
                else if (lead.name != LeadName)
                {
                    // Take over from a leader that stopped updating, or from an older copy
                    if (now - lead.localPosition.x > 3f || !lead.name.Contains("#safe3")) lead.name = LeadName;
                }
                var wasLead = _leader;
                _leader = lead.name == LeadName;
                // A copy that loses the lead puts back what it changed, trunks included, which the
                // new leader can't find while they are off, and bumps so it cuts again from there.
                // Only the leader goes past this point.
                if (!_leader) { if (wasLead) { Restore(true); Forget(); Bump(); } return; }
                // Heartbeat: the time of the leader's last update
                lead.localPosition = new Vector3(now, 0, 0);
                // Add, Remove and Reset in any copy bump this value, so the leader also sees
                // changes made by other copies. _seenVersion of -1 forces an apply on the first
                // leading tick.
                var v = holder.localPosition.x;
                var changed = (v != _seenVersion);
                // With no version change, every 5 seconds each set is checked for whether the
                // game's data still points at the texture this copy wrote (Mine in mode 0) or
                // edited (Orig in modes 1 and 2). Any mismatch redoes everything.
                if (!changed && (now >= _checkAt))
                {
                    _checkAt = (now + 5f);
                    if (Live.Count > 0)
                    {
                        // Re-apply when the game has swapped out the textures that were edited
                        foreach (var j in Sets)
                            if (j.D == null || j.D.PositionData == null || ((j.Mode == 0 ? j.Mine : j.Orig) != null && j.D.PositionData.GetInstanceID() != (j.Mode == 0 ? j.Mine : j.Orig).GetInstanceID()))
                            { changed = true; break; }
                    }
                }
                if (!changed) return;
                _seenVersion = v; _checkAt = (now + 5f);
                Live.Clear();
                for (var i = 0; i < holder.childCount; i++)
                {
                    var c = holder.GetChild(i);
                    // Clearings from every copy start with "c|", so the leader applies all of
                    // them.
                    if (c != null && c.name.StartsWith("c|")) Live.Add((c.localPosition, c.localScale.x));
                }
                Apply();
            }
            catch { }
        }

        /// <summary>
        /// Only x and z are compared. For example, with radius 10 and pad 2.5, a tree 12 m from the
        /// centre gives 144 &lt; 156.25, so it is cleared.
        /// </summary>
        private static bool Cleared(float x, float z, float pad)
        {
            foreach (var k in Live)
            {
                var c = k.c;
                var dx = (x - c.x); var dz = (z - c.z);
                var rr = (k.r + pad);
                if (dx * dx + dz * dz < rr * rr) return true;
            }
            return false;
        }

        private static Texture2D Readable(Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            try { if (tex.isReadable) { var os = new Texture2D(w, h, TextureFormat.RGBAFloat, false, true); os.SetPixels(tex.GetPixels()); os.Apply(false, false); os.filterMode = tex.filterMode; os.wrapMode = tex.wrapMode; os.name = "WS_TreeCut"; return os; } }
            catch { }
            // Otherwise read it back through a float render texture, if the graphics card supports one
            try { if (!SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBFloat)) return null; } catch { return null; }
            // A linear read keeps sRGB conversion from altering the stored positions.
            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear);
            // Only with the exact format asked for, so the values read back are not truncated
            if (rt == null || rt.format != RenderTextureFormat.ARGBFloat) { if (rt != null) RenderTexture.ReleaseTemporary(rt); return null; }
            Graphics.Blit(tex, rt);
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            var copy = new Texture2D(w, h, TextureFormat.RGBAFloat, false, true);
            copy.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            copy.Apply(false, false);
            // The previous render target is put back once the pixels have been read.
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            copy.filterMode = tex.filterMode; copy.wrapMode = tex.wrapMode; copy.name = "WS_TreeCut";
            return copy;
        }

        // Checks a sample of up to about 2000 pixels to make sure the texture really holds world positions before anything is written.
        private static bool Sane(Color[] px, int n, Vector3 off)
        {
            if (n <= 0 || px == null || px.Length == 0) return false;
            // The stride keeps the sample near 2000. For example, 10000 instances gives a stride
            // of 5, and anything under 4000 gives a stride of 1.
            int st = Math.Max(1, n / 2000);
            int total = 0, ok = 0; bool byteish = true;
            float mn = float.MaxValue, mx = float.MinValue, lo = float.MaxValue, hi = float.MinValue;
            for (int i = 0; i < n && i < px.Length; i += st)
            {
                var c = px[i]; total++;
                if (float.IsNaN(c.r) || float.IsNaN(c.g) || float.IsNaN(c.b) || float.IsInfinity(c.r) || float.IsInfinity(c.g) || float.IsInfinity(c.b)) continue;
                if (Mathf.Abs(c.r) > 1.001f || Mathf.Abs(c.b) > 1.001f || Mathf.Abs(c.g) > 1.001f) byteish = false;
                // Stored channel plus offset gives the world coordinate, with r as x, g as y and b
                // as z.
                var x = (c.r + off.x); var y = (c.g + off.y); var z = (c.b + off.z);
                // The lower bound of -6000 still accepts trees already sunk to -5000 by an earlier
                // pass.
                if (Mathf.Abs(x) < 4000f && Mathf.Abs(z) < 4000f && y > -6000f && y < 2000f) ok++;
                // Only heights above -1000 count toward the spread, so trees already sunk don't
                // widen it.
                if (y > -1000f) { if (x < mn) mn = x; if (x > mx) mx = x; if (z < lo) lo = z; if (z > hi) hi = z; }
            }
            // At least 98% of samples must be in range, for example 1960 of 2000. NaN samples
            // count toward the total but never as in range.
            if (total == 0 || ok < total * 0.98f) return false;
            // Values that all lie within 0..1 look like colours, not positions
            if (total > 20 && byteish) return false;
            // Positions spread over less than a few metres are not a real set of trees
            if (total > 20 && mx > mn && (mx - mn) < 3f && (hi - lo) < 3f) return false;
            return true;
        }

        // Moves every instanced tree inside a clearing underground, and switches off tree objects standing in one.
        private static void Apply()
        {
            int cut = 0, trunks = 0, readFail = 0;
            try
            {
                // Put back what was changed last time before changing it again
                var had = Sets.Count > 0;
                Restore(Live.Count == 0);
                if (Live.Count == 0) return;
                InstancingManager m = null;
                try { m = Singleton<InstancingManager>.Instance; } catch { }
                if (m == null) m = UnityEngine.Object.FindObjectOfType<InstancingManager>();
                if (m != null && m.BackedInstanceObjects != null)
                {
                    var it = m.BackedInstanceObjects.GetEnumerator();
                    while (it.MoveNext())
                    {
                        var d = it.Current;
                        if (d == null || d.PositionData == null) continue;
                        // Only sets whose Id contains "tree", ignoring case, are edited. A null Id
                        // counts as empty.
                        if ((d.Id ?? "").IndexOf("tree", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        var orig = d.PositionData;
                        var tex = Readable(orig);
                        if (tex == null) { readFail++; continue; }
                        var px = tex.GetPixels();
                        var off = d.PositionOffset;
                        int n = Math.Min(d.InstanceCount, px.Length);
                        int edited = 0;
                        if (!Sane(px, n, off)) { UnityEngine.Object.Destroy(tex); readFail++; continue; }
                        for (int i = 0; i < n; i++)
                        {
                            var c = px[i];
                            if (Cleared(c.r + off.x, c.b + off.z, 2.5f))
                            {
                                c.g = -5000f - off.y; // stored height plus the offset lands at -5000
                                px[i] = c; edited++;
                            }
                        }
                        // Sets with nothing inside a clearing are not recorded, so Restore never
                        // touches them.
                        if (edited == 0) { UnityEngine.Object.Destroy(tex); continue; }
                        var set = new Set { D = d, Orig = orig };
                        // Write destroys the work copy on every path except -1.
                        var mode = Write(orig, px, tex, set);
                        if (mode < 0) { UnityEngine.Object.Destroy(tex); readFail++; continue; }
                        set.Mode = mode;
                        Sets.Add(set);
                        if (_logged++ < 3) FortifyApi.Log("Trees: set " + (d.Id ?? "?") + " " + orig.format + (orig.isReadable ? " readable" : "") + " edited by " + (mode == 2 ? "copying on the graphics card" : mode == 1 ? "writing in place" : "a same-format copy") + ".");
                        cut += edited;
                    }
                    // Restart instancing so the edited positions are picked up
                    if (cut > 0 || had) { try { m.DisableInstancing(); m.EnableInstancing(); } catch { } }
                }
                // Tree objects are found by their rustle sound and a name starting with "Tree".
                // They are recorded so Restore can switch them back on.
                foreach (var fsound in UnityEngine.Object.FindObjectsOfType<Il2CppScheduleOne.Map.FoliageRustleSound>())
                {
                    if (fsound == null || !fsound.name.StartsWith("Tree", StringComparison.OrdinalIgnoreCase)) continue;
                    var p = fsound.transform.position;
                    if (Cleared(p.x, p.z, 2.5f)) { fsound.gameObject.SetActive(false); Trunks.Add(fsound.gameObject); trunks++; }
                }
            }
            catch (Exception e) { FortifyApi.Log("Trees: couldn't clear the lot (" + e.Message + ")."); return; }
            if (readFail > 0) FortifyApi.Log("Trees: couldn't read the game's tree positions on this graphics card, so the trees were left as they are (" + readFail + " set(s)).");
            FortifyApi.Log("Trees: " + cut + " tree(s) cleared off the lot (" + trunks + " trunk(s)).");
        }

        // Writes the edited positions back. Mode 1: in place on a readable texture. Mode 2: copied onto the game's texture on the graphics card, with a backup. Mode 0: the game's data is pointed at a same-format copy. -1: nothing written.
        private static int Write(Texture2D tex, Color[] px, Texture2D work, Set set)
        {
            int w = tex.width, h = tex.height;
            Texture2D Same(Color[] data)
            {
                var os = new Texture2D(w, h, tex.format, false, true);
                os.SetPixels(data); os.Apply(false, false);
                os.filterMode = tex.filterMode; os.wrapMode = tex.wrapMode; os.name = "WS_TreeCut";
                return os;
            }
            try
            {
                if (tex.isReadable)
                {
                    // The pixels from before the edit are kept here so Restore can write them
                    // back.
                    set.OrigPx = tex.GetPixels();
                    tex.SetPixels(px); tex.Apply(false, false);
                    UnityEngine.Object.Destroy(work);
                    return 1;
                }
            }
            catch { set.OrigPx = null; }
            Texture2D canvas = null, bk = null;
            try { canvas = Same(px); } catch { canvas = null; }
            if (canvas == null) return -1;
            try
            {
                // A direct copy needs copy support on the graphics card and a texture with a single mip level
                if (SystemInfo.copyTextureSupport != UnityEngine.Rendering.CopyTextureSupport.None && tex.mipmapCount == 1)
                {
                    // The work copy still holds the unedited positions because only the px array
                    // was changed, so it serves as the backup.
                    bk = Same(work.GetPixels());
                    // This copies only mip 0 of slice 0, which is why a single mip level is
                    // required.
                    Graphics.CopyTexture(canvas, 0, 0, tex, 0, 0);
                    set.Backup = bk; set.Mine = canvas;
                    UnityEngine.Object.Destroy(work);
                    return 2;
                }
            }
            catch
            {
                if (bk != null) UnityEngine.Object.Destroy(bk);
                set.Backup = null;
            }
            UnityEngine.Object.Destroy(work);
            // The game's texture is left unchanged and is what Restore puts back.
            set.D.PositionData = canvas;
            set.Mine = canvas;
            return 0;
        }

        // Drops what this copy changed without putting it back, once another copy has taken over.
        private static void Forget() { Sets.Clear(); Trunks.Clear(); _seenVersion = -1f; }

        private static void Restore(bool restart)
        {
            var any = false;
            foreach (var s in Sets)
            {
                try
                {
                    if (s.Mode == 1)
                    {
                        if (s.Orig != null && s.OrigPx != null) { s.Orig.SetPixels(s.OrigPx); s.Orig.Apply(false, false); any = true; }
                    }
                    else if (s.Mode == 2)
                    {
                        if (s.Orig != null && s.Backup != null) { Graphics.CopyTexture(s.Backup, 0, 0, s.Orig, 0, 0); any = true; }
                    }
                    else if (s.D != null && s.Orig != null && s.Mine != null && s.D.PositionData != null && s.D.PositionData.GetInstanceID() == s.Mine.GetInstanceID()) { s.D.PositionData = s.Orig; any = true; }
                    // Mine exists only in modes 0 and 2.
                    if (s.Mode != 1 && s.Mine != null) UnityEngine.Object.Destroy(s.Mine);
                    if (s.Backup != null) UnityEngine.Object.Destroy(s.Backup);
                }
                catch { }
            }
            Sets.Clear();
            foreach (var t in Trunks) { if (t != null) t.SetActive(true); }
            Trunks.Clear();
            if (restart && any)
            {
                try
                {
                    var m = Singleton<InstancingManager>.Instance; if (m != null) { m.DisableInstancing(); m.EnableInstancing(); }
                }
                catch { }
            }
        }

        public static void Reset()
        {
            try
            {
                var holder = Root();
                var pfx = "c|" + Me + "|";
                var any = false;
                // This runs backwards because children are detached during the loop. Only this
                // copy's clearings are removed.
                for (var i = holder.childCount - 1; i >= 0; i--) { var c = holder.GetChild(i); if (c != null && c.name.StartsWith(pfx)) { c.SetParent(null); UnityEngine.Object.Destroy(c.gameObject); any = true; } }
                if (any) Bump();
                // Update still waits for its half-second tick, so the new state may apply a little
                // later.
                if (_leader) Update();
            }
            catch { }
        }
    }
}
