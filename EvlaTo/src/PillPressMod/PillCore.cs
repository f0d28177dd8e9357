/*
 * Registers the Pill Press as a lab module and hooks it into the game loop. Build assembles one
 * LabDef holding the pills, the two pack-in items, the press and its four recipes, the pill
 * bottle, the supplier and the stash drop. OnInitializeMelon passes that definition to LabHost
 * with the Harmony instance, then creates the stamp preference. Every frame, OnUpdate runs LabHost
 * and then Stamp's restamping check, and OnGUI forwards to LabHost. Stamp.Decorate is set as the
 * Decorate hook, so each pill model gets stamped materials when it is built.
 */
using System;
using DrugPack;
using DP_PillPress.ZenroLix;
using DP_PillPress.DordeTia;
using MelonLoader;
using S1API.Map;
using S1API.Products;
using S1API.Properties;
using S1API.Properties.Interfaces;
using UnityEngine;

namespace PillPressMod;

// Pressed pills.
//
// A rotary Pill Press presses your product into tablets: Blue Diamonds from meth, Snow Caps
// from cocaine, Dream Tabs from shrooms, Green Gels from weed (this one needs a box of Gel Caps
// as well as your own plant). Two sorts of pack-in are bought off Felix: Pill Binder (plain,
// any pill) and Gel Caps (Green Gels only).
//
// Every pill the press makes carries your brand's stamp when BrandIt is installed, and the
// stamp picked in the preferences when it isn't.
public sealed class PillCore : LabModule
{
	// The stamp used when BrandIt isn't installed.
	internal static MelonPreferences_Entry<string>? StampPref;

	/// <summary>
	/// This is a property, not a field, so each read builds a new Color. Build reads it once, for
	/// Accent.
	/// </summary>
	private static Color Pink => new(0.98f, 0.36f, 0.68f);

