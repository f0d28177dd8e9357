using System.Linq;

using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Instancing;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.DevUtilities;

namespace DP_EdiblesKitchen.ElleFen
{
	/// <summary>
	/// Clears trees inside marked circles on a lot and keeps them clear.
	/// Instanced trees are moved far below the ground in the game's position
	/// table; tree objects that rustle are switched off. Every pixel is checked
	/// before anything is changed, and a table that doesn't look like tree
	/// positions is left as the game had it.
	///
	/// The circles are children of one shared root in the scene, so several
	/// copies of this code agree on a single leader, and only the leader
	/// edits the trees. The root's x position is a version number that moves
	/// whenever a circle is added or removed.
	/// </summary>
	internal static class TreeCut
	{
		/// <summary>
		/// This name marks what belongs to this copy. It goes into every circle and leader name,
		/// and a leader whose name lacks "#safe3" gets taken over.
		/// </summary>
		private static readonly string Me = typeof(TreeCut).Assembly.GetName().Name + ":" + typeof(TreeCut).FullName + "#safe2#safe3";
		private const string RootName = "WS_TreeClearings";
		private static GameObject _root;
		private static readonly List<Set> Sets = new List<Set>();
		private static readonly List<GameObject> Trunks = new List<GameObject>();
		private static float _checkAt;
		/// <summary>
		/// Starting at -1 makes the first pass as leader count as a change. Forget sets it back to
		/// -1 for the same reason.
		/// </summary>
		private static float _seenVersion = -1f;
		private static readonly List<(Vector3 center, float rad)> Live = new List<(Vector3, float)>();
		private static bool _leader;
		private static readonly string LeadName = "L|" + Me;
		private static float _tick;
		private static int _logged;

		private sealed class Set
		{
			public InstanceObjectData D;
			public Texture2D Orig, Mine, Backup;
			public Color[] OrigPx;
			public int Mode;   // 1 in place | 2 graphics card | 0 own copy
		}

		private static Transform Root()
		{
			if (_root == null)
			{
				_root = GameObject.Find(RootName);
				// The root is looked up before it is made, so every copy shares one root. It
				// survives scene loads, and so do the circles and the leader marker under it.
				if (_root == null) { _root = new GameObject(RootName); UnityEngine.Object.DontDestroyOnLoad(_root); }
			}
			return _root.transform;
		}

		/// <summary>Moves the shared root along, so every copy sees that the
		/// circles have changed.</summary>
		private static void Bump()
		{
			var r = Root();
			var p = r.localPosition;
			// Update compares this x exactly against the last version it applied, so any add or
			// remove triggers a new pass.
			p.x += 1f;
			r.localPosition = p;
		}

		private static Transform Find(string name)
		{
			var r = Root();
			for (var i = 0; i < r.childCount; i++)
			{
				var c = r.GetChild(i);
				if (c != null && c.name == name) return c;
			}
			return null;
		}

		public static void Add(string key, Vector3 centre, float radius)
		{
			if (key == null) return;
			try
			{
				var n = "c|" + Me + "|" + key;
				var child = Find(n);
				if (child == null)
				{
					child = new GameObject(n).transform;
					child.SetParent(Root(), false);
				}
				child.localPosition = centre;
				// The radius is stored in the x scale, and Update reads it back from there.
				child.localScale = new Vector3(radius, 1f, 1f);
				Bump();
			}
			catch (Exception e) { FortifyApi.Log("Trees: " + e.Message); }
		}

		public static void Remove(string key)
		{
			if (key == null) return;
			try
			{
				var child = Find("c|" + Me + "|" + key);
				// Destroy only takes effect at the end of the frame. Unparenting first drops the
				// circle from the root's children at once, so an Update in the same frame no
				// longer counts it.
				if (child != null) { child.SetParent(null); UnityEngine.Object.Destroy(child.gameObject); Bump(); }
			}
			catch { }
		}

