/*
 * Shows every owned place in a phone app and offers to rent it out, take it back or evict. A
 * once-a-second coroutine redraws the list whenever Rentals.Version or the day differs from the
 * last drawn value or the text scale changed, and buttons redraw it at once. All data (stage, lease, rent,
 * items, workers, host or guest) comes from Rentals, and all layout goes through PhoneUi, scaled
 * by PhoneUi.K. Button actions call Rentals.List or Rentals.Cancel, and the returned message
 * replaces the help line until the next action.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.UI;
using MelonLoader;
using S1API.Entities;
using S1API.PhoneApp;
using S1API.Time;
using S1API.Utils;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Landlord
{
    public sealed class LandlordApp : PhoneApp
    {
        static Sprite _icon;
        /// <summary>
        /// Built on first use and cached in a static, so every app instance shares one sprite.
        /// </summary>
        public static Sprite Icon { get { if (_icon != null) return _icon; return _icon = MakeIcon(); } }

        protected override string AppName => "EldeLio_Landlord";
        protected override string AppTitle => "Landlord";
        protected override string IconLabel => "Landlord";
        protected override string IconFileName => AppName + ".png";
        protected override Sprite IconSprite => Icon;

        RectTransform _list;
        RectTransform _vp;
        Text _head, _income, _title;
        string _msg = "";
        /// <summary>
        /// Last drawn Rentals.Version; -1 forces the next loop tick or click to redraw.
        /// </summary>
        int _shown = -1;
        // The day last drawn, as the rows count days from it.
        int _day;
        /// <summary>
        /// Text scale used for the last layout. It starts at -1, below any clamped K (1 to 1.5), so
        /// the first check always redraws.
        /// </summary>
        float _k = -1f;
        /// <summary>
        /// Set in OnCreated so the static DevOpen can reach the app; it stays null until then.
        /// </summary>
        static LandlordApp _me;

        static readonly Color Green = new Color(0.2f, 0.62f, 0.34f);
        static readonly Color Amber = new Color(0.86f, 0.62f, 0.18f);
        static readonly Color Blue = new Color(0.25f, 0.52f, 0.92f);
        static readonly Color Grey = new Color(0.4f, 0.42f, 0.46f);
        static readonly Color Red = new Color(0.72f, 0.24f, 0.18f);

        protected override void OnCreated() { base.OnCreated(); _me = this; }

        /// <summary>
        /// Returns a short status string instead of throwing: "opened", "no app" when no instance
        /// exists yet, or the exception message.
        /// </summary>
        public static string DevOpen()
        {
            try
            {
                Singleton<GameplayMenu>.Instance.Open();
                if (_me != null) _me.OpenApp();
                return _me == null ? "no app" : "opened";
            }
            catch (Exception e) { return "open: " + e.Message; }
        }

        protected override void OnCreatedUI(GameObject container)
        {
            try
            {
                // Build order matters: List must run before LastViewport is read, because that
                // static holds the viewport of the most recent List call. The list top of 118 px
                // matches what Header places at K = 1.
                GameObject root = PhoneUi.Stretch("LandlordRoot", container.transform, PhoneUi.Bg);
                _title = PhoneUi.Label(root.transform, "LANDLORD", 34, FontStyle.Bold, Color.white, TextAnchor.UpperLeft);
                _income = PhoneUi.Label(root.transform, "", 24, FontStyle.Bold, new Color(0.45f, 0.9f, 0.55f), TextAnchor.UpperRight);
                _head = PhoneUi.Label(root.transform, "", 20, FontStyle.Normal, PhoneUi.Sub, TextAnchor.UpperLeft);
                _list = PhoneUi.List(root.transform, 118f);
                _vp = PhoneUi.LastViewport;
                _shown = -1;
                // The coroutine is started here and has no stop condition; it checks _list each
                // tick before redrawing.
                MelonCoroutines.Start(Loop());
            }
            catch (Exception e) { Rentals.WarnOnce("app screen", e); }
        }

        IEnumerator Loop()
        {
            while (true)
            {
                // The try sits inside the loop so that one failed redraw goes to WarnOnce and the
                // next tick still runs.
                try { if (_list != null && (_shown != Rentals.Version || _day != Rentals.Today || !Mathf.Approximately(_k, PhoneUi.K))) Fill(); }
                catch (Exception e) { Rentals.WarnOnce("app list", e); }
                yield return new WaitForSeconds(1f);
            }
        }

        // The phone rows share the modpack's text-size setting, so the title, help text, rows and
        // buttons all grow together when that setting changes.
        void Header()
        {
            // Bands stack from the top and grow with K. At K = 1 the title spans -58..-12, the
            // help text -112..-58, and the list starts at -118. At K = 1.5 these become -81..-12,
            // -161..-81 and -167.
            float K = PhoneUi.K; _k = K;
            _title.fontSize = _title.resizeTextMaxSize = PhoneUi.Sz(34);
            _income.fontSize = _income.resizeTextMaxSize = PhoneUi.Sz(24);
            _head.fontSize = _head.resizeTextMaxSize = PhoneUi.Sz(20);
            PhoneUi.Place(_title.rectTransform, 0f, 1f, 0.55f, 1f, 22f, -12f - 46f * K, 0f, -12f);
            PhoneUi.Place(_income.rectTransform, 0.45f, 1f, 1f, 1f, 0f, -12f - 46f * K, -22f, -16f);
            PhoneUi.Place(_head.rectTransform, 0f, 1f, 1f, 1f, 22f, -14f - 98f * K, -22f, -14f - 46f * K);
            PhoneUi.Place(_vp, 0f, 0f, 1f, 1f, 16f, 14f, -16f, -20f - 98f * K);
        }

        void Fill()
        {
            // Recorded before drawing, so a Version bump during the redraw still triggers another
            // one on the next tick.
            _shown = Rentals.Version; _day = Rentals.Today;
            Header();
            PhoneUi.Clear(_list);

            List<Property> owned = Rentals.Owned();
            float total = 0; int rented = 0;
            // Only Rented places count toward weekly income. Listed and Leaving places are shown
            // but add nothing, and with no rented place the income label is blank.
            foreach (Property p in owned) if (Rentals.StageOf(p) == Stage.Rented) { total += Rentals.Rent(p); rented++; }
            _income.text = total > 0 ? "$" + total.ToString("N0") + " a week" : "";

            string hint = Rentals.IsGuest ? "Only the host can rent out places in co-op."
                : owned.Count == 0 ? "You don't own a place you can rent out yet. Fronts like the laundromat stay yours for laundering."
                : "Tenants pay 5% of what a place cost, every week, into your bank account.";
            // A message from the last button press replaces the hint in bold white through rich
            // text. It is never cleared here, so it stays until another action sets it.
            _head.text = string.IsNullOrEmpty(_msg) ? hint : "<color=#FFFFFF><b>" + _msg + "</b></color>";

            foreach (Property p in owned) Row(p);
        }

        void Row(Property p)
        {
            Lease lz = Rentals.LeaseOf(p);
            Stage st = Rentals.StageOf(p);
            int now = Rentals.Today;
            int items = Rentals.Items(p), wk = Rentals.Workers(p);

            string status; Color col;
            switch (st)
            {
                case Stage.Listed:
                    // Days left are clamped at 0, so an overdue day reads "today". For example,
                    // lz.Day 12 and Today 10 gives "in 2 days".
                    int inD = Math.Max(0, lz.Day - now);
                    status = "On the market. Tenant moves in " + (inD <= 0 ? "today" : inD == 1 ? "tomorrow" : "in " + inD + " days") + ".";
                    col = Amber; break;
                case Stage.Rented:
                    int dueD = Math.Max(0, lz.Day - now);
                    status = "Rented. Next rent " + (dueD <= 0 ? "today" : dueD == 1 ? "tomorrow" : "in " + dueD + " days") + ".  Collected $" + lz.Paid.ToString("N0");
                    col = Blue; break;
                case Stage.Leaving:
                    int outD = Math.Max(0, lz.Day - now);
                    status = "Tenant moving out " + (outD <= 0 ? "today" : outD == 1 ? "tomorrow" : "in " + outD + " days") + ".";
                    col = Grey; break;
                default:
                    if (items > 0 || wk > 0) { status = "In use: " + items + " item" + (items == 1 ? "" : "s") + (wk > 0 ? ", " + wk + " worker" + (wk == 1 ? "" : "s") : "") + ". Clear it out to rent it."; col = Grey; }
                    else { status = "Empty and ready to rent."; col = Green; }
                    break;
            }

            GameObject row = PhoneUi.Row(_list, 104f, col);
            // bw is the button width from PhoneUi.Button (196 scaled by K capped at 1.25) plus 34
            // px. The button sits 16 px in from the right, which leaves an 18 px gap before the
            // text. At K = 1.5, bw = 196 × 1.25 + 34 = 279.
            float K = PhoneUi.K, bw = 196f * Mathf.Min(K, 1.25f) + 34f;

            // the name takes the space above the line, so its size is free
            PhoneUi.Place(PhoneUi.Label(row.transform, Rentals.Name(p) + "  <color=#9FE3AE>$" + Rentals.Rent(p).ToString("N0") + "/week</color>",
                28, FontStyle.Bold, Color.white, TextAnchor.LowerLeft).rectTransform, 0f, 0.5f, 1f, 1f, 26f, 0f, -bw, -8f);

            // the status can wrap, so it takes the room below the line rather than being cut off
            PhoneUi.Place(PhoneUi.Label(row.transform, status, 21, FontStyle.Normal, PhoneUi.Sub, TextAnchor.UpperLeft).rectTransform,
                0f, 0f, 1f, 0.5f, 26f, 6f, -bw, -2f);

            string label = null; Color c = Green;
            if (!Rentals.IsGuest)
            {
                // A free place only offers renting when it has no items and no workers. Leaving
                // places and guests get no button.
                if (st == Stage.Free && items == 0 && wk == 0) { label = "Rent it out"; c = Green; }
                else if (st == Stage.Listed) { label = "Take it back"; c = new Color(0.62f, 0.48f, 0.16f); }
                else if (st == Stage.Rented) { label = "Evict"; c = Red; }
            }
            if (label != null)
            {
                Button b = PhoneUi.Button(row.transform, label, c, 196f, 60f);
                // The lambda keeps the stage as it was when drawn: Free calls List, and both
                // Listed and Rented call Cancel.
                Property prop = p; Stage now2 = st;
                ButtonUtils.AddListener(b, () =>
                {
                    try { _msg = now2 == Stage.Free ? Rentals.List(prop) : Rentals.Cancel(prop); } catch (Exception e) { Rentals.WarnOnce("button", e); }
                    // Forces an immediate redraw rather than waiting up to a second for the loop.
                    _shown = -1; Fill();
                });
            }
        }

        static Sprite MakeIcon()
        {
            // Paints a 128×128 icon pixel by pixel. y counts up from the texture's bottom edge,
            // and later shapes overwrite earlier ones.
            const int S = 128; var px = new Color32[S * S];
            Color32 bg = new Color32(38, 58, 92, 255), door = new Color32(245, 242, 232, 255), dark = new Color32(38, 58, 92, 255), gold = new Color32(242, 186, 64, 255);
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    Color32 c = bg;
                    if (x >= 30 && x <= 98 && y >= 22 && y <= 66) c = door;                 // house frame
                    // Triangle whose half-width shrinks as y rises: 44.85 px at y = 65 and 1.15 px
                    // at y = 103.
                    if (y > 64 && y < 104 && Mathf.Abs(x - 64f) < (104 - y) * 1.15f) c = door; // roof
                    if (x >= 56 && x <= 72 && y >= 22 && y <= 48) c = dark;                  // door
                    float dx = x - 92f, dy = y - 36f;
                    // Ring between radius √30 ≈ 5.5 and √110 ≈ 10.5 around (92, 36).
                    if (dx * dx + dy * dy < 110f && dx * dx + dy * dy > 30f) c = gold;        // key ring
                    if (x >= 70 && x <= 84 && y >= 33 && y <= 39) c = gold;                  // key stem
                    px[y * S + x] = c;
                }
            var tex = new Texture2D(S, S, TextureFormat.RGBA32, false);
            // The managed pixels are copied element by element into an Il2Cpp array, because
            // SetPixels32 is called with that array type.
            var arr = new Il2CppStructArray<Color32>(px.Length); for (int i = 0; i < px.Length; i++) arr[i] = px[i];
            // DontUnloadUnusedAsset on both texture and sprite keeps the cached icon from being
            // unloaded as an unused asset.
            tex.SetPixels32(arr); tex.Apply(false); tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            var sprite = Sprite.Create(tex, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), 100f); sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return sprite;
        }
    }
}
