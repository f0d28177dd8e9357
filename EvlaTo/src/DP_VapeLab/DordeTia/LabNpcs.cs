using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using S1API.DeadDrops;
using S1API.Messaging;

using S1API.Map;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using DP_VapeLab.ZenroLix;
using Il2CppFishNet.Connection;
using Il2CppScheduleOne.NPCs.CharacterClasses;
using Il2CppScheduleOne.Quests;
using MelonLoader;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace DP_VapeLab.DordeTia;

/// <summary>
/// This lab's NPCs: avatar dressing, the customers' standing spots in each region, and the
/// supplier (intro texts, van deliveries, stash drop).
/// </summary>
internal static class LabNpcs
{
	/// <summary>The lab's supplier NPC.</summary>
	internal static LabSupplierNpc SupplierNpc;

	/// <summary>The item ids this lab's supplier carries: its stations, items and pack.</summary>
	public static System.Collections.Generic.IEnumerable<string> SupplierItems()
	{
		var d = LabHost.Def;
		foreach (var s in d.Stations) yield return s.Id;
		foreach (var i in d.Items) yield return i.Id;
		// The pack is optional, so a lab without one lists only stations and items.
		if (d.Pack != null) yield return d.Pack.Id;
	}
	internal static readonly List<LabCustomerNpc> Customers = new List<LabCustomerNpc>();
	private static float _next;
	private static float _introAt = -1f;
	private static bool _introDone;

	/// <summary>Customer spots found on the map, by region.</summary>
	private static readonly System.Collections.Generic.Dictionary<Region, System.Collections.Generic.List<Vector3>> SpotCache = new System.Collections.Generic.Dictionary<Region, System.Collections.Generic.List<Vector3>>();
	/// <summary>Fixed spots by region, used where the map gives none.</summary>
	private static readonly System.Collections.Generic.Dictionary<Region, System.Collections.Generic.List<Vector3>> Known = new System.Collections.Generic.Dictionary<Region, System.Collections.Generic.List<Vector3>>
	{
		[Region.Northtown] = new System.Collections.Generic.List<Vector3>
		{
			new Vector3(-79.2f, -3.9f, 131.8f), new Vector3(-47.3f, -5.0f, 164.3f),
			new Vector3(-25.6f, -4.0f, 158.6f), new Vector3(-22.5f, -3.9f, 145.9f),
			new Vector3(-3.5f, -4.01f, 118.9f), new Vector3(-30.8f, 0.0f, 112.7f),
			new Vector3(-55.8f, 0.1f, 104.3f), new Vector3(-35.2f, 0.0f, 84.7f),
			new Vector3(-45.1f, 0.1f, 74.2f),
		},
		[Region.Westville] = new System.Collections.Generic.List<Vector3>
		{
			new Vector3(-75.2f, -2.5f, 40.5f), new Vector3(-136.8f, -5.3f, 19.9f),
			new Vector3(-136.8f, -3.9f, 41.5f), new Vector3(-110.4f, -4.0f, 54.9f),
			new Vector3(-62.2f, -2.5f, 41.9f), new Vector3(-143.4f, -3.9f, 114.3f),
			new Vector3(-142.2f, -3.3f, 106.2f), new Vector3(-177.3f, -3.8f, 92.0f),
			new Vector3(-85.1f, -5.4f, 66.7f),
		},
		[Region.Downtown] = new System.Collections.Generic.List<Vector3>
		{
			new Vector3(-10.1f, 0.0f, 88.5f), new Vector3(8.1f, 0.1f, 93.0f),
			new Vector3(46.7f, 0.0f, 101.5f), new Vector3(46.0f, 0.09f, 67.2f),
			new Vector3(-11.7f, 0.06f, 34.6f), new Vector3(0.9f, 0.0f, -5.3f),
			new Vector3(-32.7f, -2.4f, 16.8f),
		},
		[Region.Docks] = new System.Collections.Generic.List<Vector3>
		{
			new Vector3(-73.3f, -2.4f, -49.6f), new Vector3(-97.3f, -2.5f, -37.2f),
			new Vector3(-54.6f, -2.4f, -85.2f), new Vector3(-10.4f, 0.0f, -115.6f),
			new Vector3(-11.3f, -4.46f, -2.3f),
		},
		[Region.Suburbia] = new System.Collections.Generic.List<Vector3>
		{
			new Vector3(83.4f, 4.0f, -122.3f), new Vector3(80.3f, 0.0f, -21.0f),
			new Vector3(111.1f, 4.0f, -112.5f), new Vector3(19.6f, 0.0f, -83.4f),
			new Vector3(47.4f, 0.0f, -4.9f), new Vector3(75.7f, 4.0f, -77.9f),
			new Vector3(39.8f, 0.0f, -42.2f),
		},
		[Region.Uptown] = new System.Collections.Generic.List<Vector3>
		{
			new Vector3(80.0f, 0.0f, 36.6f), new Vector3(123.7f, 0.1f, 22.8f),
			new Vector3(108.4f, 0.0f, 69.5f), new Vector3(71.7f, 0.09f, 24.6f),
			new Vector3(81.2f, 0.09f, 67.0f), new Vector3(136.1f, 0.0f, 31.1f),
		},
	};

