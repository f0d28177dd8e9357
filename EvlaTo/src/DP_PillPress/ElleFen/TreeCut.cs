using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
namespace DP_PillPress.ElleFen
{
    /// <summary>
    /// Clears the trees that stand inside cleared areas. In each instanced tree
    /// set, the positions that fall inside a clearing are moved far below the
    /// map. Tree objects with a rustle sound inside a clearing are switched off.
    /// Clearings are kept as child markers under a persistent root object. Only
    /// the copy holding the lead marker applies them. Everything is put back
    /// once no clearings remain.
    /// </summary>
    internal static class TreeCut
    {
        // The persistent root that holds the lead marker and the clearing markers.
        private const string RootName = "WS_TreeClearings";
        private static UnityEngine.GameObject _root;
        private static float _checkAt;
        private static bool _leader;
        private static float _tick;
        private static int _logged;
        /// <summary>
        /// Every marker name is built from this identity, so copies with different assembly or type
        /// names never share a lead or clearing name. The "#safe3" part is what Update checks to
        /// treat another copy's lead as compatible.
        /// </summary>
        private static readonly string Me = typeof(TreeCut).Assembly.GetName().Name + ":" + typeof(TreeCut).FullName + "#safe2#safe3";
        private static readonly List<Set> Sets = new List<Set>();
        private static readonly List<UnityEngine.GameObject> Trunks = new List<UnityEngine.GameObject>();
        private static readonly List<(UnityEngine.Vector3, float)> Live = new List<(UnityEngine.Vector3, float)>();
        /// <summary>
        /// Starts at -1 so it differs from a new root's x of 0, which makes the first leading pass
        /// always read the markers.
        /// </summary>
        private static float _seenVersion = -1f;
        private static readonly string LeadName = "L|" + Me;

        // How one tree set was edited, so it can be put back the same way.
        private sealed class Set
        {
            public Il2CppScheduleOne.Instancing.InstanceObjectData D;
            public UnityEngine.Texture2D Orig;
            public UnityEngine.Texture2D Mine;
            public UnityEngine.Texture2D Backup;
            public UnityEngine.Color[] OrigPx;
            public int Mode;
        }

        private static UnityEngine.Transform Root()
        {
            // The root is looked up by name before one is made, so every loaded copy shares one
            // root. DontDestroyOnLoad keeps it and its markers across scene loads.
            if (_root == null)
            {
                _root = UnityEngine.GameObject.Find(RootName);
                if (_root == null)
                {
                    _root = new UnityEngine.GameObject(RootName);
                    UnityEngine.Object.DontDestroyOnLoad(_root);
                }
            }
            return _root.transform;
        }

        // The root's x position serves as a version number. Raising it tells the
        // leader that the clearings have changed.
        private static void Bump()
        {
            var t = Root();
            var p = t.localPosition;
            // Only the change matters to readers. Each add or remove raises the version by exactly
            // 1, so the exact float compare in Update sees it.
            p.x += 1f;
            t.localPosition = p;
        }

        private static UnityEngine.Transform Find(string name)
        {
            var r = Root();
            for (var i = 0; i < r.childCount; i++)
            {
                var c = r.GetChild(i);
                if (c != null && c.name == name) return c;
            }
            return null;
        }

        // A clearing is stored as a marker: its position is the centre and its
        // x scale is the radius.
        public static void Add(string key, UnityEngine.Vector3 centre, float radius)
        {
            // A null key is ignored. The key goes after this copy's identity, so two copies can
            // use the same key without touching each other's marker.
            if (key == null) return;
            try
            {
                var name = "c|" + Me + "|" + key;
                var t = Find(name);
                if (t == null)
                {
                    // A key that already exists moves its marker instead of adding a second one.
                    t = new UnityEngine.GameObject(name).transform;
                    t.SetParent(Root(), false);
                }
                t.localPosition = centre;
                // Only x of the scale is read back as the radius. The centre's y is stored but
                // never used, because Cleared tests only x and z.
                t.localScale = new UnityEngine.Vector3(radius, 1f, 1f);
                Bump();
            }
            catch (Exception e) { FortifyApi.Log("Trees: " + e.Message); }
        }

        public static void Remove(string key)
        {
            if (key == null) return;
            try
            {
                var t = Find("c|" + Me + "|" + key);
                if (t != null)
                {
                    // Destroy waits until the end of the frame. Detaching first makes the marker
                    // drop out of childCount and Find at once, so the next read of the markers
                    // leaves it out.
                    t.SetParent(null);
                    UnityEngine.Object.Destroy(t.gameObject);
                    Bump();
                }
            }
            catch { }
        }