	/// <summary>
	/// Returns a fresh LabDef on every call and touches no static state, so calling it more than
	/// once only builds another definition.
	/// </summary>
	internal static LabDef Build()
	{
		// Several strings here must stay in step. Each recipe's OutProduct must match a
		// ProductSpec Key, for example "blue-diamonds". Each InputSpec Item must match an ItemDef
		// Id, such as "pp_binder". Renaming one side alone breaks that link.
		LabDef d = new()
		{
			Title = "Pill Press",
			Folder = "PillPress",
			Prefix = "pp_",
			Ns = "eldelio.pillpress",
			Short = "pills",
			KindName = "Pills",
			Accent = Pink,
			Compat = DrugType.Pill,
			InputType = DrugType.Meth,
			InputName = "product",
			Template = "cocaine",
			Region = Region.Uptown,
			DevKey = KeyCode.Backspace,
			DevRow = 5,
			// The pressed pills, with what each is worth and what it does.
			Products = new[]
			{
				new ProductSpec
				{
					// A pill is stamped only if a material in its model has "pp_stamp" in its
					// name. Stamp.Decorate searches for that text, and a model without such a
					// material stays plain.
					Key = "blue-diamonds", Name = "Blue Diamonds", Price = 115f, Addictiveness = 0.45f, Model = "PP_Diamonds.glb",
					Description = "Diamond-shaped blue pills pressed from your own meth, each one stamped with your mark.",
					Properties = new PropertyBase[] { Property.Energizing, Property.Euphoric, Property.Electrifying }, IconEuler = new Vector3(55f, 20f, 0f),
				},
				new ProductSpec
				{
					Key = "snow-caps", Name = "Snow Caps", Price = 190f, Addictiveness = 0.50f, Model = "PP_SnowCaps.glb",
					Description = "Round white pills pressed from your own cocaine, stamped with your mark. Clean, bright and expensive.",
					Properties = new PropertyBase[] { Property.Energizing, Property.BrightEyed, Property.Focused }, IconEuler = new Vector3(55f, 20f, 0f),
				},
				new ProductSpec
				{
					Key = "dream-tabs", Name = "Dream Tabs", Price = 95f, Addictiveness = 0.15f, Model = "PP_DreamTabs.glb",
					Description = "Violet pills pressed from your own shrooms, stamped with your mark. Easier to dose than a handful of caps.",
					Properties = new PropertyBase[] { Property.ThoughtProvoking, Property.Euphoric, Property.Calming }, IconEuler = new Vector3(55f, 20f, 0f),
				},
				new ProductSpec
				{
					Key = "green-gels", Name = "Green Gels", Price = 60f, Addictiveness = 0.10f, Model = "PP_GreenGels.glb",
					Description = "Soft green capsules filled with oil from your own weed. No smoke, no smell, just a slow calm.",
					Properties = new PropertyBase[] { Property.Calming, Property.Sedating, Property.Munchies }, IconEuler = new Vector3(45f, 20f, 0f),
				},
			},
			Items = new[]
			{
				new ItemDef { Id = "pp_binder", Name = "Pill Binder", Price = 15f, Stack = 20, Model = "PP_Binder.glb", Color = new Color(0.85f, 0.85f, 0.88f),
					Description = "A tub of pressing powder that holds a pill together. One tub and four of your product press six pills on a Pill Press." },
				new ItemDef { Id = "pp_gelcaps", Name = "Gel Caps", Price = 10f, Stack = 20, Model = "PP_GelCaps.glb", Color = new Color(0.20f, 0.60f, 0.20f),
					Description = "A box of empty softgel shells. One box and four of your weed fill six Green Gels on a Pill Press." },
			},
			Stations = new[]
			{
				new StationSpec
				{
					// Each recipe pairs one drug input, taken as any product of that DrugType,
					// with one pack-in item. Green Gels is the only recipe that uses pp_gelcaps;
					// the other three use pp_binder. Batch times are 60, 60, 50 and 45 minutes,
					// and every batch makes six.
					Id = "pp_press", Name = "Pill Press", Price = 4500f, Model = "PP_Press.glb", Verb = "Pressing", Box = new Vector3(0.84f, 1.32f, 0.60f),
					Description = "A rotary tablet press with twelve punches on a spinning turret. Feed it your product and binder and it presses stamped pills into the tray, a batch at a time.",
					Spin = new[] { "Turret:y:220" }, Lamp = "Lamp", Tray = "Tray",
					Recipes = new[]
					{
						new RecipeSpec { Name = "Blue Diamonds", Note = "Four of your meth and a tub of binder press six Blue Diamonds.", Minutes = 60f, OutProduct = "blue-diamonds", OutQty = 6,
							Inputs = new[] { new InputSpec { AnyOfType = true, Type = DrugType.Meth, Qty = 4, Label = "Meth (any, loose or packed)" }, new InputSpec { Item = "pp_binder" } } },
						new RecipeSpec { Name = "Snow Caps", Note = "Four of your cocaine and a tub of binder press six Snow Caps.", Minutes = 60f, OutProduct = "snow-caps", OutQty = 6,
							Inputs = new[] { new InputSpec { AnyOfType = true, Type = DrugType.Cocaine, Qty = 4, Label = "Cocaine (any, loose or packed)" }, new InputSpec { Item = "pp_binder" } } },
						new RecipeSpec { Name = "Dream Tabs", Note = "Five of your shrooms and a tub of binder press six Dream Tabs.", Minutes = 50f, OutProduct = "dream-tabs", OutQty = 6,
							Inputs = new[] { new InputSpec { AnyOfType = true, Type = DrugType.Shrooms, Qty = 5, Label = "Shrooms (any, loose or packed)" }, new InputSpec { Item = "pp_binder" } } },
						new RecipeSpec { Name = "Green Gels", Note = "Four of your weed and a box of gel caps fill six Green Gels.", Minutes = 45f, OutProduct = "green-gels", OutQty = 6,
							Inputs = new[] { new InputSpec { AnyOfType = true, Type = DrugType.Weed, Qty = 4, Label = "Weed (any, loose or packed)" }, new InputSpec { Item = "pp_gelcaps" } } },
					},
				},
			},
			// A pill bottle packs like a jar.
			Pack = new PackSpec { Id = "pp_bottle", Name = "Pill Bottle", Model = "PP_Bottle.glb", Template = "jar", Price = 4f, Tint = new Color(0.45f, 0.18f, 0.03f),
				Description = "An amber pill bottle with a child-proof cap that holds five. Pack pills into it at a packaging station, the same as a jar." },
			// Dr. Felix Hale: a tidy man in a button-up shirt and glasses.
			Supplier = new PersonSpec { Id = "pp_felix", First = "Felix", Last = "Hale", Gender = 0f, Height = 0.98f, Weight = 0.30f, Skin = new Color32(232, 200, 175, 255),
				Hair = "Avatar/Hair/receding/Receding", HairCol = new Color(0.35f, 0.30f, 0.25f), Face = "Avatar/Layers/Face/Face_SlightFrown", Top = "Avatar/Layers/Top/Buttonup", TopCol = new Color(0.92f, 0.93f, 0.95f),
				Bottom = "Avatar/Layers/Bottom/Jeans", BottomCol = new Color(0.10f, 0.10f, 0.12f), Shoes = "Avatar/Accessories/Feet/CombatBoots/CombatBoots", ShoeCol = new Color(0.08f, 0.06f, 0.05f),
				Head = "Avatar/Accessories/Head/SmallRoundGlasses/SmallRoundGlasses", HeadCol = new Color(0.75f, 0.60f, 0.30f) },
			StashDrop = "51e8f8ec-adcb-4800-8020-55cc24f9ba40",
			StashText = "One more thing. Everything you order goes on your tab. Leave what you owe in my stash {where}. It's marked on your map. Don't make me ask twice.",
			SupplierIntro = "This is Dr. Hale. Former pharmacist, current consultant. I hear you make product. Pressed into pills, it sells for more and nobody asks what's in the baggie. I can supply a rotary Pill Press, binder, gel caps and Pill Bottles. Text me an order and I'll leave it at a drop. Your pills carry your stamp, and my clients Uptown pay well for a stamp they trust.",
			Customers = Array.Empty<PersonSpec>(),
			// Stamp every pill model the press makes.
			Decorate = Stamp.Decorate,
		};
		// The returned definition still carries the Stamp.Decorate delegate, so stamping happens
		// wherever LabHost builds product models.
		return d;
	}

