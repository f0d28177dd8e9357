using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Instancing;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.UI;
using UnityEngine;
using S1 = Il2CppScheduleOne;

namespace DP_PoppyLab.ElleFen
{
    // Clears the game's instanced trees inside marked clearings by rewriting the
    // instancing position textures, and puts them back when the clearings go away.
    // Clearings are kept as named children of a shared root object, so every loaded
    // copy of this mod sees the same set.
    internal static class TreeCut
    {
        /// <summary>
        /// Every copy with a different assembly or type name gets its own lead and clearing names.
        /// The "#safe3" part is the marker the takeover check looks for.
        /// </summary>
        private static readonly string Me = typeof(TreeCut).Assembly.GetName().Name + ":" + typeof(TreeCut).FullName + "#safe2" + "#safe3";
        private static readonly string LeadName = "L|" + Me;
        private const string RootName = "WS_TreeClearings";
        private static UnityEngine.GameObject _root;
        // Only one loaded copy leads and does the work; any other copy follows.
        private static float _checkAt;
        private static bool _leader;
        private static float _seenVersion = -1f;
        private static float _tick;
        // Who made each recorded change: Restore() must point back at the very SAME
        // object it replaced, and recycle only ITS OWN copies.
        private sealed class Set
        {
            public S1.Instancing.InstanceObjectData D;
            public Texture2D Orig, Mine, Backup;
            public Color[] OrigPx;
            public int Mode; // 0 re-pointed editable copy, 1 wrote in place, 2 graphics-card copy
        }
        private static readonly List<Set> Sets = new List<Set>();
        private static readonly List<GameObject> Trunks = new List<GameObject>();
        private static readonly List<(Vector3, float)> Live = new List<(Vector3, float)>();
        private static int _logged;

        private static Transform Root()
        {
            if (_root == null)
            {
                // The root is found by name first, so copies loaded later share the one made
                // earlier.
                _root = GameObject.Find(RootName);
                if (_root == null)
                {
                    _root = new GameObject(RootName);
                    UnityEngine.Object.DontDestroyOnLoad(_root);
                }
            }
            return _root.transform;
        }

        /// <summary>
        /// The root's local X is the shared version counter. Every change to the clearings adds 1,
        /// and the leader re-applies whenever it differs from _seenVersion.
        /// </summary>
        private static void Bump()
        {
            var t = Root();
            var p = t.localPosition;
            p.x += 1f;
            t.localPosition = p;
        }

        // IL2CPP wrappers are rebuilt on every getter call, so compare with == or
        // GetInstanceID, never Object.ReferenceEquals.
        private static Transform Find(string name)
        {
            var root = Root();
            for (var i = 0; i < root.childCount; i++)
            {
                var c = root.GetChild(i);
                if (c != null && c.name == name) return c;
            }
            return null;
        }

        public static void Add(string key, Vector3 centre, float radius)
        {
            if (key == null) return;
            try
            {
                var want = "c|" + Me + "|" + key;
                var t = Find(want);
                if (t == null)
                {
                    t = new GameObject(want).transform;
                    t.SetParent(Root(), false);
                }
                // Clearings live in local position and scale, so moving the root in Bump never
                // shifts a stored centre or radius.
                t.localPosition = centre;
                t.localScale = new Vector3(radius, 1, 1);
                Bump();
            }
            catch (Exception e) { FortifyApi.Log("Trees: " + e.Message); }
        }

        // Unmark one clearing.
        public static void Remove(string key)
        {
            if (key == null) return;
            try
            {
                var t = Find("c|" + Me + "|" + key);
                // Destroy only happens at the end of the frame. Unparenting first stops later
                // child scans in this frame from still counting the clearing.
                if (t != null) { t.SetParent(null); UnityEngine.Object.Destroy(t.gameObject); Bump(); }
            }
            catch { }
        }