	/// <summary>Dresses an NPC avatar from a person spec: body, face, hair, clothes and any accessories.</summary>
	public static void Dress(S1API.Entities.NPCPrefabBuilder.AvatarDefaultsBuilder av, PersonSpec p)
	{
		av.Gender = p.Gender;
		av.Height = p.Height;
		av.Weight = p.Weight;
		av.SkinColor = p.Skin;
		// Both eyelids take the skin colour.
		av.LeftEyeLidColor = (Color)p.Skin;
		av.RightEyeLidColor = (Color)p.Skin;
		av.EyeBallTint = Color.white;
		av.PupilDilation = 0.7f;
		// Gender above 0.5 gives smaller, thinner eyebrows.
		av.EyebrowScale = p.Gender > 0.5f ? 0.85f : 1f;
		av.EyebrowThickness = p.Gender > 0.5f ? 0.6f : 0.9f;
		av.HairPath = p.Hair ?? "";
		av.HairColor = p.HairCol;
		av.WithFaceLayer(p.Face, Color.black);
		av.WithBodyLayer(p.Top, p.TopCol);
		av.WithBodyLayer(p.Bottom, p.BottomCol);
		// Shoes are always layered. Head, chest and neck are added only when the spec has them.
		av.WithAccessoryLayer(p.Shoes, p.ShoeCol);
		if (p.Head != null) av.WithAccessoryLayer(p.Head, p.HeadCol);
		if (p.Chest != null) av.WithAccessoryLayer(p.Chest, p.ChestCol);
		if (p.Neck != null) av.WithAccessoryLayer(p.Neck, p.NeckCol);
	}

	private static Vector3 V(float x, float y, float z) => new Vector3(x, y, z);

	/// <summary>
	/// Standing spots in a region: the game's delivery locations first, then the fixed spots,
	/// and only then a few Northtown places. Takes 3 from the list by index.
	/// </summary>
	public static Vector3[] Spots(S1API.Map.Region region, int index)
	{
		// A list is never cached empty, because the fallback below always adds four spots. So
		// whatever is found first, even the Northtown fallback, is kept for the session.
		if (!SpotCache.TryGetValue(region, out var list) || list.Count == 0)
		{
			list = new System.Collections.Generic.List<Vector3>();
			try
			{
				var map = UnityEngine.Object.FindObjectOfType<Il2CppScheduleOne.Map.Map>();
				var data = map?.GetRegionData(region);
				var all = data?.RegionDeliveryLocations;
				if (all != null)
				{
					for (int i = 0; i < all.Length; i++)
					{
						var l = all[i];
						if (l != null && l.CustomerStandPoint != null) list.Add(l.CustomerStandPoint.position);
					}
				}
			}
			catch (Exception e)
			{
				Kit.Log?.Warning($"{LabHost.Def.Title}: finding spots in {region} ({e.Message}).");
			}
			// The fixed spots are used only when the map yields none, so the two sources are never
			// mixed.
			if (list.Count == 0 && Known.TryGetValue(region, out var k)) list.AddRange(k);
			if (list.Count == 0)
			{
				list.Add(new Vector3(-53.6f, 1.065f, 67.8f));
				list.Add(new Vector3(-28.06f, 1.065f, 62.07f));
				list.Add(new Vector3(-42f, 1.065f, 65f));
				list.Add(new Vector3(-60f, 1.065f, 62f));
				Kit.Log?.Warning($"{LabHost.Def.Title}: no spots found in {region}; using Northtown.");
			}
			else if (ElleFen.FortifyApi.DevKeys) Kit.Log?.Msg($"{LabHost.Def.Title}: {list.Count} spots in {region}.");
			SpotCache[region] = list;
		}
		int c = list.Count;
		int mult = index * 2;
		// Consecutive indexes share spots. With c = 7, index 0 takes 0, 1, 3 and index 1 takes 2,
		// 3, 5, so spot 3 is used by both. When c is 1, all three spots are the same. The index
		// must not be negative, or % gives a negative list index.
		return new[] { list[mult % c], list[(mult + 1) % c], list[(mult + 3) % c] };
	}