        // Runs at most twice a second. Only the copy that holds the lead marker
        // applies the clearings. Its marker carries a timestamp. Another copy
        // takes the lead over when that timestamp is more than three seconds old,
        // or when the marker comes from an incompatible copy. The clearings are
        // read again when the version changes. They are also read again every
        // five seconds if a set no longer points at the texture that was left in it.
        public static void Update()
        {
            // Uses unscaled time, so the half-second spacing keeps running while the game's time
            // scale is 0.
            if (UnityEngine.Time.unscaledTime < _tick) return;
            _tick = UnityEngine.Time.unscaledTime + 0.5f;
            try
            {
                var r = Root();
                UnityEngine.Transform lead = null;
                for (var i = 0; i < r.childCount; i++)
                {
                    var c = r.GetChild(i);
                    // Only the first child whose name starts with "L|" counts as the lead,
                    // whichever copy made it.
                    if (c != null && c.name.StartsWith("L|")) { lead = c; break; }
                }
                var now = UnityEngine.Time.unscaledTime;
                if (lead == null)
                {
                    // With no lead marker yet, whoever makes it leads.
                    lead = new UnityEngine.GameObject(LeadName).transform;
                    lead.SetParent(r, false);
                    lead.localPosition = new UnityEngine.Vector3(now, 0f, 0f);
                }
                else if (lead.name != LeadName)
                {
                    // Take over a lead that went stale or was left by an incompatible copy.
                    if (now - lead.localPosition.x > 3f || !lead.name.Contains("#safe3")) lead.name = LeadName;
                }
                var was = _leader;
                _leader = lead.name == LeadName;
                if (!_leader)
                {
                    // Losing the lead puts the tracked sets and trunks back, which the new leader
                    // can't find while they are off, and the bump has it cut again from there.
                    if (was) { Restore(true); Forget(); Bump(); }
                    return;
                }
                // Refresh the lead's timestamp.
                lead.localPosition = new UnityEngine.Vector3(now, 0f, 0f);
                var version = r.localPosition.x;
                var changed = version != _seenVersion;
                if (!changed && now >= _checkAt)
                {
                    _checkAt = now + 5f;
                    // Apply again if a set no longer holds the texture it was given.
                    if (Live.Count > 0)
                    {
                        foreach (var s in Sets)
                        {
                            if (s.D != null && s.D.PositionData != null)
                            {
                                // Mode 0 expects the set to hold the swapped-in copy. Modes 1 and
                                // 2 expect the game's own texture.
                                if ((s.Mode == 0 ? s.Mine : s.Orig) == null) continue;
                                if (s.D.PositionData.GetInstanceID() == (s.Mode == 0 ? s.Mine : s.Orig).GetInstanceID()) continue;
                            }
                            // Also reached when a tracked set has lost its data or position
                            // texture.
                            changed = true; break;
                        }
                    }
                }
                if (!changed) return;
                // Read the clearings from the markers again and apply them.
                _seenVersion = version;
                _checkAt = now + 5f;
                Live.Clear();
                for (var i = 0; i < r.childCount; i++)
                {
                    var c = r.GetChild(i);
                    if (c == null || !c.name.StartsWith("c|")) continue;
                    // Markers from every copy are read, not just this one's, so the leader applies
                    // all clearings.
                    Live.Add((c.localPosition, c.localScale.x));
                }
                Apply();
            }
            catch { }
        }

        private static bool Cleared(float x, float z, float pad)
        {
            foreach (var hit in Live)
            {
                var dx = x - hit.Item1.x;
                var dz = z - hit.Item1.z;
                var rr = hit.Item2 + pad;
                // Compares squared distances in the x-z plane, so height is ignored and no square
                // root is needed. Example: radius 10 with pad 2.5 clears points where dx² + dz² <
                // 156.25.
                if (dx * dx + dz * dz < rr * rr) return true;
            }
            return false;
        }

