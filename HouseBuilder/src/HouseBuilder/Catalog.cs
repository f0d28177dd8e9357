/*
 * Holds the master list of buyable building items, each an ItemSpec with ID, display name, model
 * key, price, rotation step, icon colour and description. The static constructor appends the specs
 * returned by Doors, Interior and Decor after the built-in house parts. Get resolves an ID through
 * a case-insensitive dictionary that is filled from Items on first use. BuildTemplates turns each
 * spec's model key into a template object. It asks Decor, Doors and Interior in that order and
 * falls back to Building. It then adjusts the meshes of the core house models and sets every
 * renderer to all rendering layers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HouseBuilder
{
    internal static class Catalog
    {
        /// <summary>
        /// Model is the key BuildTemplates uses to pick a builder, and Id is the key Get looks up.
        /// Entries that leave out RotateStep or StackLimit keep whatever default ItemSpec gives
        /// those members.
        /// </summary>
        public static readonly List<ItemSpec> Items = new List<ItemSpec>()
        {
            new ItemSpec { Id = "hb_foundation", Name = "Foundation",
                Model = "Foundation", Price = 60f, RotateStep = 0f,
                IconColor = new Color(0.6f, 0.6f, 0.58f),
                Description =
                    "A 2 x 2 m concrete foundation, the start of a house. Lay " +
                    "them side by side and they stay level with each other, " +
                    "with the footings going down into the ground on a slope. " +
                    "Your first one sets the grid for the whole house."},
            new ItemSpec { Id = "hb_wall", Name = "House Wall",
                Model = "Wall", Price = 50f, RotateStep = 180f,
                IconColor = new Color(0.8f, 0.8f, 0.76f),
                Description =
                    "A 2 m wall, 3 m tall, with lap siding outside and " +
                    "drywall inside. Aim at the edge of a foundation or " +
                    "floor. Corners tidy themselves up and walls inside the " +
                    "house get drywall on both sides. P paints the siding."},
            new ItemSpec { Id = "hb_wall_door", Name = "House Wall with Door",
                Model = "WallDoor", Price = 120f, RotateStep = 180f,
                IconColor = new Color(0.36f, 0.13f, 0.1f),
                Description =
                    "A 2 m house wall with a panelled front door. E opens " +
                    "and closes it, P paints the siding."},
            new ItemSpec { Id = "hb_wall_window", Name = "House Wall with Window",
                Model = "WallWindow", Price = 80f, RotateStep = 180f,
                IconColor = new Color(0.42f, 0.55f, 0.62f),
                Description =
                    "A 2 m house wall with a four-pane window and a sill. " +
                    "P paints the siding."},
            new ItemSpec { Id = "hb_wall_glass",
                Name = "Floor-to-Ceiling Window", Model = "WallGlass",
                Price = 110f, RotateStep = 180f,
                IconColor = new Color(0.55f, 0.72f, 0.8f),
                Description =
                    "A 2 m wall that's one tall see-through window from the " +
                    "floor to the ceiling, in a slim white frame. Goes " +
                    "anywhere a wall goes."},
            new ItemSpec { Id = "hb_wall_glass_bars",
                Name = "Floor-to-Ceiling Window with Bars",
                Model = "WallGlassBars", Price = 160f, RotateStep = 180f,
                IconColor = new Color(0.3f, 0.36f, 0.4f),
                Description =
                    "The floor-to-ceiling window with full-height steel " +
                    "security bars on the outside. Goes anywhere a wall goes; " +
                    "R turns the bars to the other side."},
            new ItemSpec { Id = "hb_wall_glass_shutters",
                Name = "Floor-to-Ceiling Window with Shutters",
                Model = "WallGlassShutters", Price = 190f, RotateStep = 180f,
                IconColor = new Color(0.45f, 0.46f, 0.48f),
                Description =
                    "The floor-to-ceiling window with full-height roll-down " +
                    "steel shutters on the outside. They roll down at " +
                    "nightfall and up in the morning; E opens or closes them " +
                    "any time."},
            new ItemSpec { Id = "hb_wall_garage", Name = "Garage Door",
                Model = "WallGarage", Price = 200f, RotateStep = 180f,
                IconColor = new Color(0.85f, 0.85f, 0.82f),
                Description =
                    "A 2 m roll-up garage door, 3 m tall, with no posts at its " +
                    "sides, so two side by side make a 4 m opening for a car. " +
                    "E rolls it up or down (side-by-side doors move together), and it " +
                    "rolls up by itself when a car drives up to it."},
            new ItemSpec { Id = "hb_floor", Name = "Floor / Ceiling",
                Model = "Floor", Price = 40f, RotateStep = 90f,
                IconColor = new Color(0.56f, 0.38f, 0.22f),
                Description =
                    "A 2 x 2 m wooden floor with a white ceiling underneath. " +
                    "Look up from inside to put in a ceiling: it's the floor " +
                    "of the next storey up. Leave the space over your stairs " +
                    "open."},
            new ItemSpec { Id = "hb_stairs", Name = "Staircase",
                Model = "Stairs", Price = 150f, StackLimit = 20,
                IconColor = new Color(0.52f, 0.35f, 0.21f),
                Description =
                    "A wooden staircase with handrails, 2 m wide and 4 m long, " +
                    "up one storey. Place it on a floor facing the way you " +
                    "want to climb; the floor above it stays open."},
            new ItemSpec { Id = "hb_steps", Name = "Porch Steps",
                Model = "Steps", Price = 40f, RotateStep = 0f, StackLimit = 20,
                IconColor = new Color(0.6f, 0.6f, 0.58f),
                Description =
                    "Concrete steps from the ground up to your foundation. " +
                    "Aim at an outside edge, in front of a door."},
            new ItemSpec { Id = "hb_railing", Name = "Railing",
                Model = "Railing", Price = 30f, RotateStep = 180f,
                IconColor = new Color(0.93f, 0.93f, 0.91f),
                Description =
                    "A 2 m white railing for balconies, landings and round " +
                    "the stairs."},
            new ItemSpec { Id = "hb_roof", Name = "Roof",
                Model = "Roof", Price = 45f, IconColor = new Color(0.2f, 0.21f, 0.23f),
                Description =
                    "A 2 x 2 m pitched roof section with shingles. Look up " +
                    "at the top of your walls; R turns which way it slopes. " +
                    "Put two facing each other for a gable roof, line them " +
                    "up for a long one, and step them up for a wide house. " +
                    "Eaves, the ridge cap and the gable ends fit themselves."},
            new ItemSpec { Id = "hb_roof_glass", Name = "Glass Roof",
                Model = "RoofGlass", Price = 75f, IconColor = new Color(0.55f, 0.72f, 0.8f),
                Description =
                    "A 2 x 2 m pitched roof section in glass, for a sky roof " +
                    "or a sun room. It slopes and lines up just like the Roof " +
                    "(R turns it, the ends close themselves), so you can mix " +
                    "the two: a glass strip down a shingle roof, or a whole " +
                    "glass top."},
            new ItemSpec { Id = "hb_floor_glass", Name = "Glass Floor",
                Model = "FloorGlass", Price = 70f, RotateStep = 90f,
                IconColor = new Color(0.6f, 0.78f, 0.86f),
                Description =
                    "A 2 x 2 m see-through floor in a slim dark frame. Walk on " +
                    "it and look down at the storey below. Goes anywhere a " +
                    "floor goes, one at a time or Shift + drag for an area."},
            new ItemSpec { Id = "hb_skylight", Name = "Atrium Skylight",
                Model = "Skylight", Price = 120f, RotateStep = 90f,
                IconColor = new Color(0.5f, 0.7f, 0.82f),
                Description =
                    "A 2 x 2 m glass pyramid that goes where a ceiling or a " +
                    "flat roof tile goes, and lets the daylight down into the " +
                    "room below. Leave the floor out under it for a two-storey " +
                    "atrium."},
            new ItemSpec { Id = "hb_pillar", Name = "Pillar",
                Model = "Pillar", Price = 40f, RotateStep = 0f,
                IconColor = new Color(0.93f, 0.93f, 0.91f),
                Description =
                    "A 3 m white column that clicks onto the corners of the " +
                    "house grid, on the ground, a foundation, a floor or the " +
                    "pillar below. It holds up floors, ceilings, roofs and " +
                    "walls above it: porches, carports, balconies and raised " +
                    "decks without walls underneath."},
            new ItemSpec { Id = "hb_pillar_stone", Name = "Stone Pillar",
                Model = "PillarStone", Price = 60f, RotateStep = 0f,
                IconColor = new Color(0.6f, 0.58f, 0.55f),
                Description =
                    "A chunky 3 m stone pillar for porches and foundations. " +
                    "Clicks onto the grid corners like the Pillar and holds up " +
                    "whatever you build on top. On the ground its footing goes " +
                    "down into the slope."}
        };

        /// <summary>
        /// C# runs the static field initializers, including Items and ById, before this body. The
        /// appended specs follow the built-in ones in the order Doors, Interior, Decor. Because
        /// Get's dictionary is filled by assignment, a later spec with an ID already in use
        /// replaces the earlier one in lookups.
        /// </summary>
        static Catalog()
        {
            Items.AddRange(Doors.Specs());
            Items.AddRange(Interior.Specs());
            Items.AddRange(Decor.Specs());
        }

        /// <summary>
        /// OrdinalIgnoreCase makes "HB_WALL" and "hb_wall" resolve to the same spec. It also means
        /// two IDs that differ only in case collide, and the later one wins.
        /// </summary>
        private static readonly Dictionary<string, ItemSpec> ById =
            new Dictionary<string, ItemSpec>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns null for a null or empty ID and for any unknown ID, so callers must check the
        /// result.
        /// </summary>
        public static ItemSpec Get(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // The dictionary is filled only while it is empty, on the first call with a non-empty
            // ID. Specs added to Items after that first lookup are not indexed.
            if (ById.Count == 0) foreach (var s in Items) ById[s.Id] = s;
            return ById.TryGetValue(id, out var v) ? v : null;
        }

        /// <summary>
        /// Only specs whose Template is still null are built, so repeated calls leave existing
        /// templates untouched and fill in just the rest.
        /// </summary>
        public static void BuildTemplates()
        {
            foreach (var s in Items)
            {
                if (s.Template == null)
                {
                    // The first module that claims the model name supplies the template. A name
                    // claimed by both Decor and Doors is therefore built by Decor. Every name the
                    // three modules do not claim, including all the built-in house parts, goes to
                    // Building.Model.
                    s.Template = Decor.IsModel(s.Model) ? Decor.Model(s.Model)
                        : Doors.IsModel(s.Model) ? Doors.Model(s.Model)
                        : Interior.IsModel(s.Model) ? Interior.Model(s.Model)
                        : Building.Model(s.Model);
                    // Exact, case-sensitive names limit the subdivision to these eight models.
                    // Glass walls, the garage door, railings, pillars, glass roofs, glass floors
                    // and the skylight are not passed to Subdiv.Apply. A null template is skipped.
                    if (s.Template != null && s.Model != null
                        && (s.Model == "Floor" || s.Model == "Foundation"
                            || s.Model == "Wall" || s.Model == "WallDoor"
                            || s.Model == "WallWindow" || s.Model == "Stairs"
                            || s.Model == "Steps" || s.Model == "Roof"))
                    {
                        Subdiv.Apply(s.Template, 0.35f);
                    }
                    // This runs after Subdiv.Apply, so for "Floor" the lift acts on the already
                    // subdivided template. No other model is lifted.
                    if (s.Template != null && s.Model == "Floor")
                    {
                        Subdiv.Lift(s.Template, 0.012f);
                    }
                    if (s.Template != null)
                    {
                        // Passing true includes renderers on inactive children, so parts that
                        // start hidden are covered as well.
                        foreach (var r in s.Template.GetComponentsInChildren<Renderer>(true))
                        {
                            // unchecked((uint)-1) is 0xFFFFFFFF, which sets every rendering layer
                            // bit, so each renderer belongs to all rendering layers.
                            if (r != null) r.renderingLayerMask = unchecked((uint)-1);
                        }
                    }
                }
            }
        }
    }
}