	/// <summary>
	/// Dev helper: lists every region's delivery spots, the supplier's state and dead-drop limit
	/// and all dead drops, once per session.
	/// </summary>
	public static void DevDump()
	{
		if (_dumped || !ElleFen.FortifyApi.DevKeys) return;
		try
		{
			var map = UnityEngine.Object.FindObjectOfType<Il2CppScheduleOne.Map.Map>();
			if (map == null) return;
			// The flag is set only after the map is found, so calls made before the map loads try
			// again.
			_dumped = true;
			foreach (EMapRegion region in (EMapRegion[])System.Enum.GetValues(typeof(EMapRegion)))
			{
				var all = map.GetRegionData(region)?.RegionDeliveryLocations;
				System.Text.StringBuilder sb = new System.Text.StringBuilder();
				for (int j = 0; all != null && j < all.Length; j++)
				{
					// The null-conditional chain yields a Vector3?, so missing points are skipped.
					var p = all[j]?.CustomerStandPoint?.position;
					if (p.HasValue) sb.Append($" ({p.Value.x:0.0}f,{p.Value.y:0.00}f,{p.Value.z:0.0}f)");
				}
				Kit.Log?.Msg($"Spots {region}:{sb}");
			}
			var sup = SupplierNpc;
			if (sup != null)
			{
				var stash = sup.Supplier.Shop;
				string lim = "?";
				try
				{
					var dealer = sup.gameObject.GetComponent<Supplier>();
					if (dealer != null) lim = "$" + (dealer.GetDeadDropLimit()).ToString("N0");
				}
				catch { }
				Kit.Log?.Msg($"Supplier {sup.FirstName}: {sup.Supplier.Status}, order limit now {lim}, shop '{stash?.Name}' sells {string.Join(", ", stash?.GetItemIds() ?? new string[0])}. Stash: {StashWhere() ?? "(not a dead drop)"}.");
			}
			foreach (var drop in DeadDropManager.All)
				Kit.Log?.Msg($"Drop {drop.Name} [{drop.Region}] ({drop.Position.x:0},{drop.Position.y:0},{drop.Position.z:0}) '{drop.Description}' {drop.GUID}");
		}
		catch (Exception e) { _dumped = true; Kit.Log?.Warning("Spots dump: " + e.Message); }
	}
	private static bool _dumped;

	/// <summary>Clears npc and pending state; run before each rebuild.</summary>
	public static void Reset()
	{
		// _next, _nextTidy and the master-supplier cache are not cleared here.
		_deliveriesOn = false;
		Customers.Clear();
		SupplierNpc = null;
		_introAt = -1;
		_introDone = false;
		_game.Clear();
		_gameFor = -1;
		Locals.Reset();
		LabMarks.Reset();
	}

	/// <summary>Keeps the game NPCs of our customers current and hands them to Locals and LabMarks.</summary>
	private static void LinkLocals()
	{
		if (Customers.Count == 0) return;
		// The game NPC list is rebuilt only when the customer count changes.
		if (_gameFor != Customers.Count)
		{
			_gameFor = Customers.Count;
			_game.Clear();
			foreach (var c in Customers)
			{
				var g = c?.gameObject != null ? c.gameObject.GetComponent<NPC>() : null;
				if (g != null) _game.Add(g);
			}
		}
		Locals.Keep(_game, LabHost.Def.Title);
		LabMarks.Update(_game);
	}
	private static readonly List<NPC> _game = new List<NPC>();
	private static int _gameFor = -1;
	private static float _nextTidy;

