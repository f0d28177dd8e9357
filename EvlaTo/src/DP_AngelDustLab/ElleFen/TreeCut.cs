using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Instancing;
using Il2CppScheduleOne.Map;
using MelonLoader;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DP_AngelDustLab.ElleFen
{
	/// <summary>
	/// Clears the game's instanced trees out of recorded circular clearings.
	/// </summary>
	/// <remarks>
	/// The trees are not objects but rows of the game's tree position
	/// texture. That texture is read back, the rows inside a clearing are
	/// sunk far underground, and the result is written back in place,
	/// copied on the graphics card, or served as a replacement copy. The
	/// trunk objects inside a clearing are hidden as well. The clearings
	/// are kept as child objects of one shared root, so every loaded copy
	/// sees the same list and exactly one of them applies it.
	/// </remarks>
	internal static class TreeCut
	{
		// Identifies this copy; the suffix marks copies that understand the
		// shared leader record.
		private static readonly string Me = typeof(TreeCut).Assembly.GetName().Name + ":" + typeof(TreeCut).FullName + "#safe2#safe3";

		private sealed class Set
		{
			// The instance data whose texture was edited, the game's own
			// texture, and the copy this served in its place.
			public InstanceObjectData D;
			public Texture2D Orig;
			public Texture2D Mine;

			// A copy of the game's texture taken before a copy on the
			// graphics card, used to put it back.
			public Texture2D Backup;

			// The game's pixels before an in-place write, used to put
			// them back.
			public Color[] OrigPx;

			// 0 the instance data was pointed at a new copy. 1 the game's
			// texture was written in place. 2 the new copy was copied over
			// the game's texture on the graphics card.
			public int Mode;
		}

		/// <summary>
		/// One entry per instance data edited by the last apply; Restore undoes them and empties
		/// the list.
		/// </summary>
		private static readonly List<Set> Sets = new List<Set>();

		private static readonly List<GameObject> Trunks = new List<GameObject>();
		/// <summary>
		/// The clearings of every copy, rebuilt from the root's children: centre from
		/// localPosition, radius from localScale.x.
		/// </summary>
		private static readonly List<(Vector3 c, float r)> Live = new List<(Vector3, float)>();

		/// <summary>
		/// The leader record's x position holds the unscaled time at which its leader last stamped
		/// it.
		/// </summary>
		private static readonly string LeadName = "L|" + Me;

		private const string RootName = "WS_TreeClearings";
		private static GameObject _root;
		private static float _checkAt;
		private static bool _leader;
		private static float _tick;
		/// <summary>
		/// Starts at -1 so the first Update as leader sees a change; Forget sets it back for the
		/// same reason.
		/// </summary>
		private static float _seenVersion = -1f;
		private static int _logged;

		private static Transform Root()
		{
			if (_root == null)
			{
				_root = GameObject.Find(RootName);
				if (_root == null)
				{
					_root = new GameObject(RootName);
					// Kept across scene loads so the clearings and the leader record outlive a
					// scene change.
					UnityEngine.Object.DontDestroyOnLoad(_root);
				}
			}
			return _root.transform;
		}

		private static void Bump()
		{
			// The root's x position is the version of the clearing list.
			var h = Root();
			var p = h.localPosition;
			// Each change adds one, so after two Adds on a new root the version is 2; every copy
			// compares it with the value it last applied.
			p.x += 1f;
			h.localPosition = p;
		}

		private static Transform Find(string name)
		{
			var root = Root();
			for (int i = 0; i < root.childCount; i++)
			{
				var c = root.GetChild(i);
				if (c != null && c.name == name) return c;
			}
			return null;
		}

		/// <summary>Records a clearing under the given key.</summary>
		public static void Add(string key, Vector3 centre, float radius)
		{
			if (key == null) return;
			try
			{
				// The key is prefixed with this copy's identity, so equal keys from different
				// copies stay apart and Reset removes only this copy's records.
				var id = "c|" + Me + "|" + key;
				var record = Find(id);
				if (record == null)
				{
					record = new GameObject(id).transform;
					record.SetParent(Root(), false);
				}
				// Stored as local values, so moving the root's x for the version does not move the
				// clearings.
				record.localPosition = centre;
				// Only the x of the scale carries the radius.
				record.localScale = new Vector3(radius, 1f, 1f);
				Bump();
			}
			catch (Exception e)
			{
				FortifyApi.Log("Trees: " + e.Message);
			}
		}

		/// <summary>Removes the clearing recorded under the given key.</summary>
		public static void Remove(string key)
		{
			if (key == null) return;
			try
			{
				var found = Find("c|" + Me + "|" + key);
				if (found != null)
				{
					// Destroy takes effect at the end of the frame; detaching first drops the
					// record from the child list at once.
					found.SetParent(null);
					UnityEngine.Object.Destroy(found.gameObject);
					Bump();
				}
			}
			catch { }
		}

		/// <summary>Re-applies the clearings when the list or the game's
		/// textures have changed.</summary>
		public static void Update()
		{
			if (Time.unscaledTime < _tick) return;
			// Runs at most twice a second.
			_tick = Time.unscaledTime + 0.5f;
			try
			{
				var root = Root();
				Transform lead = null;
				for (int i = 0; i < root.childCount; i++)
				{
					var c = root.GetChild(i);
					if (c != null && c.name.StartsWith("L|")) { lead = c; break; }
				}
				float now = Time.unscaledTime;
				if (lead == null)
				{
					// Nobody leads yet, so this copy takes it.
					lead = new GameObject(LeadName).transform;
					lead.SetParent(root, false);
					lead.localPosition = new Vector3(now, 0f, 0f);
				}
				else if (lead.name != LeadName)
				{
					// Another copy leads; it is taken over when its stamp is
					// more than three seconds old or it does not understand
					// the leader record.
					bool mark = (now - lead.localPosition.x) <= 3f && lead.name.Contains("#safe3");
					// Leadership is taken by renaming the existing record.
					if (!mark) lead.name = LeadName;
				}
				var had = _leader;
				_leader = lead.name == LeadName;
				if (!_leader)
				{
					// Losing the lead gives back what was changed, trunks included, which the new
					// leader can't find while they are off, and the bump has it cut again from there.
					if (had) { Restore(true); Forget(); Bump(); }
					return;
				}
				// Restamped every half second, well inside the three seconds after which another
				// copy takes over.
				lead.localPosition = new Vector3(now, 0f, 0f);
				var v = root.localPosition.x;
				bool changed = v != _seenVersion;
				// Every few seconds, check whether the game has swapped a
				// texture out from under what was applied.
				if (!changed && now >= _checkAt)
				{
					_checkAt = now + 5f;
					// Mode 0 expects the instance data to hold this copy's texture, and modes 1
					// and 2 the game's own; any other texture, or a missing one, forces a
					// re-apply.
					if (Live.Count > 0)
						foreach (var s in Sets)
							if (s.D == null || s.D.PositionData == null || ((s.Mode == 0 ? s.Mine : s.Orig) != null
								&& s.D.PositionData.GetInstanceID() != (s.Mode == 0 ? s.Mine : s.Orig).GetInstanceID()))
							{ changed = true; break; }
				}
				if (!changed) return;
				_seenVersion = v;
				_checkAt = now + 5f;
				Live.Clear();
				// Records from every copy are read, not only this one's.
				for (int i = 0; i < root.childCount; i++)
				{
					var c = root.GetChild(i);
					if (c != null && c.name.StartsWith("c|"))
						Live.Add((c.localPosition, c.localScale.x));
				}
				Apply();
			}
			catch { }
		}

		private static bool Cleared(float x, float z, float pad)
		{
			foreach (var t in Live)
			{
				float dx = x - t.c.x, dz = z - t.c.z, rr = t.r + pad;
				// Strict comparison with the padded radius: radius 10 and pad 2.5 clear a tree 12
				// away (144 < 156.25) but not one exactly 12.5 away.
				if (dx * dx + dz * dz < rr * rr) return true;
			}
			return false;
		}

		/// <summary>
		/// Returns a new linear RGBAFloat copy that the caller must destroy, or null when none can
		/// be made.
		/// </summary>
		private static Texture2D Readable(Texture2D tex)
		{
			int w = tex.width, h = tex.height;
			try
			{
				if (tex.isReadable)
				{
					var r = new Texture2D(w, h, TextureFormat.RGBAFloat, false, true);
					r.SetPixels(tex.GetPixels());
					r.Apply(false, false);
					r.filterMode = tex.filterMode;
					r.wrapMode = tex.wrapMode;
					r.name = "WS_TreeCut";
					return r;
				}
			}
			catch { }
			// Otherwise it is drawn into a float render target and read back.
			try
			{
				if (!SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBFloat))
					return null;
			}
			catch { return null; }
			var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear);
			// A temporary may come back in another format, which would not hold the float values.
			if (rt == null || rt.format != RenderTextureFormat.ARGBFloat)
			{
				if (rt != null) RenderTexture.ReleaseTemporary(rt);
				return null;
			}
			Graphics.Blit(tex, rt);
			var prev = RenderTexture.active;
			// ReadPixels reads from the active render target, which is put back afterwards.
			RenderTexture.active = rt;
			var r2 = new Texture2D(w, h, TextureFormat.RGBAFloat, false, true);
			r2.ReadPixels(new Rect(0, 0, w, h), 0, 0);
			r2.Apply(false, false);
			RenderTexture.active = prev;
			RenderTexture.ReleaseTemporary(rt);
			r2.filterMode = tex.filterMode;
			r2.wrapMode = tex.wrapMode;
			r2.name = "WS_TreeCut";
			return r2;
		}

		/// <summary>Whether the texture's pixels look like world
		/// positions.</summary>
		private static bool Sane(Color[] px, int n, Vector3 off)
		{
			if (n <= 0 || px == null || px.Length == 0) return false;
			// The stride keeps the sample under about 4,000 pixels; 10,000 rows give a stride of 5
			// and 2,000 samples.
			int stride = Math.Max(1, n / 2000);
			int look = 0, good = 0;
			bool unsigned = true;
			float ax = float.MaxValue, bx = float.MinValue, az = float.MaxValue, bz = float.MinValue;
			for (int i = 0; i < n && i < px.Length; i += stride)
			{
				var c = px[i];
				look++;
				if (float.IsNaN(c.r) || float.IsNaN(c.g) || float.IsNaN(c.b) || float.IsInfinity(c.r) || float.IsInfinity(c.g) || float.IsInfinity(c.b)) continue;
				if (Mathf.Abs(c.r) > 1.001f || Mathf.Abs(c.b) > 1.001f || Mathf.Abs(c.g) > 1.001f) unsigned = false;
				float x = c.r + off.x, h = c.g + off.y, z = c.b + off.z;
				// The lower bound admits rows already sunk to -5,000.
				if (Mathf.Abs(x) < 4000f && Mathf.Abs(z) < 4000f && h > -6000f && h < 2000f) good++;
				// Sunk rows are left out of the spread.
				if (h > -1000f) { ax = Mathf.Min(ax, x); bx = Mathf.Max(bx, x); az = Mathf.Min(az, z); bz = Mathf.Max(bz, z); }
			}
			// Samples that are NaN or infinite count as looked at but never as good.
			if (look == 0 || good < look * 0.98f) return false;
			// Values that all fit in 0..1 are colours, not positions.
			if (look > 20 & unsigned) return false;
			// Every position bunched on one spot is not a usable read-back.
			if (look > 20 && bx > ax && bx - ax < 3f && bz - az < 3f) return false;
			return true;
		}

		private static void Apply()
		{
			int n = 0, stones = 0, bad = 0;
			try
			{
			// Whatever was applied last time is undone first.
			Restore(true);
			if (Live.Count == 0) return;
			Il2CppScheduleOne.Instancing.InstancingManager im = null;
			try { im = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Instancing.InstancingManager>.Instance; }
			catch { }
			// Falls back to a scene search when the singleton is missing or throws.
			if (im == null) im = UnityEngine.Object.FindObjectOfType<Il2CppScheduleOne.Instancing.InstancingManager>();
			if (im != null && im.BackedInstanceObjects != null)
			{
				var objs = im.BackedInstanceObjects;
				var it = objs.GetEnumerator();
				while (it.MoveNext())
				{
					var d = it.Current;
					if (d == null || d.PositionData == null) continue;
					// Only instance data whose Id contains "tree", in any case, are edited; a null
					// Id is skipped.
					if ((d.Id ?? "").IndexOf("tree", StringComparison.OrdinalIgnoreCase) < 0) continue;
					var tex = d.PositionData;
					var list = Readable(tex);
					if (list == null) { bad++; continue; }
					var px = list.GetPixels();
					var off = d.PositionOffset;
					// Never reads past the read-back, whatever InstanceCount says.
					int count = Math.Min(d.InstanceCount, px.Length);
					int stop = 0;
					if (!Sane((Color[])px, count, off))
					{
						UnityEngine.Object.Destroy(list);
						bad++;
						continue;
					}
					for (int i = 0; i < count; i++)
					{
						var c = px[i];
						// Red and blue hold x and z, and green the height, each offset by
						// PositionOffset.
						if (Cleared(c.r + off.x, c.b + off.z, 2.5f))
						{
							// Sunk 5,000m below the ground rather than moved.
							px[i] = new Color(c.r, -5000f - off.y, c.b, c.a);
							stop++;
						}
					}
					// With no tree in any clearing, the copy is dropped and the texture left
					// untouched.
					if (stop == 0) { UnityEngine.Object.Destroy(list); continue; }
					var set = new Set { D = d, Orig = tex };
					var how = Write(tex, (Color[])px, list, set);
					if (how < 0)
					{
						UnityEngine.Object.Destroy(list);
						bad++;
						continue;
					}
					set.Mode = how;
					Sets.Add(set);
					// Only the first three edited sets of the whole session are described.
					if (_logged++ < 3) FortifyApi.Log("Trees: set " + (d.Id ?? "?") + " " + tex.format + (tex.isReadable ? " readable" : "") + " edited by " + (how == 2 ? "copying on the graphics card" : how == 1 ? "writing in place" : "a same-format copy") + ".");
					n += stop;
				}
				if (n > 0)
				{
					// Restarting instancing makes the game pick up the edited
					// textures.
					try { im.DisableInstancing(); im.EnableInstancing(); }
					catch { }
				}
			}
			// The trunk objects are hidden on the spot.
			var frs = UnityEngine.Object.FindObjectsOfType<FoliageRustleSound>();
			foreach (var fr in frs)
			{
				if (fr == null || !fr.name.StartsWith("Tree", StringComparison.OrdinalIgnoreCase)) continue;
				var p = fr.transform.position;
				if (!Cleared(p.x, p.z, 2.5f)) continue;
				fr.gameObject.SetActive(false);
				Trunks.Add(fr.gameObject);
				stones++;
			}
		}
			catch (Exception e)
			{
				FortifyApi.Log("Trees: couldn't clear the lot (" + e.Message + ").");
			// Skips the summary lines.
			return;
		}
			if (bad > 0) FortifyApi.Log("Trees: couldn't read the game's tree positions on this graphics card, so the trees were left as they are (" + bad + " set(s)).");
			FortifyApi.Log($"Trees: {n} tree(s) cleared off the lot ({stones} trunk(s)).");
		}

		// Returns how the texture was edited: 1 written in place, 2 copied
		// over on the graphics card with a backup kept, 0 the instance data
		// was pointed at a new copy, and -1 when no copy could be made.
		private static int Write(Texture2D tex, Color[] px, Texture2D work, Set set)
		{
			int w = tex.width, h = tex.height;
			// A copy in the texture's own format and settings.
			Texture2D Same(Color[] data)
			{
				var t = new Texture2D(w, h, tex.format, false, true);
				t.SetPixels((Il2CppStructArray<Color>)data);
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
					// Written in place, keeping the original pixels to put
					// back.
					set.OrigPx = (Color[])tex.GetPixels();
					tex.SetPixels((Il2CppStructArray<Color>)px);
					tex.Apply(false, false);
					UnityEngine.Object.Destroy(work);
					return 1;
				}
			}
			catch { set.OrigPx = null; }
			Texture2D mine = null, back = null;
			try { mine = Same(px); }
			catch { mine = null; }
			if (mine == null) return -1;
			try
			{
				// Only mip 0 is copied, so textures with more mips take the mode 0 path.
				if (SystemInfo.copyTextureSupport != UnityEngine.Rendering.CopyTextureSupport.None && tex.mipmapCount == 1)
				{
					// work is still unedited, since the edits went into the separate pixel array.
					back = Same((Color[])work.GetPixels());
					Graphics.CopyTexture(mine, 0, 0, tex, 0, 0);
					set.Backup = back;
					set.Mine = mine;
					UnityEngine.Object.Destroy(work);
					return 2;
				}
			}
			catch { if (back != null) UnityEngine.Object.Destroy(back); set.Backup = null; }
			UnityEngine.Object.Destroy(work);
			// In mode 0 the game's texture stays untouched.
			set.D.PositionData = mine;
			set.Mine = mine;
			return 0;
		}

		// Drops what this copy applied and last saw, without undoing it.
		private static void Forget()
		{
			Sets.Clear();
			Trunks.Clear();
			_seenVersion = -1f;
		}

		// Puts back what the last apply did: the game's textures and the
		// hidden trunk objects.
		private static void Restore(bool restart)
		{
			bool hit = false;
			foreach (var s in Sets)
			{
				try
				{
					if (s.Mode == 1 && s.Orig != null && s.OrigPx != null) { s.Orig.SetPixels((Il2CppStructArray<Color>)s.OrigPx); s.Orig.Apply(false, false); hit = true; }
					else if (s.Mode == 2 && s.Orig != null && s.Backup != null) { Graphics.CopyTexture(s.Backup, 0, 0, s.Orig, 0, 0); hit = true; }
					else if (s.D != null && s.Orig != null && s.Mine != null && s.D.PositionData != null && s.D.PositionData.GetInstanceID() == s.Mine.GetInstanceID()) { s.D.PositionData = s.Orig; hit = true; }
					// Mode 1 made no copy to free.
					if (s.Mode != 1 && s.Mine != null) UnityEngine.Object.Destroy(s.Mine);
					if (s.Backup != null) UnityEngine.Object.Destroy(s.Backup);
				}
				catch { }
			}
			Sets.Clear();
			foreach (var t in Trunks) if (t != null) t.SetActive(true);
			Trunks.Clear();
			// Instancing is restarted once so the game's own textures show
			// again.
			if (restart && hit)
			{
				try
				{
					var im = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Instancing.InstancingManager>.Instance;
					if (im != null)
					{
						im.DisableInstancing();
						im.EnableInstancing();
					}
				}
				catch { }
			}
		}

		/// <summary>Removes every clearing this copy recorded.</summary>
		public static void Reset()
		{
			try
			{
				var root = Root();
				var my = "c|" + Me + "|";
				bool any = false;
				// Walks backwards because each detached child shifts the indices after it.
				for (int i = root.childCount - 1; i >= 0; i--)
				{
					var c = root.GetChild(i);
					if (c != null && c.name.StartsWith(my))
					{
						c.SetParent(null);
						UnityEngine.Object.Destroy(c.gameObject);
						any = true;
					}
				}
				if (any) Bump();
				// Applies the removal right away when this copy leads.
				if (_leader) Update();
			}
			catch { }
		}
	}
}