        public static void Update()
        {
            // Unscaled time keeps the half-second cadence running while the game is paused.
            if (Time.unscaledTime < _tick) return;
            _tick = Time.unscaledTime + 0.5f;
            try
            {
                var root = Root();

                // ── Adopt (continuity across duplicate loads) ──────────────
                Transform lead = null;
                for (var i = 0; i < root.childCount; i++)
                {
                    var c = root.GetChild(i);
                    if (c != null && c.name.StartsWith("L|")) { lead = c; break; }
                }
                if (lead == null)
                {
                    lead = new GameObject(LeadName).transform;
                    lead.SetParent(root, false);
                    lead.localPosition = new Vector3(Time.unscaledTime, 0, 0);
                }
                else if (lead.name != LeadName)
                {
                    // Take over a leader that went quiet or is of an older format.
                    var drift = Time.unscaledTime - lead.localPosition.x;
                    // The lead's local X holds its last heartbeat time. With a heartbeat at 100
                    // and now at 103.5, the drift is 3.5, so this copy takes over. A name without
                    // "#safe3" is taken over at once.
                    if (drift > 3f || !lead.name.Contains("#safe3"))
                        lead.name = LeadName;
                }

                var was = _leader;
                _leader = lead.name == LeadName;
                if (!_leader)
                {
                    // A copy that lost the lead gives its own changes back once, trunks included,
                    // which the new leader can't find while they are off, and the bump has it cut
                    // again from there.
                    if (was) { Restore(true); Forget(); Bump(); }
                    return;
                }

                // ── Lead: heartbeat, then work only off version moves ───────
                lead.localPosition = new Vector3(Time.unscaledTime, 0, 0);
                var v = root.localPosition.x;
                var dirty = v != _seenVersion;

                // ── Re-check ────────────────────────────────────────────────
                // Every few seconds, check that each edited set still renders the
                // data we installed; if not, apply again.
                if (v == _seenVersion && Time.unscaledTime >= _checkAt)
                {
                    _checkAt = Time.unscaledTime + 5f;
                    if (Live.Count > 0)
                    {
                        foreach (var z in Sets)
                        {
                            if (z.D == null || z.D.PositionData == null) { dirty = true; break; }
                            // mode 0 owns an editable copy rendering; mode 1 owns the stock asset
                            var cur = z.Mode == 0 ? z.Mine : z.Orig;
                            // Matching the instance ID means the set still renders what was
                            // installed. Mode 2 wrote into Orig, so Orig is the texture to
                            // compare.
                            if (cur == null || z.D.PositionData.GetInstanceID() == cur.GetInstanceID()) continue;
                            dirty = true; // someone drew over our data
                            break;
                        }
                    }
                }

                if (!dirty) return;
                _seenVersion = v;
                _checkAt = Time.unscaledTime + 5f;
                Live.Clear();
                for (var i = 0; i < root.childCount; i++)
                {
                    var c = root.GetChild(i);
                    // Clearings from every copy are collected, whatever their Me part, so the
                    // leader honours all of them.
                    if (c != null && c.name.StartsWith("c|"))
                        Live.Add((c.localPosition, c.localScale.x));
                }
                Apply();
            }
            catch { }
        }

        private static bool Cleared(float x, float z, float pad)
        {
            foreach (var (centre, r) in Live)
            {
                var dx = x - centre.x;
                var dz = z - centre.z;
                var rr = r + pad;
                // The test is flat distance only, and height is ignored. With centre (10, 10), r =
                // 5 and pad 2.5, rr is 7.5. The point (16, 14) gives 52 < 56.25, so it is cleared.
                // A zero radius still clears 2.5 units.
                if (dx * dx + dz * dz < rr * rr) return true;
            }
            return false;
        }

