/*
 * Connects this mod to the shared FortifyApi runtime and drives the mod's work each frame. Init
 * stores the mod's identity in Kit, registers with FortifyApi and hooks scene load, save and
 * unload, so it must run before anything else here. Loaded and Unloaded reset and restore
 * Registration and Placement around each scene. Update does the per-frame work: it registers
 * items, adds them to shops, shows two one-time notices and runs placement. DrawHint draws the
 * on-screen hint. While Ok is false, both Update and DrawHint return without touching the game.
 */
using System;
using DP_EdiblesKitchen.ElleFen;
using HarmonyLib;
using Il2CppFishNet.Connection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.Core;
using Il2CppScheduleOne.Core.Attributes;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.Relation;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.ObjectScripts.WateringCan;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.PlayerTasks;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Property.Utilities.Power;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Persistence.Loaders;
using Il2CppScheduleOne.PlayerScripts.Health;
using Il2CppScheduleOne.PlayerScripts.Map;
using Il2CppScheduleOne.PlayerScripts.Movement;
using Il2CppScheduleOne.PlayerTasks.Approaches;
using Il2CppScheduleOne.VoiceOver;
using Il2CppScheduleOne.OverheadQuestIndicator;
using MelonLoader;
using MelonLoader.Preferences;
using Object = UnityEngine.Object;
using Schedule2;
using UnityEngine;

namespace DP_EdiblesKitchen.ZenroLix
{
    /// <summary>
    /// Plugs a content mod into the shared Fortify Your Base runtime. Each mod ships
    /// its own copy of these files under its own namespace; only the identifying
    /// strings differ per mod.
    /// </summary>
    internal static class Host
    {
        /// <summary>
        /// Gate for Update and DrawHint; while false, both return at once and do nothing else.
        /// </summary>
        public static bool Ok;

        // Said once, and only when FYB is really there.
        private static bool _linkedTold;

        // Where to buy it is told once.
        private static bool _whereTold;
        /// <summary>
        /// Shown once per session, only after FortifyApi.DataReady, and only when the linked note
        /// is not being used instead.
        /// </summary>
        public static string WhereToBuyNote;
        private static string _folder;
        private static string _linkedNote;
        private static System.Action _onLoaded;
        private static System.Action _onUnloaded;

        /// <summary>
        /// Text of the in-game notification for the linked case; the per-mod linkedNote passed to
        /// Init goes to the log instead.
        /// </summary>
        public static string LinkedInGameNote = "Fortify Your Base already sells these at the hardware stores.";

        /// <summary>Call once from a mod's MelonMod.OnInitializeMelon, before anything else.</summary>
        public static void Init(DrugPack.LabModule mod, string folder, string title, string prefix,
            string linkedNote = null, System.Action onLoaded = null, System.Action onUnloaded = null)
        {
            // _folder is also the MelonPreferences category name that the one-time notice flags
            // are stored under.
            _folder = folder;
            Kit.Log = mod.LoggerInstance;
            Kit.Prefix = prefix;
            Kit.Title = title;
            // For example, a mod type in namespace "A.B" gives "A.B.models.".
            Kit.ModelResourcePrefix = mod.GetType().Namespace + ".models.";
            FortifyApi.Init(mod, folder, title, Array.Empty<string>());
            _linkedNote = linkedNote;
            _onLoaded = onLoaded;
            _onUnloaded = onUnloaded;

            // The handlers are added with +=, so a second Init would add them again and each would
            // then run twice per event.
            FortifyApi.AfterLoad += Loaded;
            FortifyApi.BeforeSave += Placement.Save;
            FortifyApi.Unloaded += Unloaded;
        }

        /// <summary>
        /// Scene state is reset before saved placements are loaded; a failing mod hook is only
        /// logged, so icon rendering still starts as a coroutine.
        /// </summary>
        private static void Loaded()
        {
            Registration.ResetForNewScene();
            Placement.Load();
            try { _onLoaded?.Invoke(); }
            catch (System.Exception e) { Kit.Log?.Warning("Loading: " + e.Message); }
            Schedule2.Co.Start(Registration.RenderIcons());
        }

        private static void Unloaded()
        {
            // Errors from the mod's hook are swallowed so that Placement.Reset always runs.
            try { _onUnloaded?.Invoke(); } catch { }
            Placement.Reset();
        }

