/*
 * Entry point of the mod. At startup it registers with Host, creates the price-multiplier
 * preference, adds three ground-placed items to Catalog and connects Kit's use, create and remove
 * hooks to Gear; Host.Ok is set only after all of that succeeds. Each frame, Gear.Update runs only
 * when Host.Update returns true, and OnGUI draws Host's hint. Two static dev helpers spawn an item
 * in front of the local player and report item count and sleep status.
 */
using ElleFen;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using UnityEngine;
using ZenroLix;

[assembly: MelonInfo(typeof(Camping.CampCore), "Camping Gear", "1.0.0", "EldeLio")]

namespace Camping
{
    public sealed class CampCore : MelonMod
    {
        /// <summary>
        /// Every id starts with the "cg_" prefix passed to Host.Init.
        /// </summary>
        internal const string Tent = "cg_tent";
        internal const string Bag = "cg_sleepingbag";
        internal const string Lantern = "cg_lantern";

        private static MelonPreferences_Entry<float> _price;

        public override void OnInitializeMelon()
        {
            try
            {
                Host.Init(this, "CampingGear", "Camping Gear", "cg_", null, null, Gear.Reset);
                // The category is fetched if it exists and created only if it does not. The entry
                // defaults to 1.
                _price = (MelonPreferences.GetCategory("CampingGear") ?? MelonPreferences.CreateCategory("CampingGear"))
                    .CreateEntry("PriceMultiplier", 1f, "Price multiplier",
                        "Multiplies the shop prices (1 = normal, 0 = free). Applies after a game restart.");
                // The delegate reads the setting every time it is called and falls back to 1 if
                // the entry was never created.
                Kit.PriceMultiplier = () => _price?.Value ?? 1f;
                ElleFen.FortifyApi.SetNotifyIcon("metalsign");

                // Each item builds one model under Models.Root and one icon model with no parent;
                // the same Gear method with a different flag serves both.
                Catalog.Add(new ItemSpec
                {
                    Id = Tent,
                    Name = "Camping Tent",
                    Price = 450f,
                    Kind = PlaceKind.Ground,
                    StackLimit = 2,
                    RotateStep = 15f,
                    IconColor = new Color(0.25f, 0.45f, 0.25f),
                    Description = "A two-person dome tent. Pitch it anywhere on flat ground and press E inside the doorway to sleep there. Hold right click to pack it up.",
                    BuildModel = () => Gear.TentModel(Models.Root, true),
                    IconModel = () => Gear.TentModel(null, false),
                });
                Catalog.Add(new ItemSpec
                {
                    Id = Bag,
                    Name = "Sleeping Bag",
                    Price = 120f,
                    Kind = PlaceKind.Ground,
                    StackLimit = 4,
                    RotateStep = 15f,
                    IconColor = new Color(0.20f, 0.35f, 0.60f),
                    Description = "A padded sleeping bag with a pillow. Roll it out anywhere and press E on it to sleep. Hold right click to roll it back up.",
                    BuildModel = () => Gear.BagModel(Models.Root, true),
                    IconModel = () => Gear.BagModel(null, false),
                });
                Catalog.Add(new ItemSpec
                {
                    Id = Lantern,
                    Name = "Camping Lantern",
                    Price = 60f,
                    Kind = PlaceKind.Ground,
                    StackLimit = 10,
                    RotateStep = 15f,
                    IconColor = new Color(0.95f, 0.65f, 0.20f),
                    Description = "A battery camping lantern with a warm light. Set it down anywhere and press E to switch it on or off.",
                    BuildModel = () => Gear.LanternModel(Models.Root, true),
                    IconModel = () => Gear.LanternModel(null, false),
                });

                // All three ids share one use handler.
                Kit.Use[Tent] = Gear.TryUse;
                Kit.Use[Bag] = Gear.TryUse;
                Kit.Use[Lantern] = Gear.TryUse;
                Kit.Created += Gear.Built;
                Kit.Removed += Gear.Removed;
                Kit.DevGiveKey = KeyCode.None;

                // Set last, so it stays unset if any registration above throws.
                Host.Ok = true;
                LoggerInstance.Msg("Camping Gear loaded. The tent, sleeping bag and lantern are at Dan's Hardware and Handy Hank's Hardware.");
            }
            catch (System.Exception ex)
            {
                // Only the exception message is logged; the stack trace is dropped.
                LoggerInstance.Error("Camping Gear couldn't start: " + ex.Message
                    + ". It needs MelonLoader 0.7 and S1API (Bars fork) 3.2.3 or newer.");
            }
        }

        public override void OnUpdate()
        {
            // When Host.Update returns false, the gear logic is skipped for this frame.
            if (!Host.Update()) return;
            try { Gear.Update(); }
            catch (System.Exception ex)
            {
                // Warnings are limited to frames divisible by 600 (about one every ten seconds at
                // 60 fps); exceptions in any other frame are swallowed silently.
                if (Time.frameCount % 600 == 0) LoggerInstance.Warning("Camping Gear: " + ex.Message);
            }
        }

        public override void OnGUI() => Host.DrawHint();

        // Dev helpers: spawn an item ahead of the player, and report whether
        // sleeping is blocked right now.
        public static string DevPlace(string id, float ahead, float side)
        {
            // Failures come back as a status string rather than an exception.
            var spec = Catalog.Get(id);
            var player = Player.Local;
            if (spec == null || player == null) return "no spec/player";
            Vector3 forward = player.transform.forward;
            // Flattening forward makes the spawn point and facing ignore camera pitch.
            forward.y = 0f;
            forward.Normalize();
            // up × forward gives the player's right, so a positive side value offsets to the
            // right.
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            Vector3 at = player.transform.position + forward * ahead + right * side;
            // Casts down from 3 units above the spot for up to 10 units, ignoring layer 2 and
            // trigger colliders. If nothing is hit, the spot is used without snapping to the
            // ground.
            if (Physics.Raycast(at + Vector3.up * 3f, Vector3.down, out RaycastHit h, 10f, ~(1 << 2), QueryTriggerInteraction.Ignore)) at = h.point;
            var placed = Placement.DevPlace(spec, at, Quaternion.LookRotation(forward, Vector3.up));
            if (placed == null) return "place failed";
            return id + " placed at " + at.ToString("F1");
        }

        /// <summary>
        /// Reports the number of placed items and either the reason sleep is blocked or "allowed".
        /// </summary>
        public static string DevInfo() => "items " + Placement.Items.Count + " sleep " + (Gear.SleepBlockedPublic() ?? "allowed");
    }
}
