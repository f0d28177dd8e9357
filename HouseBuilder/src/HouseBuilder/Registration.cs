/*
 * Turns each catalog entry into a game item definition, patches the fields a fresh definition
 * lacks, stocks the items in shops and swaps their placeholder icons for rendered pictures.
 * TryRegister must succeed first, because TryAddToShops and the icon work read the Definitions map
 * or the registry entries it fills. TryRegister and TryAddToShops are polled and throttle
 * themselves with unscaled-time deadlines, so a caller can call them every frame until they report
 * done. RenderIcons is a coroutine that renders one model per frame and retries empty pictures on
 * a backing board, recorded in Backed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using UnityEngine;
using MelonLoader;
using S1API.Items;
using S1API.Items.Storable;
using S1API.Rendering;
using S1API.Shops;
using Il2CppScheduleOne.Storage;
using Registry = Il2CppScheduleOne.Registry;
using ShopCategory = Il2CppScheduleOne.UI.Shop.ShopListing.CategoryInstance;

#if ZENROLIX
namespace ZenroLix
#else
namespace HouseBuilder
#endif
{
    internal static class Registration
    {
        /// <summary>
        /// Keyed by catalog id, ignoring case. It holds only specs whose definition was actually
        /// built, so every later step that looks a spec up here silently skips the ones that
        /// failed.
        /// </summary>
        private static readonly Dictionary<string, ItemDefinition> Definitions =
            new Dictionary<string, ItemDefinition>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Ids whose icon came back empty. PrepIcon puts a backing board behind these on the next
        /// try. Unlike Definitions, ids here are compared with case.
        /// </summary>
        private static readonly HashSet<string> Backed = new HashSet<string>();

        /// <summary>
        /// Set once registration has run, even if no item was created, so items are never built
        /// twice.
        /// </summary>
        private static bool _registered;
        private static bool _shopsDone;
        private static bool _iconsRendered;
        /// <summary>
        /// Counts real passes of TryAddToShops since the last scene reset; throttled early returns
        /// are not counted.
        /// </summary>
        private static int _shopAttempts;
        /// <summary>
        /// Unscaled-time deadline: registration probes the registry at most once a second.
        /// </summary>
        private static float _nextAttempt;
        /// <summary>
        /// Unscaled-time deadline: shop stocking runs at most once every two seconds.
        /// </summary>
        private static float _nextShopAttempt;
        private static StoredItem _storedFallback;     // borrowed model for storage racks

        public static bool Registered => _registered;

        /// <summary>Call once the game's item registry is ready. Safe to call repeatedly.</summary>
        public static bool TryRegister()
        {
            if (_registered)
                return true;
            // Once registered, every call returns true at once without touching the registry.
            if (Time.unscaledTime < _nextAttempt)
                return false;
            // The deadline is moved before the readiness check, so an unready registry is probed
            // once per second rather than every frame.
            _nextAttempt = Time.unscaledTime + 1f;

            // The registry isn't ready until the game's own items are in it.
            try
            {
                // The presence of a stock item is taken as the readiness signal; an exception from
                // the registry also counts as not ready.
                if (!Registry.InstanceExists || !Registry.ItemExists("grandfatherclock"))
                    return false;
            }
            catch
            {
                return false;
            }

            // Runs before the item loop; RenderIcon later instantiates spec.Template to take
            // pictures.
            Catalog.BuildTemplates();

            int created = 0;
            foreach (var spec in Catalog.Items)
            {
                try
                {
                    // Each item gets its own equippable, named from Kit.Prefix plus the id, which
                    // the definition below references.
                    Equippable equippable = ItemCreator.CreateEquippableBuilder()
                        .CreateBasicEquippable(Kit.Prefix + "Equippable_" + spec.Id)
                        .WithInteraction(true, true)
                        .Build();

                    StorableItemDefinition def = ItemCreator.CreateBuilder()
                        .WithBasicInfo(spec.Id, spec.Name, spec.Description, ItemCategory.Furniture)
                        .WithPricing(spec.Price * Mathf.Max(0f, Kit.PriceMultiplier()), 0.5f)
                        .WithStackLimit(spec.StackLimit)
                        .WithIcon(Models.FallbackIcon(spec.IconColor))
                        .WithEquippable(equippable)
                        .Build();

                    if (def != null)
                    {
                        Definitions[spec.Id] = def;
                        created++;
                    }
                }
                catch (Exception ex)
                {
                    // A failed item is logged and skipped; the remaining items still register.
                    Kit.Log?.Error($"Couldn't create '{spec.Name}': {ex.Message}");
                }
            }

            // Must follow the loop, since it walks Definitions and fetches each id back from the
            // registry.
            FixShopSettings();

            // Set even when nothing was created, so a total failure is not retried.
            _registered = true;
            Kit.Log?.Msg($"Registered {created} item(s).");
            return true;
        }

        // A fresh definition is new to the game: it ships without the shop tabs and storage
        // model of a real item, and some states inspect those. Give anything missing them a
        // sane borrowed setup so nothing faults later.
        private static void FixShopSettings()
        {
            // Shop tabs are borrowed from the stock large storage rack. If that item is missing or
            // has no tabs, our items keep whatever tabs they were built with.
            Il2CppSystem.Collections.Generic.List<ShopCategory> someShopTabs = null;
            try
            {
                var book = Registry.GetItem<Il2CppScheduleOne.ItemFramework.StorableItemDefinition>("largestoragerack");
                if (book != null && book.ShopCategories != null && book.ShopCategories.Count > 0)
                    someShopTabs = book.ShopCategories;
            }
            catch
            {
            }

            foreach (string id in Definitions.Keys)
            {
                try
                {
                    // The registry's entry is edited, fetched by id; ids the registry doesn't know
                    // are skipped.
                    var def = Registry.GetItem<Il2CppScheduleOne.ItemFramework.StorableItemDefinition>(id);
                    if (def == null)
                        continue;

                    // Lets the items be bought regardless of the player's level.
                    def.RequiresLevelToPurchase = false;

                    // Every definition receives the rack's tab list.
                    if (someShopTabs != null)
                        def.ShopCategories = someShopTabs;

                    // Storage racks read this footprint; without one they fault on screen.
                    if (BadStored(def.StoredItem))
                    {
                        // If no fallback exists, the definition keeps its empty footprint.
                        var borrowed = StoredFallback();
                        if (borrowed != null)
                            def.StoredItem = borrowed;
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// A footprint counts as usable only when the stored model exists and lists at least one
        /// coordinate-tile pair. A read that throws counts as unusable.
        /// </summary>
        private static bool BadStored(StoredItem stored)
        {
            if (stored == null)
                return true;
            try
            {
                var pairs = stored._coordinateFootprintTilePairs;
                return pairs == null || pairs.Count == 0;
            }
            catch
            {
                return true;
            }
        }

        // A plain real item kept for its footprint settings.
        internal static StoredItem StoredFallback()
        {
            // Cached after the first successful lookup.
            if (_storedFallback != null)
                return _storedFallback;

            // Candidates are tried in this order, and the first with a usable footprint wins.
            string[] borrow = { "paracetamol", "flumedicine", "cuke", "energydrink", "baggie" };
            foreach (string one in borrow)
            {
                try
                {
                    var def = Registry.GetItem<Il2CppScheduleOne.ItemFramework.StorableItemDefinition>(one);
                    if (def != null && !BadStored(def.StoredItem))
                    {
                        _storedFallback = def.StoredItem;
                        break;
                    }
                }
                catch
                {
                }
            }

            // Null is not cached, so each later call repeats the search and the warning until a
            // candidate qualifies.
            if (_storedFallback == null)
                Kit.Log?.Warning("No stored model found for storage racks; our items may not show on racks.");
            return _storedFallback;
        }

        /// <summary>
        /// Only shop progress is cleared. Definitions, icons and the shop throttle deadline
        /// survive, so a new scene restocks its shops without registering again.
        /// </summary>
        public static void ResetForNewScene()
        {
            _shopsDone = false;
            _shopAttempts = 0;
        }

        /// <summary>
        /// With onlyWithFyb, both the store list and the stocked items are limited to specs flagged
        /// SoldWithFyb.
        /// </summary>
        public static void TryAddToShops(bool onlyWithFyb = false)
        {
            // Also waits until registration has produced at least one definition.
            if (_shopsDone || !_registered || Definitions.Count == 0 || Time.unscaledTime < _nextShopAttempt)
                return;
            _nextShopAttempt = Time.unscaledTime + 2f;
            _shopAttempts++;

            // A case-insensitive union of every store that any sold spec names; a spec whose
            // Stores is null uses Kit.Stores.
            var storeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ItemSpec spec in Catalog.Items)
            {
                if (spec.NotSold) continue;
                if (onlyWithFyb && !spec.SoldWithFyb) continue;

                foreach (string storeName in spec.Stores ?? Kit.Stores)
                    storeNames.Add(storeName);
            }

            // Nothing to sell anywhere means the work is done at once.
            if (storeNames.Count == 0)
            {
                _shopsDone = true;
                return;
            }

            int shopsFound = 0;

            foreach (string storeName in storeNames)
            {
                Shop shop = null;
                // A missing shop, or a lookup that throws, only skips that store for this pass.
                try { shop = ShopManager.GetShopByName(storeName); } catch { }
                if (shop == null) continue;

                shopsFound++;

                foreach (ItemSpec item in Catalog.Items)
                {
                    if (item.NotSold) continue;
                    if (onlyWithFyb && !item.SoldWithFyb) continue;
                    // An item goes only into the stores its own list names.
                    if (Array.IndexOf(item.Stores ?? Kit.Stores, storeName) < 0) continue;
                    ItemDefinition def;
                    if (!Definitions.TryGetValue(item.Id, out def)) continue;
                    try
                    {
                        // The HasItem check keeps retries and later passes from listing an item
                        // twice.
                        if (!shop.HasItem(item.Id))
                            shop.AddItem(def, null);
                    }
                    catch (Exception ex)
                    {
                        Kit.Log?.Warning($"Couldn't add {item.Name} to {storeName}: {ex.Message}");
                    }
                }
            }

            // Done when every store was found, or when some were found after more than ten passes.
            // For example, if two of three stores are found on pass 11, the search ends and the
            // third stays unstocked.
            if (shopsFound == storeNames.Count || (shopsFound > 0 && _shopAttempts > 10))
            {
                _shopsDone = true;
                Kit.Log?.Msg("For sale at " + string.Join(" and ", storeNames) + ".");
                return;
            }

            // Reached past pass 30 only when no store was found, since any find would already have
            // finished above. With the two-second throttle, that is at least about a minute of
            // polling.
            if (_shopAttempts > 30)
            {
                _shopsDone = true;
                Kit.Log?.Warning("Couldn't find the shops, so nothing is for sale this session.");
            }
        }

        /// <summary>Takes a picture of each model for its icon.</summary>
        public static IEnumerator RenderIcons()
        {
            // Skipped entirely only after a run that produced at least one icon.
            if (_iconsRendered) yield break;

            // Waits six unscaled seconds first, yielding every frame in the meantime.
            float startWait = Time.unscaledTime + 6f;
            while (Time.unscaledTime < startWait) yield return null;

            int done = 0;
            // Handle failed icons with retry logic.
            var failed = new List<ItemSpec>();

            foreach (ItemSpec spec in Catalog.Items)
            {
                if (RenderIcon(spec))
                    done++;
                else
                    failed.Add(spec);
                // One render per frame, so the cost is spread out.
                yield return null;
            }

            // Retry failed icons up to twice.
            for (int attempt = 0; attempt < 2 && failed.Count > 0; attempt++)
            {
                // Each retry round waits four seconds. By then, empty results have been added to
                // Backed, so PrepIcon gives them a board.
                float waitTime = Time.unscaledTime + 4f;
                while (Time.unscaledTime < waitTime) yield return null;
                // Walks backwards so that RemoveAt doesn't shift entries not yet visited.
                for (int i = failed.Count - 1; i >= 0; i--)
                {
                    if (RenderIcon(failed[i]))
                    {
                        done++;
                        failed.RemoveAt(i);
                    }
                    yield return null;
                }
            }

            // If every render failed, the flag stays false and a later start repeats the whole
            // run.
            _iconsRendered = done > 0;
        }

        // Gets a model ready for its picture: no particles, trails or lights, lines baked into
        // meshes, and either a board behind it or a turn that shows flat pieces better.
        private static void PrepIcon(GameObject go, bool backing)
        {
            try
            {
                foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer == null) continue;
                    // Compared by Il2Cpp type name, since the enumerated components are typed only
                    // as Renderer.
                    string typeName = renderer.GetIl2CppType().Name;
                    if (typeName == "ParticleSystemRenderer" || typeName == "TrailRenderer")
                        renderer.enabled = false;
                }

                foreach (LineRenderer line in go.GetComponentsInChildren<LineRenderer>(true))
                {
                    // Disabled lines and lines with fewer than two points are left alone.
                    if (line == null || !line.enabled || line.positionCount < 2) continue;

                    // Widened 2.5 times before baking, so the mesh is thicker than the live line.
                    line.widthMultiplier *= 2.5f;
                    var mesh = new Mesh();
                    line.BakeMesh(mesh, false);

                    var lineObject = new GameObject("IconLine");
                    // A world-space line bakes in world coordinates, so its holder sits at the
                    // world origin with no rotation. A local-space line bakes relative to its own
                    // transform, so the holder is parented there with an identity local pose.
                    if (line.useWorldSpace)
                    {
                        lineObject.transform.SetParent(go.transform, true);
                        lineObject.transform.position = Vector3.zero;
                        lineObject.transform.rotation = Quaternion.identity;
                    }
                    else
                    {
                        lineObject.transform.SetParent(line.transform, false);
                    }
                    lineObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                    lineObject.AddComponent<MeshRenderer>().sharedMaterial = line.sharedMaterial;
                    // The original is disabled so only the baked copy draws.
                    line.enabled = false;
                }

                foreach (Light light in go.GetComponentsInChildren<Light>(true))
                {
                    if (light != null)
                        light.enabled = false;
                }

                // Bounds cover only enabled renderers on active objects, gathered after the steps
                // above. Disabled particles and lines are therefore left out, while the baked line
                // meshes count.
                Bounds bounds = default(Bounds);
                bool any = false;
                foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(false))
                {
                    if (renderer == null || !renderer.enabled) continue;
                    if (!any)
                    {
                        bounds = renderer.bounds;
                        any = true;
                    }
                    else
                    {
                        bounds.Encapsulate(renderer.bounds);
                    }
                }

                if (any && backing)
                {
                    GameObject board = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    // Only the cube's mesh is kept; its collider is destroyed.
                    UnityEngine.Object.Destroy(board.GetComponent<Collider>());
                    board.transform.SetParent(go.transform, true);
                    // Placed just behind the model along its forward axis. With extents.z of 0.25,
                    // the board's center sits 0.27 behind the bounds center.
                    board.transform.position = bounds.center - go.transform.forward * (bounds.extents.z + 0.02f);
                    board.transform.rotation = go.transform.rotation;
                    // A model 1.0 wide and 0.5 tall gets a board 1.15 by 0.7 and 0.03 deep; tiny
                    // models get at least 0.3 per side.
                    board.transform.localScale = new Vector3(
                        Mathf.Max(0.3f, bounds.size.x + 0.15f),
                        Mathf.Max(0.3f, bounds.size.y + 0.2f),
                        0.03f);
                    var boardRenderer = board.GetComponent<Renderer>();
                    if (boardRenderer != null)
                        boardRenderer.sharedMaterial = Models.Mat("hb_iconboard", new Color(0.55f, 0.5f, 0.45f), 0f, 0.3f, null);
                }
                else if (any)
                {
                    // A piece whose height is under 18% of its wider horizontal size is tilted 50
                    // degrees about X around its center. For example, 2 by 0.1 by 1.5 tilts
                    // because 0.1 is under 0.36. A low piece whose depth is under 18% of its
                    // larger face size, with height under 0.35, is turned 25 degrees about Y
                    // instead.
                    Vector3 size = bounds.size;
                    float widest = Mathf.Max(size.x, size.z);
                    if (size.y < widest * 0.18f)
                        go.transform.RotateAround(bounds.center, Vector3.right, -50f);
                    else if (size.z < Mathf.Max(size.x, size.y) * 0.18f && size.y < 0.35f)
                        go.transform.RotateAround(bounds.center, Vector3.up, 25f);
                }
            }
            catch (Exception ex)
            {
                // A failure here is only logged, and the render goes ahead with whatever prep was
                // applied.
                Kit.Log?.Warning("icon prep: " + ex.Message);
            }
        }

        private static bool RenderIcon(ItemSpec spec)
        {
            GameObject model = null;
            try
            {
                // A spec's own model factory wins; otherwise a copy of its template is used.
                model = spec.IconModel != null ? spec.IconModel()
                    : spec.Template != null ? UnityEngine.Object.Instantiate(spec.Template)
                    : null;
                // With no model there is nothing to render, and this counts as success so it is
                // not retried.
                if (model == null)
                    return true;
                model.transform.SetParent(null, false);
                // Detached from any parent and placed 500 units below the origin before it is
                // activated.
                model.transform.position = new Vector3(0f, -500f, 0f);
                model.SetActive(true);
                PrepIcon(model, Backed.Contains(spec.Id));

                Sprite sprite = IconFactory.GenerateIconSprite(model.transform, 256, false, true, 0.8f);
                // An empty result marks the id in Backed and reports failure, so a retry round
                // renders it again with a board.
                if (sprite == null)
                {
                    Kit.Log?.Warning("Icon for " + spec.Name
                        + " came back empty, trying again on a backing board.");
                    Backed.Add(spec.Id);
                    return false;
                }

                // Flagged so Unity's unused-asset unloading doesn't free the sprite or its texture
                // while a definition still points at them.
                sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
                if (sprite.texture != null)
                    sprite.texture.hideFlags = HideFlags.DontUnloadUnusedAsset;

                // Assigned to the registry's definition, then shops are asked to refresh; a
                // refresh failure is ignored.
                var itemDef = Registry.GetItem<Il2CppScheduleOne.ItemFramework.ItemDefinition>(spec.Id);
                if (itemDef != null)
                    itemDef.Icon = sprite;

                try { ShopManager.RefreshItemIcon(spec.Id); } catch { }

                return true;
            }
            catch (Exception ex)
            {
                Kit.Log?.Warning("Icon for " + spec.Name + " couldn't be rendered: " + ex.Message);
                // Exceptions are logged but count as success, so the item is not retried.
                return true;
            }
            finally
            {
                // Destroys the rendered copy on every path once the model exists.
                if (model != null)
                    UnityEngine.Object.Destroy(model);
            }
        }
    }
}
