// Stand-in for S1API's phone apps (S1API.PhoneApp). At each save load S1API makes one instance of
// every PhoneApp subclass in the loaded mods, calls OnCreated, puts its icon (IconSprite, IconLabel)
// and an empty screen "App_<AppName>", the size of the phone's app area, on the local player's phone,
// and calls OnCreatedUI with that screen. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI.Phone;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace S1API.PhoneApp
{
    public abstract class PhoneApp
    {
        /// <summary>The apps made at the last save load.</summary>
        internal static readonly List<PhoneApp> Apps = new();

        /// <summary>The phone's app area, which an app's screen fills, in the phone canvas's pixels.</summary>
        static readonly Vector2 AppArea = new(1200f, 800f);

        GameObject _screen;

        protected abstract string AppName { get; }
        protected abstract string AppTitle { get; }
        protected abstract string IconLabel { get; }
        protected abstract string IconFileName { get; }
        protected virtual Sprite IconSprite => null;

        protected virtual void OnCreated() { }
        protected abstract void OnCreatedUI(GameObject container);

        /// <summary>Opens the phone on this app's screen.</summary>
        public void OpenApp()
        {
            var phone = PlayerSingleton<Phone>.Instance;
            if (phone != null) phone.IsOpen = true;
            if (_screen != null) _screen.SetActive(true);
        }

        internal static void CreateAll()
        {
            Apps.Clear();
            foreach (var asm in MelonMod.RegisteredMelons.Select(m => m.GetType().Assembly).Distinct())
                foreach (var t in asm.GetTypes().Where(t => t.IsSubclassOf(typeof(PhoneApp)) && !t.IsAbstract))
                {
                    try
                    {
                        var app = (PhoneApp)Activator.CreateInstance(t, true);
                        app.Create();
                        Apps.Add(app);
                    }
                    catch (Exception e) { MelonLogger.Error("Phone app " + t.FullName + " failed: " + e); }
                }
        }

        void Create()
        {
            OnCreated();
            var phone = PlayerSingleton<Phone>.Instance;
            var parent = phone != null ? phone.transform : null;

            var icon = new GameObject("Icon_" + AppName);
            icon.transform.SetParent(parent, false);
            icon.AddComponent<Image>().sprite = IconSprite;
            S1API.UI.UIFactory.Text("Label", IconLabel, icon.transform, 14, TextAnchor.LowerCenter, FontStyle.Normal);

            _screen = new GameObject("App_" + AppName);
            _screen.transform.SetParent(parent, false);
            _screen.AddComponent<RectTransform>().sizeDelta = AppArea;
            OnCreatedUI(_screen);
        }
    }
}