	/// <summary>
	/// LabHost.Init runs before the preference is created. If Init throws, StampPref stays null and
	/// Stamp.Wanted falls back to Names[0].
	/// </summary>
	public override void OnInitializeMelon()
	{
		// Any exception is caught and only its message is logged. The mod stays loaded, and
		// OnUpdate still calls LabHost.Update every frame.
		try
		{
			// The next statement reuses the "PillPress" category if it already exists, rather than
			// creating a second one. It then adds the Stamp entry, with the first stamp name as
			// its default.
			LabHost.Init(this, Build(), HarmonyInstance);
			// Only used when BrandIt isn't there to tell us.
			StampPref = (MelonPreferences.GetCategory("PillPress") ?? MelonPreferences.CreateCategory("PillPress", "Pill Press"))
				.CreateEntry("Stamp", Stamp.Names[0], "Pill stamp",
					"The stamp pressed into your pills when Brand It isn't installed (with Brand It, your brand's stamp is used). One of: " + string.Join(", ", Stamp.Names) + ".");
			// This message is reached only if both Init and the preference setup finished without
			// throwing.
			LoggerInstance.Msg("Pill Press loaded. Dr. Felix Hale texts you once you're in your save; order the press from him.");
		}
		catch (Exception ex) { LoggerInstance.Error("Pill Press couldn't start: " + ex.Message + ". It needs MelonLoader 0.7 and S1API (Bars fork) 3.2.3 or newer."); }
	}

	/// <summary>
	/// Order matters: LabHost updates first, then stamps are checked. Stamp.Update returns at once
	/// until some pill face exists, and after that it rechecks at most every two seconds of
	/// unscaled time.
	/// </summary>
	public override void OnUpdate()
	{
		LabHost.Update();
		// A stamping failure is dropped here so it cannot break the frame loop. Stamp.Update sets
		// its next check time before doing any work, so after an exception the next attempt waits
		// two seconds.
		try { Stamp.Update(); } catch { }
	}

	/// <summary>
	/// Drawing is left entirely to LabHost; the stamp code has no GUI of its own.
	/// </summary>
	public override void OnGUI() => LabHost.OnGUI();
}