		public static void Update()
		{
			// This runs at most every half second of real time, so it keeps going while the game
			// is paused.
			if (Time.unscaledTime < _tick) return;
			_tick = Time.unscaledTime + 0.5f;
			try
			{
				var root = Root();
				Transform leader = null;
				for (var i = 0; i < root.childCount; i++)
				{
					var child = root.GetChild(i);
					// Only the first "L|" child counts as the leader marker.
					if (child == null || !child.name.StartsWith("L|"))
						continue;
					leader = child;
					break;
				}
				var now = Time.unscaledTime;
				if (leader == null)
				{
					leader = new GameObject(LeadName).transform;
					leader.SetParent(root, false);
					// The marker's x holds the leader's last heartbeat time. The leader refreshes
					// it every half second, and others take over once it is more than 3 seconds
					// old.
					leader.localPosition = new Vector3(now, 0, 0);
				}
				else if (leader.name != LeadName
					&& (now - leader.localPosition.x > 3f || !leader.name.Contains("#safe3")))
				{
					// The other leader has gone quiet or is an older copy: take over.
					leader.name = LeadName;
				}
				var wasLeader = _leader;
				_leader = leader.name == LeadName;
				if (!_leader)
				{
					// Stepping down puts the tables and trees back, since the new leader can't find
					// trees switched off here, and the bump has it cut again from there. The version
					// is reset, so regaining leadership applies everything again.
					if (wasLeader) { Restore(true); Forget(); Bump(); }
					return;
				}
				leader.localPosition = new Vector3(now, 0, 0);
				var version = root.localPosition.x;
				var changed = version != _seenVersion;
				// Every five seconds, check that the game still draws the
				// tables this code wrote.
				if (!changed && now >= _checkAt)
				{
					_checkAt = now + 5f;
					if (Live.Count > 0)
						foreach (var s in Sets)
						{
							if (s.D != null && s.D.PositionData != null)
							{
								var expected = s.Mode == 0 ? s.Mine : s.Orig;
								// If the game has put a different texture in place of the one
								// written, this counts as a change and everything is applied
								// again.
								if (expected == null || s.D.PositionData.GetInstanceID() == expected.GetInstanceID())
									continue;
							}
							// Missing data or a missing table also counts as a change.
							changed = true;
							break;
						}
				}
				if (!changed) return;
				_seenVersion = version;
				_checkAt = now + 5f;
				// Circles from every copy count, not only this copy's own.
				Live.Clear();
				for (var i = 0; i < root.childCount; i++)
				{
					var c = root.GetChild(i);
					if (c == null || !c.name.StartsWith("c|")) continue;
					Live.Add((c.localPosition, c.localScale.x));
				}
				Apply();
			}
			catch { }
		}

		private static bool Cleared(float x, float z, float pad)
		{
			foreach (var c in Live)
			{
				float dx = x - c.center.x, dz = z - c.center.z, r = c.rad + pad;
				// The test is strict and in the ground plane only. For example, with a circle of
				// radius 10 at the origin and a pad of 2.5, a tree at x=12 is cleared and one at
				// x=12.5 is not.
				if (dx * dx + dz * dz < r * r) return true;
			}
			return false;
		}

