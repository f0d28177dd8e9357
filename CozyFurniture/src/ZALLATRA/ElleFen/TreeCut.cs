/*
 * Hides trees inside cleared circles by editing the game's instancing position textures and hiding
 * nearby tree objects. The circles live as children of one named root GameObject kept across scene
 * loads. Every running copy of this code finds that root by name and shares the list, told apart
 * by Me. A child "c|Me|key" holds a centre in its local position and a radius in its X scale, and
 * the root's X position is a version counter raised by Bump. Update elects one leader through an
 * "L|" child whose X position is a heartbeat time. Only the leader rebuilds _live and calls Apply,
 * which first undoes its earlier edits through Restore.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Instancing;
using Il2CppScheduleOne.Map;
using UnityEngine;

namespace ZALLATRA.ElleFen
{
    /// <summary>
    /// Lets you take the trees off the lot. The trees are instances in the game's
    /// instancing batches, not objects, so they can't be deleted. Instead, the positions
    /// are read back out of each tree batch, and every instance that lies within the
    /// radius of a cleared place is moved 5,000 underground. Trunks near a cleared place
    /// are switched off.
    /// </summary>
    internal static class TreeCut
    {
        /// <summary>
        /// Used both to search for and to create the root, so every copy lands on the same object.
        /// </summary>
        private const string RootName = "WS_TreeClearings";
        private static GameObject _root;
        /// <summary>
        /// Assembly name plus full type name, so copies loaded from different assemblies get
        /// different names for places and for the lead.
        /// </summary>
        private static readonly string Me = typeof(TreeCut).Assembly.GetName().Name + ":" + typeof(TreeCut).FullName;
        /// <summary>
        /// The root starts at X 0 and Bump only adds 1, so -1 makes the first leading Update treat
        /// the list as changed.
        /// </summary>
        private static float _seenVersion = -1f;
        /// <summary>
        /// Time after which the leader checks whether the game has swapped out its edited textures.
        /// </summary>
        private static float _checkAt;
        /// <summary>
        /// Whether this copy held the lead on its last Update; losing it triggers the hand-back
        /// below.
        /// </summary>
        private static bool _leader;

        /// <summary>
        /// The shared object that holds the cleared places. It survives scene loads.
        /// </summary>
        private static Transform Root()
        {
            if (_root == null)
            {
                // GameObject.Find only returns active objects; a root made by another copy is
                // reused here.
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
        /// Marks the list of places as changed, so every running copy notices it by itself.
        /// </summary>
        private static void Bump()
        {
            // The root's X position is the version number; each leader compares it with
            // _seenVersion to see that the places changed.
            Transform t = Root();
            Vector3 p = t.localPosition;
            p.x += 1f;
            t.localPosition = p;
        }

        private static Transform Find(string name)
        {
            Transform t = Root();
            // Linear scan of the root's children; the first child with that name wins.
            for (int i = 0; i < t.childCount; i++)
            {
                Transform c = t.GetChild(i);
                if (c != null && c.name == name)
                {
                    return c;
                }
            }

            return null;
        }

        public static void Add(string key, Vector3 centre, float radius)
        {
            if (key == null)
            {
                return;
            }

            try
            {
                // The key is prefixed with this copy's Me, so the same key from two copies makes
                // two separate places. Adding an existing key moves and resizes it.
                string name = "c|" + Me + "|" + key;
                Transform t = Find(name);
                if (t == null)
                {
                    t = new GameObject(name).transform;
                    t.SetParent(Root(), false);
                }

                // Read back as localPosition in Update, so the root's own X drift from Bump never
                // moves a place.
                t.localPosition = centre;
                // The radius is kept as the X scale.
                t.localScale = new Vector3(radius, 1f, 1f);
                Bump();
            }
            catch (Exception ex)
            {
                FortifyApi.Log("Trees: " + ex.Message);
            }
        }

        /// <summary>
        /// Only this copy's place with that key is removed, and the version is raised only if one
        /// existed.
        /// </summary>
        public static void Remove(string key)
        {
            if (key == null)
            {
                return;
            }

            try
            {
                Transform t = Find("c|" + Me + "|" + key);
                if (t != null)
                {
                    // Destroy is deferred to the end of the frame, so detaching first keeps the
                    // child out of any scan of the root made before then.
                    t.SetParent(null);
                    UnityEngine.Object.Destroy(t.gameObject);
                    Bump();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The list of places is shared, but what's done with it is not — every copy stuffs
        /// its own trees. One copy leading means those trees go down once, rather than
        /// however many copies there happen to be.
        /// </summary>
        public static void Update()
        {
            try
            {
                Transform root = Root();

                // Only the first "L|" child counts; a new one is created only when none exists.
                Transform claimed = null;
                for (int i = 0; i < root.childCount; i++)
                {
                    Transform c = root.GetChild(i);
                    if (c != null && c.name.StartsWith("L|"))
                    {
                        claimed = c;
                        break;
                    }
                }

                // unscaledTime is unaffected by time scale, so the heartbeat keeps advancing while
                // the game is paused.
                float now = Time.unscaledTime;
                if (claimed == null)
                {
                    claimed = new GameObject("L|" + Me).transform;
                    claimed.SetParent(root, false);
                    claimed.localPosition = new Vector3(now, 0f, 0f);
                }
                else if (claimed.name != "L|" + Me && now - claimed.localPosition.x > 3f)
                {
                    // Whoever held it has stopped refreshing it for three seconds; take it over.
                    claimed.name = "L|" + Me;
                }

                // Losing the lead gives back the sunk trees and hidden trunks, which the new leader
                // can't find while they are off, and the bump has it cut again from there.
                bool was = _leader;
                // Holding the lead means the claim now carries this copy's own name, whether it
                // was just created, taken over or already ours.
                _leader = claimed.name == "L|" + Me;
                if (!_leader)
                {
                    if (was)
                    {
                        Restore(true);
                        Forget();
                        Bump();
                    }

                    return;
                }

                // Refreshed on every leading Update; a leader whose Update stops loses the lead to
                // another copy after three seconds.
                claimed.localPosition = new Vector3(now, 0f, 0f);

                float version = root.localPosition.x;
                bool dirty = version != _seenVersion;
                // Every five seconds, even with no version change, checks whether any batch lost
                // its position texture or now holds one that isn't the copy made here. If so,
                // Apply runs again.
                if (!dirty && now >= _checkAt)
                {
                    _checkAt = now + 5f;
                    if (_live.Count > 0)
                    {
                        foreach (Set s in _sets)
                        {
                            if (s.InstanceData == null || s.InstanceData.PositionData == null || (s.Mine != null && s.InstanceData.PositionData.GetInstanceID() != s.Mine.GetInstanceID()))
                            {
                                dirty = true;
                                break;
                            }
                        }
                    }
                }

                if (!dirty)
                {
                    return;
                }

                _seenVersion = version;
                _checkAt = now + 5f;
                // Rebuilt from every copy's "c|" children, not just this copy's, so the leader
                // clears all places.
                _live.Clear();
                for (int i = 0; i < root.childCount; i++)
                {
                    Transform c = root.GetChild(i);
                    if (c != null && c.name.StartsWith("c|"))
                    {
                        _live.Add((c.localPosition, c.localScale.x));
                    }
                }

                Apply();
            }
            catch
            {
            }
        }

        private static bool Cleared(float x, float z, float pad)
        {
            // Horizontal distance only; a place at (0,0) with r 10 and pad 2.5 catches a tree at x
            // 12 (144 < 156.25) but not one at x 12.5.
            foreach ((Vector3 p, float r) in _live)
            {
                float dx = x - p.x;
                float dz = z - p.z;
                float d = r + pad;
                if (dx * dx + dz * dz < d * d)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A readable copy of one of the game's own textures, made through a render texture.
        /// </summary>
        private static Texture2D Readable(Texture2D tex)
        {
            int w = tex.width;
            int h = tex.height;
            // A float render texture and float readback keep the position values unclamped and
            // unrounded. The previous active render texture is put back afterwards.
            RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear);
            Graphics.Blit(tex, rt);
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = rt;
            Texture2D outTex = new Texture2D(w, h, TextureFormat.RGBAFloat, false, true);
            outTex.ReadPixels(new Rect(0f, 0f, w, h), 0, 0);
            outTex.Apply(false, false);
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            outTex.filterMode = tex.filterMode;
            outTex.wrapMode = tex.wrapMode;
            outTex.name = "WS_TreeCut";
            return outTex;
        }

        private static void Apply()
        {
            int total = 0;
            int trunks = 0;
            try
            {
                // Records whether an earlier edit is about to be undone, which still calls for a
                // restart even if no tree matches now.
                bool had = _sets.Count > 0;
                // Restore only restarts instancing itself when no places remain; otherwise one
                // restart happens after the new textures are in.
                Restore(_live.Count == 0);
                if (_live.Count == 0)
                {
                    return;
                }

                InstancingManager instancing = null;
                try
                {
                    // The singleton lookup may throw or give null; a scene search is the fallback.
                    instancing = Singleton<InstancingManager>.Instance;
                }
                catch
                {
                }

                if (instancing == null)
                {
                    instancing = UnityEngine.Object.FindObjectOfType<InstancingManager>();
                }

                if (instancing != null && instancing.BackedInstanceObjects != null)
                {
                    Il2CppSystem.Collections.Generic.List<InstanceObjectData>.Enumerator en = instancing.BackedInstanceObjects.GetEnumerator();
                    while (en.MoveNext())
                    {
                        InstanceObjectData d = en.Current;
                        if (d == null || d.PositionData == null)
                        {
                            continue;
                        }

                        if ((d.Id ?? "").IndexOf("tree", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            continue;   // the lot's other batches aren't trees
                        }

                        // The original is kept so Restore can put it back.
                        Texture2D orig = d.PositionData;
                        Texture2D dup = Readable(orig);
                        Il2CppStructArray<Color> px = dup.GetPixels();
                        Vector3 off = d.PositionOffset;
                        // One pixel per instance, in order; a texture smaller than the count
                        // limits how many instances are read.
                        int n = Math.Min(d.InstanceCount, px.Length);
                        int hits = 0;
                        for (int i = 0; i < n; i++)
                        {
                            Color c = px[i];
                            // Channels r, g, b hold x, y, z before the batch offset is added.
                            // Setting g to -5000 - off.y puts the tree at world height -5000;
                            // off.y 12 gives g -5012.
                            if (Cleared(c.r + off.x, c.b + off.z, 2.5f))
                            {
                                c.g = -5000f - off.y;
                                px[i] = c;
                                hits++;
                            }
                        }

                        // With no tree hit, the copy is destroyed and the batch keeps its own
                        // texture.
                        if (hits == 0)
                        {
                            UnityEngine.Object.Destroy(dup);
                            continue;
                        }

                        dup.SetPixels(px);
                        dup.Apply(false, false);
                        // The batch now points at the edited copy, and the Set records both
                        // textures for Restore.
                        d.PositionData = dup;
                        _sets.Add(new Set { InstanceData = d, Orig = orig, Mine = dup });
                        total += hits;
                    }

                    // The restart happens once after every batch is swapped, and only if some tree
                    // moved or an earlier swap was undone.
                    if (total > 0 || had)
                    {
                        try
                        {
                            instancing.DisableInstancing();
                            instancing.EnableInstancing();
                        }
                        catch
                        {
                        }
                    }
                }

                // Tree objects are found as FoliageRustleSound components whose names start with
                // "Tree". Each one inside a circle is deactivated and kept in _trunks.
                foreach (FoliageRustleSound r in UnityEngine.Object.FindObjectsOfType<FoliageRustleSound>())
                {
                    if (r == null || !r.name.StartsWith("Tree", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    Vector3 p = r.transform.position;
                    if (Cleared(p.x, p.z, 2.5f))
                    {
                        r.gameObject.SetActive(false);
                        _trunks.Add(r.gameObject);
                        trunks++;
                    }
                }
            }
            catch (Exception ex)
            {
                // Edits made before the failure are still in _sets, so the next Restore still
                // undoes them.
                FortifyApi.Log("Trees: couldn't clear the lot (" + ex.Message + ").");
                return;
            }

            FortifyApi.Log($"Trees: {total} tree(s) cleared off the lot ({trunks} trunk(s)).");
        }

        /// <summary>
        /// Drops what this copy was tracking without undoing any of it.
        /// </summary>
        private static void Forget()
        {
            // With _seenVersion at -1, regaining the lead later rebuilds from the full list.
            _sets.Clear();
            _trunks.Clear();
            // The textures and objects stay as they are; the hand-back in Update calls Restore
            // before this.
            _seenVersion = -1f;
        }

        private static void Restore(bool restart)
        {
            bool any = false;
            foreach (Set s in _sets)
            {
                try
                {
                    // The original goes back only if the batch still holds this copy's texture;
                    // one the game has replaced is left alone. The copy is destroyed either way.
                    if (s.InstanceData != null && s.Orig != null && s.Mine != null && s.InstanceData.PositionData != null && s.InstanceData.PositionData.GetInstanceID() == s.Mine.GetInstanceID())
                    {
                        s.InstanceData.PositionData = s.Orig;
                        any = true;
                    }

                    if (s.Mine != null)
                    {
                        UnityEngine.Object.Destroy(s.Mine);
                    }
                }
                catch
                {
                }
            }

            _sets.Clear();
            foreach (GameObject g in _trunks)
            {
                if (g != null)
                {
                    g.SetActive(true);
                }
            }

            _trunks.Clear();
            // The instancing manager is only toggled when asked to and when at least one batch
            // actually changed back.
            if (restart && any)
            {
                try
                {
                    InstancingManager i = Singleton<InstancingManager>.Instance;
                    if (i != null)
                    {
                        i.DisableInstancing();
                        i.EnableInstancing();
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Removes only this copy's places. If it leads, it reruns Update at once so the trees come
        /// back now.
        /// </summary>
        public static void Reset()
        {
            try
            {
                Transform root = Root();
                string prefix = "c|" + Me + "|";
                bool hit = false;
                // Walks backwards because detaching a child shifts the indices of the ones after
                // it.
                for (int i = root.childCount - 1; i >= 0; i--)
                {
                    Transform c = root.GetChild(i);
                    if (c != null && c.name.StartsWith(prefix))
                    {
                        c.SetParent(null);
                        UnityEngine.Object.Destroy(c.gameObject);
                        hit = true;
                    }
                }

                if (hit)
                {
                    Bump();
                }

                if (_leader)
                {
                    Update();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// One batch whose position texture was swapped: the batch, its original texture and the
        /// edited copy.
        /// </summary>
        private sealed class Set
        {
            public InstanceObjectData InstanceData;
            public Texture2D Orig;
            public Texture2D Mine;
        }

        private static readonly List<Set> _sets = new List<Set>();
        private static readonly List<GameObject> _trunks = new List<GameObject>();
        /// <summary>
        /// Centre and radius of every place, rebuilt by the leader from the root's "c|" children.
        /// </summary>
        private static readonly List<(Vector3 p, float r)> _live = new List<(Vector3 p, float r)>();
    }
}