	/// <summary>
	/// About once a second, keeps the supplier's capsule collider enabled only while he is
	/// visible. Cheap.
	/// </summary>
	private static void KeepSupplierTidy()
	{
		// Unscaled time keeps the check running when the time scale changes.
		if (Time.unscaledTime < _nextTidy) return;
		_nextTidy = Time.unscaledTime + 1f;
		try
		{
			var obj = SupplierNpc?.gameObject;
			var npc = obj != null ? obj.GetComponent<NPC>() : null;
			var cap = Schedule2.NpcCompat.Cap(npc?.Movement);
			// The collider is written only when it differs from visibility.
			if (cap != null && cap.enabled != npc.isVisible) cap.enabled = npc.isVisible;
		}
		catch { }
	}
	private static bool _deliveriesOn;

	public static void Update()
	{
		KeepSupplierTidy();
		LinkLocals();
		// Only the mod that owns the supplier runs the intro, so the player never gets two.
		if (!IsMasterSupplier()) return;
		// _next paces everything below: 5 s while the lab is closed, 2 s otherwise.
		if (_introDone || Time.unscaledTime < _next) return;
		// The supplier's text waits until the lab is open; ask again shortly.
		if (LabHost.Def != null && !Schedule2.Game.Gate.LabOpen(LabHost.Def.Title))
		{
			_next = Time.unscaledTime + 5f;
			return;
		}
		_next = Time.unscaledTime + 2f;
		var npc = SupplierNpc;
		if (npc == null) return;
		// A co-op guest only gets the supplier added to the contacts; the intro is the host's.
		if (!ElleFen.FortifyApi.IsHost)
		{
			try
			{
				if (!npc.Relationship.IsUnlocked)
				{
					npc.Supplier.Unlock();
					Kit.Log?.Msg(LabHost.Def.Title + ": " + LabHost.Def.Supplier.First + " is in your contacts.");
				}
				else _introDone = true;
			}
			catch (Exception e)
			{
				Kit.Log?.Warning(LabHost.Def.Title + ": adding the supplier for a co-op guest (" + e.Message + ").");
				// A failure ends the guest's attempts until the next Reset.
				_introDone = true;
			}
			return;
		}
		try
		{
			var def = LabHost.Def;
			if (!npc.Relationship.IsUnlocked)
			{
				npc.Supplier.Unlock();
				// The unlock is allowed to settle. The next pass, 2 s later, finds him unlocked
				// and goes on to deliveries.
				if (_introAt < 0) _introAt = Time.unscaledTime + 6f;
				return;
			}
			EnsureDeliveries(npc);
			if (_introAt < 0) _introAt = Time.unscaledTime + 6f;
			if (Time.unscaledTime < _introAt) return;
			// Once "Intro" reads "1", the intro is never sent again, and the flow goes straight to
			// the stash check.
			if (ElleFen.FortifyApi.GetData("Intro") != "1")
			{
				// When the installed labs carry more than this one, he sends the one-stop intro.
				bool allOfThem = AllLabItems().Count > new System.Collections.Generic.List<string>(SupplierItems()).Count;
				npc.SendTextMessage(allOfThem ? OneStopIntro(def) : def.SupplierIntro);
				ElleFen.FortifyApi.SetData("Intro", "1");
				Kit.Log?.Msg(def.Title + ": " + def.Supplier.First + " texted you.");
				_introAt = Time.unscaledTime + 4f;
				return;
			}
			// Tell the player where the stash is whenever its drop has changed. Saves that only
			// recorded "1" count as told about the old drop.
			string told = ElleFen.FortifyApi.GetData("Stash");
			// Saves that recorded only "1" are treated as told about OldStashDrop, or about
			// StashDrop when there is no old one.
			if (told == "1") told = def.OldStashDrop ?? def.StashDrop;
			if (!string.Equals(told, LabHost.StashDrop, StringComparison.OrdinalIgnoreCase))
			{
				string where = StashWhere();
				// Give the stash a little while to show up at a dead drop before falling back.
				if (where == null && Time.unscaledTime - _introAt < 40f) return;
				if (where != null && !string.IsNullOrEmpty(def.StashText))
				{
					npc.SendTextMessage(def.StashText.Replace("{where}", where));
					Kit.Log?.Msg($"{def.Title}: {def.Supplier.First}'s stash is {where}.");
				}
				else
					Kit.Log?.Warning(def.Title + ": " + def.Supplier.First + "'s stash isn't at a dead drop.");
				// When LabHost.StashDrop is null, "1" is stored. On the next load that maps back
				// to the def's drop as above.
				ElleFen.FortifyApi.SetData("Stash", LabHost.StashDrop ?? "1");
			}
			_introDone = true;
		}
		catch (Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": the supplier (" + e.Message + ").");
		// Any failure ends the supplier work until the next Reset instead of retrying every 2 s.
		_introDone = true; }
	}

	/// <summary>
	/// Turns on van deliveries for the supplier (Deliveries app); retried until it goes through.
	/// </summary>
	private static void EnsureDeliveries(LabSupplierNpc npc)
	{
		if (_deliveriesOn) return;
		try
		{
			var d = npc?.gameObject != null ? npc.gameObject.GetComponent<Supplier>() : null;
			if (d == null) return;
			if (!d.DeliveriesEnabled)
			{
				d.EnableDeliveries(null);
				Kit.Log?.Msg(LabHost.Def.Title + ": " + LabHost.Def.Supplier.First + " delivers by van (Deliveries app).");
			}
			// Only remember it once it stuck, so a failed call gets retried.
			_deliveriesOn = d.DeliveriesEnabled;
		}
		catch (Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": turning on van deliveries (" + e.Message + ").");
		// A thrown call is not retried. Only a call that returns without the flag sticking is
		// tried again.
		_deliveriesOn = true; }
	}

	/// <summary>1 when the LSD lab is loaded, 0 when it is not, -1 while still unknown.</summary>
	private static int _masterRunning = -1;
	/// <summary>
	/// True when this mod owns the supplier and runs his intro: always for the LSD lab, otherwise
	/// only when the LSD lab is not loaded. Found by scanning the loaded assemblies for its
	/// LabHost; cached once the answer is clear.
	/// </summary>
	internal static bool IsMasterSupplier()
	{
		if (LabHost.Def == null) return false;
		// The LSD lab always owns the supplier when it's installed.
		if (LabHost.Def.Title == "LSD Lab") return true;
		// Once this is 0 or 1 it is never rescanned. Reset does not clear it.
		if (_masterRunning < 0)
		{
			try
			{
				foreach (var asm in System.AppDomain.CurrentDomain.GetAssemblies())
				{
					string n = asm.GetName().Name; if (n == null || !n.StartsWith("EldeLio.", StringComparison.Ordinal)) continue;
					var lh = asm.GetType("DP_LsdLab.DordeTia.LabHost", false);
					if (lh == null) continue;
					// The LSD lab counts as present only once its static Def is set. Finding its
					// LabHost type alone is not enough.
					if (lh.GetField("Def", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)?.GetValue(null) != null) { _masterRunning = 1; break; }
				}
			}
			catch { }
			// Don't cache "false" too early: the lab mods load after this one, so give them roughly
			// a minute before deciding this mod is on its own (and carries the supplier).
			if (_masterRunning < 0 && Time.unscaledTime > 60f) _masterRunning = 0;
		}
		// While the answer is still unknown (-1), this returns true. For up to a minute, a lab
		// other than LSD acts as owner before the LSD lab's Def is seen.
		return _masterRunning != 1; // not LSD present -> we own the supplier
	}

	/// <summary>
	/// The items/stations of every installed lab, gathered by scanning the loaded
	/// EldeLio assemblies for their static LabNpcs.SupplierItems(). No lab type
	/// references another one; this just reads what each advertises. This lab's own items are
	/// always added; a mod that does not own the supplier lists only those.
	/// </summary>
	internal static System.Collections.Generic.List<string> AllLabItems()
	{
		var result = new System.Collections.Generic.List<string>();
		// Ids that differ only in case count as one.
		var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
		if (!IsMasterSupplier())
		{
			// Not the master: never offer cross-lab stock, or two supplier catalogues appear.
			foreach (var id in SupplierItems())
				if (seen.Add(id)) result.Add(id);
			return result;
		}
		try
		{
			foreach (var asm in System.AppDomain.CurrentDomain.GetAssemblies())
			{
				string n = asm.GetName().Name; if (n == null || !n.StartsWith("EldeLio.", StringComparison.Ordinal)) continue;
				// A partial load puts nulls in Types for the types that failed, hence the null
				// check below.
				System.Type[] types; try { types = asm.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException rt) { types = rt.Types; }
				foreach (var t in types)
				{
					if (t == null || t.Name != "LabNpcs") continue;
					// This also matches this lab's own DP_VapeLab.DordeTia namespace, so its own
					// ids come through the scan as well. The seen set drops the repeats.
					var ns = t.Namespace; if (ns == null || (ns != "DordeTia" && !ns.EndsWith(".DordeTia", StringComparison.Ordinal))) continue;
					try
					{
						var m = t.GetMethod("SupplierItems", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
						var ids = m?.Invoke(null, null) as System.Collections.Generic.IEnumerable<string>;
						if (ids == null) continue;
						foreach (var id in ids) if (id != null && seen.Add(id)) result.Add(id);
					}
					catch { }
				}
			}
		}
		catch { }
		// This lab's own items are added last, so they are present even when the scan found
		// nothing or threw.
		foreach (var id in SupplierItems()) if (seen.Add(id)) result.Add(id);
		return result;
	}

	/// <summary>
	/// The supplier's intro when there is more than one lab: he supplies them all and spells out
	/// the order flow (van to the loading bay, a dead drop otherwise).
	/// </summary>
	private static string OneStopIntro(LabDef def)
	{
		return "Hey, it's " + def.Supplier.First + ". I supply every lab in town now: " +
		       "stations and supplies for all of them. Open the Deliveries app, order whatever " +
		       "you need in bulk and my van brings it to your loading bay. No loading bay? Text " +
		       "me an order and I'll leave it at a drop.";
	}

	/// <summary>
	/// Where this supplier's stash is now, or null when it isn't at a dead drop.
	/// </summary>
	internal static string StashWhere()
	{
		try
		{
			var obj = SupplierNpc?.gameObject;
			var sup = obj != null ? obj.GetComponent<Supplier>() : null;
			var stash = sup != null ? sup.Stash : null;
			string where = stash != null ? stash.locationDescription : null;
			// A stash still at its starting location counts as not at a dead drop.
			if (string.IsNullOrWhiteSpace(where) || where.Contains("starting location")) return null;
			// The trailing period is dropped so the text fits inside the {where} template.
			return where.Trim().TrimEnd('.');
		}
		catch { return null; }
	}

	/// <summary>Dev: makes the nearest lab customer offer a deal and logs where he is.</summary>
	public static void DevCustomer()
	{
		try
		{
			var p = Player.Local;
			LabCustomerNpc best = null;
			float bd = float.MaxValue;
			foreach (var c in Customers)
			{
				if (c?.gameObject == null) continue;
				// Without a local player every distance is 0, so the first customer with a game
				// object is picked.
				float d = p != null ? (c.gameObject.transform.position - p.transform.position).sqrMagnitude : 0f;
				if (d < bd) { bd = d; best = c; }
			}
			if (best == null)
			{
				Kit.Log?.Msg($"Dev: no {LabHost.Def.Title} customers ({Customers.Count}).");
				return;
			}
			// Make sure he is in the contacts, then have him offer a deal.
			if (!best.Relationship.IsUnlocked)
				best.Relationship.Unlock(S1API.Entities.NPCRelationship.UnlockType.Recommendation, true);
			// The deal is forced even when he was already unlocked.
			bool dealCall = best.Customer.ForceDealOffer();
			var pos = best.gameObject.transform.position;
			string items = "";
			try { items = best.gameObject.GetComponent<Customer>()?.OfferedContractInfo?.Products?.GetCommaSeperatedString() ?? ""; } catch { }
			Kit.Log?.Msg($"Dev: {best.FirstName} {best.LastName} at {pos}, deal offered {dealCall}: {items}. Spots: {string.Join(" ", Spots(LabHost.Def.Region, 0))}");
			ElleFen.FortifyApi.Notify(LabHost.Def.Title, best.FirstName + " wants a deal (test).");
		}
		catch (Exception e) { Kit.Log?.Warning("Dev customer: " + e.Message); }
	}
}