		/// <summary>A readable float copy of the texture, read directly or
		/// through a float render texture, or null if none can be made.</summary>
		private static Texture2D Readable(Texture2D tex)
		{
			var w = tex.width; var h = tex.height;
			try
			{
				if (tex.isReadable)
				{
					// A linear float texture keeps positions outside 0..1 exactly as they are.
					var t = new Texture2D(w, h, TextureFormat.RGBAFloat, false, true);
					t.SetPixels(tex.GetPixels()); t.Apply(false, false);
					t.filterMode = tex.filterMode; t.wrapMode = tex.wrapMode;
					t.name = "WS_TreeCut";
					return t;
				}
			}
			catch { }
			// Without a float render target the values can't be read back, so the table is
			// reported as blocked.
			try { if (!SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBFloat)) return null; }
			catch { return null; }
			var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear);
			if (rt == null || rt.format != RenderTextureFormat.ARGBFloat)
			{
				if (rt != null) RenderTexture.ReleaseTemporary(rt);
				return null;
			}
			Graphics.Blit(tex, rt);
			// The active render texture is put back afterwards, so other drawing is not disturbed.
			var prev = RenderTexture.active;
			RenderTexture.active = rt;
			var t2 = new Texture2D(w, h, TextureFormat.RGBAFloat, false, true);
			t2.ReadPixels(new Rect(0, 0, w, h), 0, 0);
			t2.Apply(false, false);
			RenderTexture.active = prev;
			RenderTexture.ReleaseTemporary(rt);
			t2.filterMode = tex.filterMode; t2.wrapMode = tex.wrapMode;
			t2.name = "WS_TreeCut";
			return t2;
		}

		/// <summary>True only if the sampled pixels look like world positions:
		/// nearly all finite and within the map, not all within unit range,
		/// and not all bunched into a few units.</summary>
		private static bool Sane(Color[] px, int n, Vector3 off)
		{
			if (n <= 0 || px == null || px.Length == 0) return false;
			// At most about 2000 pixels are sampled. With 10000 instances the step is 5, and below
			// 4000 every pixel is sampled.
			int step = Math.Max(1, n / 2000), sampled = 0, ok = 0;
			bool unitU = true;
			float gx0 = float.MaxValue, gx1 = float.MinValue, gz0 = float.MaxValue, gz1 = float.MinValue;
			for (var i = 0; i < n && i < px.Length; i += step)
			{
				var k = px[i];
				sampled++;
				// A non-finite pixel still counts as sampled, but never as ok, so it counts
				// against the 98% rule.
				if (float.IsNaN(k.r) || float.IsNaN(k.g) || float.IsNaN(k.b)
					|| float.IsInfinity(k.r) || float.IsInfinity(k.g) || float.IsInfinity(k.b))
					continue;
				// If every value stays within ±1, the data looks normalised rather than like world
				// positions.
				if (Mathf.Abs(k.r) > 1.001f || Mathf.Abs(k.b) > 1.001f || Mathf.Abs(k.g) > 1.001f)
					unitU = false;
				float x = k.r + off.x, h = k.g + off.y, z = k.b + off.z;
				if (Mathf.Abs(x) < 4000f && Mathf.Abs(z) < 4000f && h > -6000f && h < 2000f) ok++;
				if (h > -1000f)   // real trees, not ones already moved underground
				{
					gx0 = Mathf.Min(gx0, x); gx1 = Mathf.Max(gx1, x);
					gz0 = Mathf.Min(gz0, z); gz1 = Mathf.Max(gz1, z);
				}
			}
			// For example, 2000 samples need at least 1960 in range.
			if (sampled == 0 || ok < sampled * 0.98f) return false;
			if (sampled > 20 && unitU) return false;
			// Above-ground trees spread less than 3 units in both x and z are rejected. This needs
			// at least two distinct x values.
			return !(sampled > 20 && gx1 > gx0 && gx1 - gx0 < 3f && gz1 - gz0 < 3f);
		}

		private static void Apply()
		{
			var cut = 0; var trunks = 0;
			var blocked = 0;   // tables judged not to be tree positions, left as the game had them
			try
			{
				// Each pass starts from the game's own tables. Instancing is rebuilt here only
				// when no circles remain, because otherwise the pass below rebuilds it.
				var had = Sets.Count > 0;
				Restore(Live.Count == 0);
				if (Live.Count == 0) return;
				InstancingManager im = null;
				try { im = Singleton<InstancingManager>.Instance; } catch { }
				if (im == null) im = UnityEngine.Object.FindObjectOfType<InstancingManager>();
				if (im != null && im.BackedInstanceObjects != null)
				{
					var it = im.BackedInstanceObjects.GetEnumerator();
					while (it.MoveNext())
					{
						var d = it.Current;
						if (d == null || d.PositionData == null) continue;
						// Only sets whose Id contains "tree" are touched.
						if ((d.Id ?? "").IndexOf("tree", StringComparison.OrdinalIgnoreCase) < 0) continue;
						var orig = d.PositionData;
						var src = Readable(orig);
						if (src == null) { blocked++; continue; }
						var px = src.GetPixels();
						var off = d.PositionOffset;
						var n = Math.Min(d.InstanceCount, px.Length);
						var cleared = 0;
						if (!Sane(px, n, off)) { UnityEngine.Object.Destroy(src); blocked++; continue; }
						for (var i = 0; i < n; i++)
						{
							var k = px[i];
							// Red holds x, blue holds z and green holds height, each offset by
							// PositionOffset.
							if (!Cleared(k.r + off.x, k.b + off.z, 2.5f)) continue;
							// This puts the world height at -5000. That stays inside Sane's -6000
							// bound, so the table still passes a later check, and below its -1000
							// line, so hidden trees don't count toward the spread.
							k.g = -5000f - off.y;
							px[i] = k;
							cleared++;
						}
						// Tables with nothing inside a circle are not recorded, so Restore leaves
						// them alone.
						if (cleared == 0) { UnityEngine.Object.Destroy(src); continue; }
						var set = new Set { D = d, Orig = orig };
						var mode = Write(orig, px, src, set);
						if (mode < 0) { UnityEngine.Object.Destroy(src); blocked++; continue; }
						set.Mode = mode;
						Sets.Add(set);
						if (_logged++ < 3)
						{
							FortifyApi.Log("Trees: set " + (d.Id ?? "?") + " " + orig.format + (orig.isReadable ? " readable" : "")
								+ " edited by " + (mode == 2 ? "copying on the graphics card" : mode == 1 ? "writing in place" : "a same-format copy") + ".");
						}
						cut += cleared;
					}
					if (cut > 0 || had)
					{
						// Instancing is rebuilt so the edited or restored tables are drawn.
						try { im.DisableInstancing(); im.EnableInstancing(); } catch { }
					}
				}
				var rustles = UnityEngine.Object.FindObjectsOfType<FoliageRustleSound>();
				for (var t = 0; t < rustles.Length; t++)
				{
					var tr = rustles[t];
					if (tr == null || !tr.name.StartsWith("Tree", StringComparison.OrdinalIgnoreCase)) continue;
					var p = tr.transform.position;
					if (!Cleared(p.x, p.z, 2.5f)) continue;
					tr.gameObject.SetActive(false);
					// These objects are remembered so Restore can switch them back on.
					Trunks.Add(tr.gameObject);
					trunks++;
				}
			}
			catch (Exception e) { FortifyApi.Log("Trees: couldn't clear the lot (" + e.Message + ")."); return; }
			if (blocked > 0)
				FortifyApi.Log("Trees: couldn't read the game's tree positions on this graphics card, so the trees were left as they are (" + blocked + " set(s)).");
			FortifyApi.Log("Trees: " + cut + " tree(s) cleared off the lot (" + trunks + " trunk(s)).");
		}

		/// <summary>Puts the edited pixels into the game's table: in place when
		/// it is readable, by a same-format copy on the graphics card, else by
		/// swapping in an own texture. Returns which, or -1 when no copy could
		/// be made.</summary>
		private static int Write(Texture2D tex, Color[] px, Texture2D work, Set set)
		{
			var w = tex.width; var h = tex.height;
			Texture2D Same(Color[] data)
			{
				var t = new Texture2D(w, h, tex.format, false, true);
				t.SetPixels(data); t.Apply(false, false);
				t.filterMode = tex.filterMode; t.wrapMode = tex.wrapMode;
				t.name = "WS_TreeCut";
				return t;
			}
			try
			{
				if (tex.isReadable)
				{
					// The original pixels are kept so Restore can write them back.
					set.OrigPx = tex.GetPixels();
					tex.SetPixels(px);
					tex.Apply(false, false);
					UnityEngine.Object.Destroy(work);
					return 1;
				}
			}
			catch { set.OrigPx = null; }
			Texture2D bk = null, own = null;
			// This copy has the original's own format and holds the edited pixels.
			try { bk = Same(px); } catch { bk = null; }
			if (bk == null) return -1;
			try
			{
				// CopyTexture is only attempted on a single-mip table and when the platform
				// supports copying.
				if (SystemInfo.copyTextureSupport != CopyTextureSupport.None && tex.mipmapCount == 1)
				{
					// The working copy still holds the unedited values, because the pixel array
					// was changed separately. This keeps them for Restore.
					own = Same(work.GetPixels());
					Graphics.CopyTexture(bk, 0, 0, tex, 0, 0);
					set.Backup = own; set.Mine = bk;
					UnityEngine.Object.Destroy(work);
					return 2;
				}
			}
			catch { if (own != null) UnityEngine.Object.Destroy(own); set.Backup = null; }
			UnityEngine.Object.Destroy(work);
			// The game is pointed at this copy instead. Restore swaps back only while this copy is
			// still in place.
			set.D.PositionData = bk;
			set.Mine = bk;
			return 0;
		}

		private static void Forget()
		{
			Sets.Clear();
			Trunks.Clear();
			_seenVersion = -1f;
		}

		/// <summary>Puts every edited table and switched-off tree back as the
		/// game had it; with restart, also rebuilds the instancing when any
		/// table was put back.</summary>
		private static void Restore(bool restart)
		{
			var shown = false;
			foreach (var s in Sets)
			{
				try
				{
					if (s.Mode == 1 && s.Orig != null && s.OrigPx != null)
					{
						s.Orig.SetPixels(s.OrigPx); s.Orig.Apply(false, false);
						shown = true;
					}
					else if (s.Mode == 2 && s.Orig != null && s.Backup != null)
					{
						Graphics.CopyTexture(s.Backup, 0, 0, s.Orig, 0, 0);
						shown = true;
					}
					else if (s.D != null && s.Orig != null && s.Mine != null
						&& s.D.PositionData != null && s.D.PositionData.GetInstanceID() == s.Mine.GetInstanceID())
					{
						s.D.PositionData = s.Orig;
						shown = true;
					}
					// In mode 1 the game's own texture was edited, so there is nothing of this
					// code's to destroy.
					if (s.Mode != 1 && s.Mine != null) UnityEngine.Object.Destroy(s.Mine);
					if (s.Backup != null) UnityEngine.Object.Destroy(s.Backup);
				}
				catch { }
			}
			Sets.Clear();
			foreach (var g in Trunks) if (g != null) g.SetActive(true);
			Trunks.Clear();
			if (restart && shown)
			{
				try { var im = Singleton<InstancingManager>.Instance; if (im != null) { im.DisableInstancing(); im.EnableInstancing(); } } catch { }
			}
		}

		/// <summary>Removes every circle this copy added, so their trees come
		/// back.</summary>
		public static void Reset()
		{
			try
			{
				var r = Root();
				var mine = "c|" + Me + "|";
				var moved = false;
				// The loop runs backwards because unparenting removes the child from the list.
				for (var i = r.childCount - 1; i >= 0; i--)
				{
					var c = r.GetChild(i);
					if (c == null || !c.name.StartsWith(mine)) continue;
					c.SetParent(null);
					UnityEngine.Object.Destroy(c.gameObject);
					moved = true;
				}
				if (moved) Bump();
				// This still goes through Update's half-second throttle, so it may not apply at
				// once.
				if (_leader) Update();
			}
			catch { }
		}
	}
}