        /// <returns>Whether the kit ran in a game this frame.</returns>
        public static bool Update()
        {
            if (!Ok) return false;
            // Registration is tried every frame, even outside a game; if it throws, the timing
            // under "WK.Register" is not recorded.
            try { long t = Schedule2.Perf.Start(); Registration.TryRegister(); Schedule2.Perf.Stop("WK.Register", t); } catch { }

            if (!FortifyApi.InGame) return false;
            FortifyApi.Frame();

            // When FortifyApi is linked and a linked note exists, shops get TryAddToShops(true);
            // in every other case they get false.
            if (FortifyApi.Linked && _linkedNote != null)
            {
                if (!_linkedTold)
                {
                    // _linkedTold lasts only this session, while the saved preference in
                    // TellLinkedOnce keeps the in-game notice from showing again in later
                    // sessions.
                    _linkedTold = true;
                    Kit.Log?.Msg(_linkedNote);
                    TellLinkedOnce();
                }
                long t = Schedule2.Perf.Start();
                Registration.TryAddToShops(true);
                Schedule2.Perf.Stop("WK.Shops", t);
            }
            else
            {
                long t = Schedule2.Perf.Start();
                Registration.TryAddToShops(false);
                Schedule2.Perf.Stop("WK.Shops", t);
            }

            if (!_whereTold && WhereToBuyNote != null && FortifyApi.DataReady)
            {
                // The flag is set even when the linked note takes over, so the decision is made
                // only once.
                _whereTold = true;
                if (!FortifyApi.Linked || _linkedNote == null) TellWhereOnce();
            }

            try { long t = Schedule2.Perf.Start(); Placement.Update(); Schedule2.Perf.Stop("WK.Placement", t); }
            catch (System.Exception e)
            {
                // Logged only on frames where frameCount is a multiple of 600, so errors on other
                // frames go unreported.
                if (Time.frameCount % 600 == 0) Kit.Log?.Warning("Placement: " + e.Message);
            }

            // Needs dev keys enabled, LeftAlt held and DevGiveKey pressed this frame (U by
            // default).
            if (FortifyApi.DevKeys && FortifyApi.KeyHeld(KeyCode.LeftAlt) && FortifyApi.KeyDown(Kit.DevGiveKey))
                Placement.DevGive();
            return true;
        }

        private static void TellLinkedOnce()
        {
            try
            {
                // Gets or creates the category, then the bool entry; the notice shows only while
                // the entry is false, and the entry is saved as true at once, so it shows once
                // across sessions. Any error is swallowed.
                MelonPreferences_Category c = MelonPreferences.GetCategory(_folder)
                                              ?? MelonPreferences.CreateCategory(_folder, Kit.Title);
                MelonPreferences_Entry<bool> told = c.GetEntry<bool>("LinkedNoticeShown")
                                                    ?? c.CreateEntry("LinkedNoticeShown", false, "Linked notice shown",
                                                        "Set once the in-game note about Fortify Your Base has been shown.", true);
                if (!told.Value) { told.Value = true; FortifyApi.Notify(Kit.Title, LinkedInGameNote); MelonPreferences.Save(); }
            }
            catch { }
        }

        private static void TellWhereOnce()
        {
            try
            {
                // Same pattern as TellLinkedOnce, but with its own "WhereNoticeShown" entry and
                // WhereToBuyNote as the text.
                MelonPreferences_Category c = MelonPreferences.GetCategory(_folder)
                                              ?? MelonPreferences.CreateCategory(_folder, Kit.Title);
                MelonPreferences_Entry<bool> told = c.GetEntry<bool>("WhereNoticeShown")
                                                    ?? c.CreateEntry("WhereNoticeShown", false, "Where-to-buy notice shown",
                                                        "Set once the in-game note about where the items are sold has been shown.", true);
                if (!told.Value) { told.Value = true; FortifyApi.Notify(Kit.Title, WhereToBuyNote); MelonPreferences.Save(); }
            }
            catch { }
        }

        public static void DrawHint()
        {
            if (!Ok || !FortifyApi.InGame) return;
            try
            {
                FortifyApi.Hint(Placement.Hint);
                PickupHold.Draw();
            }
            catch { }
        }
    }
}