        // A float copy of the position texture whose pixels can be read: a direct
        // copy when the texture is readable, otherwise a blit through a float render
        // texture that is read back. Null when neither is possible.
        private static Texture2D Readable(Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            try
            {
                if (tex.isReadable)
                {
                    // The last argument makes the copy linear, so float positions are not
                    // colour-converted.
                    var copy = new Texture2D(w, h, TextureFormat.RGBAFloat, false, true);
                    copy.SetPixels(tex.GetPixels());
                    copy.Apply(false, false);
                    copy.filterMode = tex.filterMode; copy.wrapMode = tex.wrapMode;
                    copy.name = "WS_TreeCut";
                    return copy;
                }
            }
            catch { }
            try
            {
                if (!SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBFloat)) return null;
            }
            catch { return null; }
            // Linear read and write keeps the blit from gamma-converting position values.
            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear);
            // A temporary texture in another format would corrupt the floats, so it is released
            // and null returned.
            if (rt == null || rt.format != RenderTextureFormat.ARGBFloat)
            {
                if (rt != null) RenderTexture.ReleaseTemporary(rt);
                return null;
            }
            UnityEngine.Graphics.Blit(tex, rt);
            // ReadPixels reads from the active render texture. The previous one is put back
            // afterwards.
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            var read = new Texture2D(w, h, TextureFormat.RGBAFloat, false, true);
            read.ReadPixels(new Rect(0f, 0f, w, h), 0, 0);
            read.Apply(false, false);
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            read.filterMode = tex.filterMode; read.wrapMode = tex.wrapMode;
            read.name = "WS_TreeCut";
            return read;
        }

        // Sanity gate: the sampled texels must be finite world positions within the
        // map's bounds, not all within ±1 (normalised data), and not collapsed into a
        // cluster of a few metres.
        private static bool Sane(Color[] px, int n, Vector3 off)
        {
            if (n <= 0 || px == null || px.Length == 0) return false;
            // About 2000 samples are checked. For n = 100000, step is 50.
            var step = Math.Max(1, n / 2000);
            int fin = 0, good = 0; bool bounded = true;
            var mnX = float.MaxValue; var mxX = float.MinValue;
            var mnZ = float.MaxValue; var mxZ = float.MinValue;
            for (var i = 0; i < n && i < px.Length; i += step)
            {
                var c = px[i];
                // Non-finite texels still count as samples, so they weigh against the 98%
                // in-bounds rule.
                fin++;
                if (float.IsNaN(c.r) || float.IsNaN(c.g) || float.IsNaN(c.b)
                    || float.IsInfinity(c.r) || float.IsInfinity(c.g) || float.IsInfinity(c.b)) continue;
                if (Mathf.Abs(c.r) > 1.001f || Mathf.Abs(c.b) > 1.001f || Mathf.Abs(c.g) > 1.001f) bounded = false;
                // The channels map as r to X, g to Y and b to Z, before the set's offset is added.
                var wx = c.r + off.x;
                var wy = c.g + off.y;
                var wz = c.b + off.z;
                if (Mathf.Abs(wx) < 4000f && Mathf.Abs(wz) < 4000f && wy > -6000f && wy < 2000f) good++;
                // Slots parked far below the world are left out of the spread.
                if (wy > -1000f)
                {
                    if (wx < mnX) mnX = wx; if (wx > mxX) mxX = wx;
                    if (wz < mnZ) mnZ = wz; if (wz > mxZ) mxZ = wz;
                }
            }
            if (fin == 0 || good < fin * 0.98f) return false;
            // More than 20 samples, all within ±1, look like normalised data rather than world
            // positions.
            if (fin > 20 && bounded) return false;
            // Skipped when every sample shares one X, or when none is above -1000, because mxX
            // then never exceeds mnX.
            if (fin > 20 && mxX > mnX && (mxX - mnX) < 3f && (mxZ - mnZ) < 3f) return false;
            return true;
        }

        private static void Apply()
        {
            int cut = 0, trunks = 0, failed = 0;
            try
            {
                // Put everything back first, then cut again from the raw data.
                var had = Sets.Count > 0;
                Restore(restart: Live.Count == 0);
                if (Live.Count == 0) return; // nothing cleared: rendering untouched

                InstancingManager m = null;
                try { m = Singleton<InstancingManager>.Instance; } catch { }
                if (m == null) m = UnityEngine.Object.FindObjectOfType<InstancingManager>();
                if (m != null && m.BackedInstanceObjects != null)
                {
                    foreach (var d in m.BackedInstanceObjects)
                    {
                        if (d == null || d.PositionData == null) continue;
                        // A null Id counts as empty and is skipped.
                        if ((d.Id ?? "").IndexOf("tree", StringComparison.OrdinalIgnoreCase) < 0) continue; // only the tree grids
                        var raw = d.PositionData;
                        var tex = Readable(raw);
                        if (tex == null) { failed++; continue; }
                        Color[] px = tex.GetPixels();
                        var off = d.PositionOffset;
                        // Caps n so a count larger than the texture never indexes past the pixels.
                        var n = Math.Min(d.InstanceCount, px.Length);
                        if (!Sane(px, n, off))
                        {
                            // Not the trees (a differently-laid-out grid) or a
                            // mis-decoded one — don't touch it.
                            UnityEngine.Object.Destroy(tex);
                            failed++;
                            continue;
                        }
                        int erased = 0;
                        for (var i = 0; i < n; i++)
                        {
                            var c = px[i];
                            if (Cleared(c.r + off.x, c.b + off.z, 2.5f))
                            {
                                // Stores g so that g plus the offset is -5000 in world Y. With
                                // off.y = 20, g becomes -5020. That lies inside Sane's -6000 floor
                                // but below its -1000 spread cut, so parked slots never fail the
                                // gate.
                                c.g = -5000f - off.y; // move the tree far below the world
                                px[i] = c;
                                erased++;
                            }
                        }
                        // Nothing fell in a clearing, so no set is recorded and the texture stays
                        // as it was.
                        if (erased == 0) { UnityEngine.Object.Destroy(tex); continue; }
                        var set = new Set { D = d, Orig = raw };
                        var mode = Write(raw, px, tex, set);
                        if (mode < 0) { UnityEngine.Object.Destroy(tex); failed++; continue; }
                        set.Mode = mode;
                        Sets.Add(set);
                        if (_logged++ < 3) FortifyApi.Log("Trees: set " + (d.Id ?? "?") + " " + raw.format + (raw.isReadable ? " readable" : "")
                            + " edited by " + (mode == 2 ? "copying on the graphics card" : mode == 1 ? "writing in place" : "a same-format copy") + ".");
                        cut += erased;
                    }

                    if (cut > 0 || had)
                    {
                        // Restarting makes the manager rebuild from the edited or restored position data.
                        try { m.DisableInstancing(); m.EnableInstancing(); } catch { }
                    }
                }
                // The trunks are the trees' own FoliageRustleSound objects.
                foreach (var f in UnityEngine.Object.FindObjectsOfType<FoliageRustleSound>())
                {
                    // Only inactive trunks are tracked, and FindObjectsOfType never returns
                    // inactive objects. Restore runs before this loop, so every trunk is active
                    // again and can be found.
                    if (f == null || !f.name.StartsWith("Tree", StringComparison.OrdinalIgnoreCase)) continue;
                    var p = f.transform.position;
                    if (Cleared(p.x, p.z, 2.5f)) { f.gameObject.SetActive(false); Trunks.Add(f.gameObject); trunks++; }
                }
            }
            catch (Exception e) { FortifyApi.Log("Trees: couldn't clear the lot (" + e.Message + ")."); return; }
            if (failed > 0) FortifyApi.Log("Trees: couldn't read the game's tree positions on this graphics card, so the trees were left as they are (" + failed + " set(s)).");
            FortifyApi.Log("Trees: " + cut + " tree(s) cleared off the lot (" + trunks + " trunk(s)).");
        }

        // Put the edited data into the texture the game renders and return how it
        // was done:
        //   1 wrote the asset in place (it was readable),
        //   2 copied the edit into it on the graphics card, keeping a backup copy,
        //   0 made a same-format copy and re-pointed the set at it,
        //  -1 neither worked.
        private static int Write(Texture2D tex, Color[] px, Texture2D work, Set set)
        {
            int w = tex.width, h = tex.height;
            Texture2D Same(Color[] data)
            {
                // Same shape as the source so the shader samples it exactly as before.
                var t = new Texture2D(w, h, tex.format, false, true);
                t.SetPixels(data);
                t.Apply(false, false);
                t.filterMode = tex.filterMode; t.wrapMode = tex.wrapMode;
                t.name = "WS_TreeCut";
                return t;
            }
            try
            {
                if (tex.isReadable)
                {
                    // The asset is editable: keep its pixels for Restore and write the edit into it.
                    set.OrigPx = tex.GetPixels();
                    tex.SetPixels(px);
                    tex.Apply(false, false);
                    UnityEngine.Object.Destroy(work);
                    return 1;
                }
            }
            catch { set.OrigPx = null; }

            Texture2D same = null, backup = null;
            try { same = Same(px); } catch { same = null; }
            if (same == null) return -1;
            try
            {
                // Only mip 0 is copied, so a texture with more mips is not edited this way.
                if (SystemInfo.copyTextureSupport != UnityEngine.Rendering.CopyTextureSupport.None
                    && tex.mipmapCount == 1)
                {
                    // A copy of the raw data, for Restore to copy back.
                    backup = Same(work.GetPixels());
                    UnityEngine.Graphics.CopyTexture(same, 0, 0, tex, 0, 0);
                    set.Backup = backup;
                    set.Mine = same;
                    UnityEngine.Object.Destroy(work);
                    return 2;
                }
            }
            catch
            {
                if (backup != null) UnityEngine.Object.Destroy(backup);
                set.Backup = null;
            }
            UnityEngine.Object.Destroy(work);
            // The original texture is left untouched. Only the set now points at the copy.
            set.D.PositionData = same;
            set.Mine = same;
            return 0;
        }

        /// <summary>
        /// Records are dropped without restoring anything. The -1 version makes the next lead pass
        /// re-apply from scratch.
        /// </summary>
        private static void Forget()
        {
            Sets.Clear();
            Trunks.Clear();
            _seenVersion = -1f;
        }

        // Point each set back at the original data and put the trunks back. When
        // `restart` and something was restored, the instancing manager is restarted
        // so the restored data is shown.
        private static void Restore(bool restart)
        {
            bool did = false;
            foreach (var s in Sets)
            {
                try
                {
                    // A mode 1 set without saved pixels has nothing to write back and goes to the
                    // re-point check.
                    if (s.Mode == 1 && s.Orig != null && s.OrigPx != null)
                    {
                        // Wrote the ASSET itself: put the backed-up pixels back.
                        s.Orig.SetPixels(s.OrigPx);
                        s.Orig.Apply(false, false);
                        did = true;
                    }
                    else if (s.Mode == 2 && s.Orig != null && s.Backup != null)
                    {
                        UnityEngine.Graphics.CopyTexture(s.Backup, 0, 0, s.Orig, 0, 0);
                        did = true;
                    }
                    else if (s.D != null && s.Orig != null && s.Mine != null
                        && s.D.PositionData != null
                        && s.D.PositionData.GetInstanceID() == s.Mine.GetInstanceID())
                    {
                        s.D.PositionData = s.Orig;
                        did = true;
                    }
                    // Recycle only OUR OWN copies.
                    if (s.Mode != 1 && s.Mine != null) UnityEngine.Object.Destroy(s.Mine);
                    if (s.Backup != null) UnityEngine.Object.Destroy(s.Backup);
                }
                catch { }
            }
            // Records are dropped even when their restore threw, so a failed set is never retried.
            Sets.Clear();
            foreach (var g in Trunks)
                if (g != null) g.SetActive(true);
            Trunks.Clear();
            if (restart && did)
            {
                try
                {
                    var m = Singleton<InstancingManager>.Instance;
                    if (m != null) { m.DisableInstancing(); m.EnableInstancing(); }
                }
                catch { }
            }
        }

        // Remove every clearing this copy made; the leader applies the change at once.
        public static void Reset()
        {
            try
            {
                var root = Root();
                // Only clearings carrying this copy's Me are removed.
                var pre = "c|" + Me + "|";
                bool changed = false;
                // The loop runs backwards because unparenting removes the child and shifts the
                // later indices.
                for (var i = root.childCount - 1; i >= 0; i--)
                {
                    var c = root.GetChild(i);
                    if (c != null && c.name.StartsWith(pre)) { c.SetParent(null); UnityEngine.Object.Destroy(c.gameObject); changed = true; }
                }
                if (changed) Bump();
                // Update is still throttled, so this may wait up to half a second.
                if (_leader) Update();
            }
            catch { }
        }
    }

    // Immediate-mode drawing helpers for the menus, built on Schedule2.UiTheme and
    // Schedule2.FrameShare.
    internal static class Ui
    {
        // ── Clicks (FrameShare) ────────────────────────────────────────
        // A press stays pending for a frame; a button fires once, on the press
        // that happened over it.
        private static Vector2 _mouse;
        private static bool _click;
        private static int _clickFrame;

        public static void Capture()
        {
            Schedule2.FrameShare.Mouse(out _mouse, out bool down);
            if (down) { _click = true; _clickFrame = Time.frameCount; }
            else if (_click && Time.frameCount - _clickFrame > 1) _click = false;
        }
        /// <summary>
        /// The first button drawn under the mouse consumes the press, so overlapping buttons fire
        /// only once.
        /// </summary>
        public static bool Click(Rect r) { if (!_click || !r.Contains(_mouse)) return false; _click = false; return true; }
        public static bool Hover(Rect r) => r.Contains(_mouse);

        // ── Colour primitives ──────────────────────────────────────────
        private static readonly Dictionary<int, GUIStyle> Solid = new Dictionary<int, GUIStyle>();
        private static GUIStyle SolidStyle(Color c)
        {
            int q(float v) { var i = (int)(Mathf.Clamp01(v) * 255f + 0.5f); return i; }
            // Quantised RGBA is packed into one int. (1,0,0,1) becomes 0xFF0000FF, and colours
            // closer than 1/255 share a style.
            int key = (q(c.r) << 24) | (q(c.g) << 16) | (q(c.b) << 8) | q(c.a);
            // A style whose background texture is gone is rebuilt.
            if (Solid.TryGetValue(key, out var st) && st != null && st.normal.background != null)
                return st;
            // Bound the cache; dropping a style also releases its background texture.
            if (Solid.Count > 600)
            {
                foreach (var kv in Solid)
                    if (kv.Value != null && kv.Value.normal.background != null)
                        UnityEngine.Object.Destroy(kv.Value.normal.background);
                Solid.Clear();
            }
            var pix = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            var cc = new Color32((byte)q(c.r), (byte)q(c.g), (byte)q(c.b), (byte)q(c.a));
            pix.SetPixels32(new Il2CppStructArray<Color32>(new Color32[]
            {
                cc, cc, cc, cc
            }));
            pix.Apply();
            // Keeps an asset unload from freeing textures the cache still holds.
            pix.hideFlags = HideFlags.DontUnloadUnusedAsset;
            st = new GUIStyle();
            st.normal.background = pix;
            st.border = new RectOffset(0, 0, 0, 0);
            st.padding = new RectOffset(0, 0, 0, 0);
            st.margin = new RectOffset(0, 0, 0, 0);
            Solid[key] = st;
            return st;
        }
        // Each colour passes through Schedule2.UiTheme.Panel first; styles are cached per colour.
        public static void Fill(Rect r, Color c)
        {
            c = Schedule2.UiTheme.Panel(c, r);
            if (c.a <= 0.003f) return;  // fully transparent: nothing to draw
            if (Schedule2.UiTheme.Rounded(r, c)) return; // the theme drew a rounded body
            GUI.Label(r, "", SolidStyle(c));
        }
        public static void Frame(Rect r, Color c, float t = 2f)
        {
            Fill(new Rect(r.x, r.y, r.width, t), c);
            Fill(new Rect(r.x, r.yMax - t, r.width, t), c);
            Fill(new Rect(r.x, r.y, t, r.height), c);
            Fill(new Rect(r.xMax - t, r.y, t, r.height), c);
        }

        // ── Text ────────────────────────────────────────────────────────
        private static readonly Dictionary<int, GUIStyle> Styles = new Dictionary<int, GUIStyle>();
        private static readonly Dictionary<string, int> FitCache = new Dictionary<string, int>();
        // Shrink `size` (down to 9, and to no less than 55% of it) until `text` fits
        // inside `r`. Results are cached per (text,size,width,height,wrap,style), with
        // geometry keyed by int.
        private static int FitSize(Rect r, string text, GUIStyle style, int size)
        {
            if (string.IsNullOrEmpty(text) || r.width <= 4 || r.height <= 4 || size <= 9) return size;
            var key = text + "\x1" + size + "\x1" + (int)r.width + "\x1" + (int)r.height + "\x1"
                + (style.wordWrap ? 1 : 0) + (int)style.fontStyle;
            if (FitCache.TryGetValue(key, out var cached)) return cached;
            int fit = size;
            try
            {
                var content = new GUIContent(text);
                // The lower limit is the larger of 9 and 55% of size. Size 30 stops at 16, and
                // size 17 stops at 9. At the limit the text is drawn even if it doesn't fit.
                for (int s = Math.Max(9, (int)(size * 0.55f)); fit > s; fit--)
                {
                    style.fontSize = fit;
                    bool ok = !style.wordWrap
                        ? style.CalcSize(content).x <= r.width + 2
                        : style.CalcHeight(content, r.width) <= r.height + 2
                          // Text without a space can't wrap, so its width must fit too.
                          && (text.IndexOf(' ') >= 0 || style.CalcSize(content).x <= r.width + 2);
                    if (ok) break;
                }
            }
            catch { fit = size; }
            // The style is shared under the size key, so it must leave with the size it came with.
            style.fontSize = size; // restore the canonical size the style key holds
            if (FitCache.Count > 3000) FitCache.Clear();
            FitCache[key] = fit;
            return fit;
        }
        public static void Text(Rect r, string s, int size, Color c,
            TextAnchor a = TextAnchor.MiddleCenter, bool bold = true, bool wrap = true)
        {
            // TextAnchor values run from 0 to 8, so anchor*4 + 3 stays under 64 and keys never
            // collide across sizes.
            int key = size * 64 + (int)a * 4 + (bold ? 2 : 0) + (wrap ? 1 : 0);
            if (!Styles.TryGetValue(key, out var st) || st == null)
            {
                st = new GUIStyle(GUI.skin.label) { fontSize = size, alignment = a,
                    fontStyle = bold ? FontStyle.Bold : FontStyle.Normal, wordWrap = wrap };
                Styles[key] = st;
            }
            // The style is shared between calls, so the colour is set every time.
            st.normal.textColor = c;
            var txt = s ?? "";
            st.fontSize = FitSize(r, txt, st, size);   // measured in the exact style we then draw with
            GUI.Label(r, txt, st);
            st.fontSize = size;
        }

        public static bool Button(Rect r, string label, bool enabled = true, bool selected = false, int size = 17)
        {
            bool hover = enabled && Hover(r);
            Fill(r, Schedule2.UiTheme.Button(enabled, selected, hover));
            Frame(r, Schedule2.UiTheme.Edge(enabled, hover), 1f);
            Text(r, label, size, Schedule2.UiTheme.Label(enabled, selected));
            // A disabled button short-circuits before Click and never consumes the press.
            return enabled && Click(r);
        }
    }
}