        // Returns a readable float copy of a position texture. A CPU-readable
        // texture is copied directly. Any other texture goes through a linear
        // ARGBFloat render texture. Returns null when neither works.
        private static UnityEngine.Texture2D Readable(UnityEngine.Texture2D tex)
        {
            var w = tex.width;
            var h = tex.height;
            try
            {
                if (tex.isReadable)
                {
                    // A float format with the linear flag keeps position values outside 0..1 and
                    // skips any colour-space conversion.
                    var copy = new UnityEngine.Texture2D(w, h, UnityEngine.TextureFormat.RGBAFloat, false, true);
                    copy.SetPixels(tex.GetPixels());
                    copy.Apply(false, false);
                    copy.filterMode = tex.filterMode;
                    copy.wrapMode = tex.wrapMode;
                    copy.name = "WS_TreeCut";
                    return copy;
                }
            }
            catch { }
            try
            {
                if (!UnityEngine.SystemInfo.SupportsRenderTextureFormat(UnityEngine.RenderTextureFormat.ARGBFloat)) return null;
            }
            catch { return null; }
            var t = UnityEngine.RenderTexture.GetTemporary(w, h, 0, UnityEngine.RenderTextureFormat.ARGBFloat, UnityEngine.RenderTextureReadWrite.Linear);
            // GetTemporary can hand back a texture in another format. That would not keep float
            // positions, so it is rejected.
            if (t == null || t.format != UnityEngine.RenderTextureFormat.ARGBFloat)
            {
                if (t != null) UnityEngine.RenderTexture.ReleaseTemporary(t);
                return null;
            }
            UnityEngine.Graphics.Blit(tex, t);
            var prev = UnityEngine.RenderTexture.active;
            UnityEngine.RenderTexture.active = t;
            var read = new UnityEngine.Texture2D(w, h, UnityEngine.TextureFormat.RGBAFloat, false, true);
            read.ReadPixels(new UnityEngine.Rect(0, 0, w, h), 0, 0);
            read.Apply(false, false);
            // The previous render target is put back before the temporary is released, so other
            // rendering is not left pointing at a freed texture.
            UnityEngine.RenderTexture.active = prev;
            UnityEngine.RenderTexture.ReleaseTemporary(t);
            read.filterMode = tex.filterMode;
            read.wrapMode = tex.wrapMode;
            read.name = "WS_TreeCut";
            return read;
        }

        // Checks that the pixels look like a real position map, using a sample
        // of about 2000 entries. Almost all of them must be finite and fall
        // within world bounds. A large set must not hold only colour-range values,
        // and it must not sit bunched together in one small spot. A set that
        // fails is never written.
        private static bool Sane(UnityEngine.Color[] px, int n, UnityEngine.Vector3 off)
        {
            if (n <= 0 || px == null || px.Length == 0) return false;
            // Example: 10,000 instances give a step of 5, so about 2000 samples.
            var step = Math.Max(1, n / 2000);
            int total = 0, real = 0;
            bool flat = true;
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            for (var i = 0; i < n && i < px.Length; i += step)
            {
                var c = px[i];
                total++;
                // A NaN or infinite sample still counts in total but never in real, so it pulls
                // the 98% ratio down.
                if (float.IsNaN(c.r) || float.IsNaN(c.g) || float.IsNaN(c.b) || float.IsInfinity(c.r) || float.IsInfinity(c.g) || float.IsInfinity(c.b)) continue;
                // Values that all stay within colour range are colours, not positions.
                if (UnityEngine.Mathf.Abs(c.r) > 1.001f || UnityEngine.Mathf.Abs(c.b) > 1.001f || UnityEngine.Mathf.Abs(c.g) > 1.001f) flat = false;
                var wx = c.r + off.x;
                var wy = c.g + off.y;
                var wz = c.b + off.z;
                // A world position must lie within the map's bounds. The spread is
                // only measured over the positions that are not already sunk.
                if (UnityEngine.Mathf.Abs(wx) < 4000f && UnityEngine.Mathf.Abs(wz) < 4000f && wy > -6000f && wy < 2000f) real++;
                if (wy > -1000f) { minX = UnityEngine.Mathf.Min(minX, wx); maxX = UnityEngine.Mathf.Max(maxX, wx); minZ = UnityEngine.Mathf.Min(minZ, wz); maxZ = UnityEngine.Mathf.Max(maxZ, wz); }
            }
            // Example: with 2000 samples, more than 40 bad ones reject the set.
            if (total == 0 || real < total * 0.98f) return false;
            // A large set must be spread out, not bunched in one spot.
            if (total > 20 && flat) return false;
            // A spread under 3 units on both x and z counts as bunched.
            if (total > 20 && maxX > minX && (maxX - minX) < 3f && (maxZ - minZ) < 3f) return false;
            return true;
        }

        private static void Apply()
        {
            var n = 0;
            var trunks = 0;
            var unreadable = 0;
            try
            {
                // First put back whatever was changed before. With no clearings
                // left, that is all there is to do.
                var had = Sets.Count > 0;
                Restore(Live.Count == 0);
                if (Live.Count == 0) return;
                Il2CppScheduleOne.Instancing.InstancingManager mgr = null;
                try { mgr = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Instancing.InstancingManager>.Instance; }
                catch { }
                // If the singleton has no instance, search the scene for the manager.
                if (mgr == null) mgr = UnityEngine.Object.FindObjectOfType<Il2CppScheduleOne.Instancing.InstancingManager>();
                if (mgr != null && mgr.BackedInstanceObjects != null)
                {
                    var e = mgr.BackedInstanceObjects.GetEnumerator();
                    while (e.MoveNext())
                    {
                        var d = e.Current;
                        if (d == null || d.PositionData == null) continue;
                        // Only sets whose id mentions trees are edited.
                        if ((d.Id ?? "").IndexOf("tree", System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                        var orig = d.PositionData;
                        var tex = Readable(orig);
                        if (tex == null) { unreadable++; continue; }
                        var px = tex.GetPixels();
                        var off = d.PositionOffset;
                        // Never reads past the pixel array, even if the instance count is larger.
                        var n0 = Math.Min(d.InstanceCount, px.Length);
                        var hit = 0;
                        // Leave the set alone if its pixels do not look like positions.
                        if (!Sane(px, n0, off)) { UnityEngine.Object.Destroy(tex); unreadable++; continue; }
                        for (var i = 0; i < n0; i++)
                        {
                            var c = px[i];
                            // Pixel r, g and b hold x, y and z relative to the set's offset.
                            if (!Cleared(c.r + off.x, c.b + off.z, 2.5f)) continue;
                            // Sink the instance far below the map.
                            c.g = -5000f - off.y;
                            px[i] = c; hit++;
                        }
                        // Sets with no tree in a clearing are neither changed nor tracked.
                        if (hit == 0) { UnityEngine.Object.Destroy(tex); continue; }
                        // Remember how the set was edited so it can be put back.
                        var set = new Set { D = d, Orig = orig };
                        var mode = Write(orig, px, tex, set);
                        if (mode < 0) { UnityEngine.Object.Destroy(tex); unreadable++; continue; }
                        set.Mode = mode;
                        Sets.Add(set);
                        // _logged is never reset, so only the first three edited sets are
                        // described while this copy runs.
                        if (_logged++ < 3) FortifyApi.Log("Trees: set " + (d.Id ?? "?") + " " + orig.format + (orig.isReadable ? " readable" : "") + " edited by " + (mode == 2 ? "copying on the graphics card" : mode == 1 ? "writing in place" : "a same-format copy") + ".");
                        n += hit;
                    }
                    // Restart instancing so the edited or restored positions are picked up.
                    if (n > 0 || had) { try { mgr.DisableInstancing(); mgr.EnableInstancing(); } catch { } }
                }
                // Also hide tree objects with a rustle sound that stand inside a clearing.
                var rust = UnityEngine.Object.FindObjectsOfType<Il2CppScheduleOne.Map.FoliageRustleSound>();
                for (var i = 0; i < rust.Length; i++)
                {
                    var r = rust[i];
                    if (r == null || !r.name.StartsWith("Tree", System.StringComparison.OrdinalIgnoreCase)) continue;
                    var p = r.transform.position;
                    if (!Cleared(p.x, p.z, 2.5f)) continue;
                    r.gameObject.SetActive(false);
                    // Only trunks recorded here are shown again by Restore.
                    Trunks.Add(r.gameObject);
                    trunks++;
                }
            }
            catch (Exception e) { FortifyApi.Log("Trees: couldn't clear the lot (" + e.Message + ")."); return; }
            if (unreadable > 0) FortifyApi.Log("Trees: couldn't read the game's tree positions on this graphics card, so the trees were left as they are (" + unreadable + " set(s)).");
            FortifyApi.Log("Trees: " + n + " tree(s) cleared off the lot (" + trunks + " trunk(s)).");
        }

        // Writes the edited pixels where the game reads them and returns the mode:
        // 1 - the readable texture was edited in place, and its original pixels were kept;
        // 2 - an edited copy was copied into the game's texture on the graphics
        //     card, and a backup of the original was kept;
        // 0 - the edited copy was swapped in as the set's texture;
        // -1 - no copy could be made, and nothing was changed.
        private static int Write(UnityEngine.Texture2D tex, UnityEngine.Color[] px, UnityEngine.Texture2D work, Set set)
        {
            var w = tex.width;
            var h = tex.height;
            // Makes a texture in the original's format that holds the given pixels.
            UnityEngine.Texture2D Same(UnityEngine.Color[] data)
            {
                var t = new UnityEngine.Texture2D(w, h, tex.format, false, true);
                t.SetPixels(data);
                t.Apply(false, false);
                t.filterMode = tex.filterMode;
                t.wrapMode = tex.wrapMode;
                t.name = "WS_TreeCut";
                return t;
            }
            try
            {
                // A readable texture is edited in place.
                if (tex.isReadable)
                {
                    // The original pixels are taken before the overwrite. Restore needs them for
                    // mode 1.
                    set.OrigPx = tex.GetPixels();
                    tex.SetPixels(px);
                    tex.Apply(false, false);
                    UnityEngine.Object.Destroy(work);
                    return 1;
                }
            }
            catch { set.OrigPx = null; }
            UnityEngine.Texture2D mine = null;
            UnityEngine.Texture2D back = null;
            try { mine = Same(px); }
            catch { mine = null; }
            if (mine == null) return -1;
            try
            {
                // CopyTexture here moves only mip 0, so it is used only on textures with a single
                // mip level.
                if (UnityEngine.SystemInfo.copyTextureSupport != UnityEngine.Rendering.CopyTextureSupport.None && tex.mipmapCount == 1)
                {
                    // work still holds the unedited pixels, because the edits went only into px.
                    // That makes it the backup of the game's pixels.
                    back = Same(work.GetPixels());
                    UnityEngine.Graphics.CopyTexture(mine, 0, 0, tex, 0, 0);      // back into the game's texture
                    set.Backup = back;                                            // and the copy with the game's pixels
                    set.Mine = mine;
                    UnityEngine.Object.Destroy(work);
                    return 2;
                }
            }
            catch
            {
                // Any failure here falls through to swapping in the copy. Mode 2 needs its backup,
                // so a partial one is dropped.
                if (back != null) UnityEngine.Object.Destroy(back);
                set.Backup = null;
            }
            // Otherwise the edited copy is swapped in.
            UnityEngine.Object.Destroy(work);
            // The game's texture is kept in set.Orig, so Restore can swap it back.
            set.D.PositionData = mine;
            set.Mine = mine;
            return 0;
        }

        // Drops the tracked state without putting anything back.
        private static void Forget()
        {
            Sets.Clear();
            Trunks.Clear();
            _seenVersion = -1f;
        }

        // Puts each edited set back the way it was edited and shows the hidden
        // trunks again. When asked, it also restarts instancing if anything was
        // put back.
        private static void Restore(bool restart)
        {
            var put = false;
            foreach (var set in Sets)
            {
                try
                {
                    if (set.Mode == 1 && set.Orig != null && set.OrigPx != null)
                    {
                        set.Orig.SetPixels(set.OrigPx);
                        set.Orig.Apply(false, false);
                        put = true;
                    }
                    else if (set.Mode == 2 && set.Orig != null && set.Backup != null)
                    {
                        UnityEngine.Graphics.CopyTexture(set.Backup, 0, 0, set.Orig, 0, 0);
                        put = true;
                    }
                    else if (set.D != null && set.Orig != null && set.Mine != null && set.D.PositionData != null && set.D.PositionData.GetInstanceID() == set.Mine.GetInstanceID())
                    {
                        set.D.PositionData = set.Orig;
                        put = true;
                    }
                    // Free the textures this class made.
                    if (set.Mode != 1 && set.Mine != null) UnityEngine.Object.Destroy(set.Mine);
                    if (set.Backup != null) UnityEngine.Object.Destroy(set.Backup);
                }
                catch { }
            }
            // Every set is dropped, even one whose restore threw.
            Sets.Clear();
            foreach (var t in Trunks)
            {
                if (t != null) t.SetActive(true);
            }
            Trunks.Clear();
            if (restart && put)
            {
                try
                {
                    var mgr = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Instancing.InstancingManager>.Instance;
                    if (mgr != null) { mgr.DisableInstancing(); mgr.EnableInstancing(); }
                }
                catch { }
            }
        }

        /// <summary>Removes this copy's clearing markers. When this copy leads,
        /// it applies the change straight away.</summary>
        public static void Reset()
        {
            try
            {
                var r = Root();
                // Only markers under this copy's identity match, so other copies' clearings stay.
                var prefix = "c|" + Me + "|";
                var any = false;
                // Walks backwards because detaching a child shifts the indexes of the ones after
                // it.
                for (var i = r.childCount - 1; i >= 0; i--)
                {
                    var c = r.GetChild(i);
                    if (c == null || !c.name.StartsWith(prefix)) continue;
                    c.SetParent(null);
                    UnityEngine.Object.Destroy(c.gameObject);
                    any = true;
                }
                if (any) Bump();
                // This goes through Update, so its half-second spacing still applies.
                if (_leader) Update();
            }
            catch { }
        }
    }
}
