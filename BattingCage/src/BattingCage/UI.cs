/*
 * Two static helpers that are run each frame. LoadScreen shows a picture and a message. It prefers
 * the game's LoadingScreen singleton: it swaps in a one-sprite background array and keeps
 * repainting it while open, and after Close it waits two seconds before putting the saved
 * backgrounds back. If that screen is missing, already open or throws, it fades in its own overlay
 * instead, which Draw paints and so must be called from an OnGUI pass. NightLook saves the sun,
 * ambient and fog settings when the night pref first applies at the park, overwrites them every
 * LateUpdate, shows an inside-out sky sphere, and restores everything when the conditions stop
 * holding.
 */
using UnityEngine;
using UnityEngine.Rendering;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI;
using ElleFen;

namespace BattingCage
{
    // The loading screen. While something takes a while, this puts the park picture on the game's own
    // loading screen and shows what is happening. If the game's screen is not available, it falls back
    // to an overlay of its own.
    internal static class LoadScreen
    {
        private static bool _open, _game, _overlay, _closing;
        /// <summary>
        /// _restoreAt at or below zero means no restore is pending; Update only acts on a positive
        /// time.
        /// </summary>
        private static float _openedAt, _alpha, _restoreAt = -1f;
        private static string _message = "";
        private static LoadingScreen _ls;
        private static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<UnityEngine.Sprite> _savedBg, _savedCtx;
        private static Sprite _sprite;

        // True once the player can no longer see the world behind the loading screen.
        public static bool Covered
        {
            get
            {
                // The overlay counts as covering only once fully faded in, about 0.29 s at 3.5
                // alpha per second. The game screen counts once its group alpha reaches 0.99. If
                // that cannot be read, it counts 1.6 s after opening.
                if (!_open) return false;
                if (_overlay) return _alpha >= 0.999f;
                try { if (_ls != null && _ls.Group != null && _ls.Group.alpha >= 0.99f) return true; }
                catch { }
                return Time.unscaledTime - _openedAt > 1.6f;
            }
        }

        // Show the loading screen with our picture and message. picture may be null, in which case only
        // the message is shown.
        public static void Open(string message, Sprite picture)
        {
            _open = true; _closing = false; _openedAt = Time.unscaledTime;
            _message = message ?? ""; _sprite = picture;
            _game = false; _overlay = false;

            try
            {
                _ls = Singleton<LoadingScreen>.Instance;
                // When the game screen is already open, _game stays false, so the code below falls
                // back to the overlay.
                if (_ls != null && !_ls.IsOpen)           // never interrupt one that is already up
                {
                    if (picture != null)
                    {
                        // Keeps the game's own array so Restore can put it back. This only happens
                        // when a picture is given.
                        _savedBg = _ls.BackgroundImages;
                        var bg = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Sprite>(1) { [0] = picture };
                        _ls.BackgroundImages = bg;
                    }
                    _ls.Open(false);
                    Paint();                              // force the image on now
                    _game = true;
                }
            }
            catch (System.Exception e)
            {
                // Any exception from the game's screen ends up here, and the overlay path below
                // takes over.
                MelonLoader.MelonLogger.Msg("Floodlight Park: using its own loading screen (" + e.Message + ").");
                _game = false;
            }

            if (!_game)
            {
                _overlay = true; _alpha = 0f;             // fall back to our own overlay, fading in
            }
        }

        /// <summary>Paint our image and our message onto the game's loading screen.</summary>
        private static void Paint()
        {
            // This returns before the labels as well, so with a null picture the message is not
            // written onto the game's screen.
            if (_ls == null || _sprite == null) return;
            try
            {
                if (_ls.BackgroundImage1 != null && _ls.BackgroundImage1.sprite != _sprite) _ls.BackgroundImage1.sprite = _sprite;
                if (_ls.BackgroundImage2 != null && _ls.BackgroundImage2.sprite != _sprite) _ls.BackgroundImage2.sprite = _sprite;

                // Our message goes in the main label; the status label is emptied.
                if (_ls.LoadingMessageLabel != null && _ls.LoadingMessageLabel.text != _message)
                {
                    _ls.LoadingMessageLabel.text = _message;
                }
                // The status label is cleared so only our message shows.
                if (_ls.LoadStatusLabel != null && _ls.LoadStatusLabel.text != "") _ls.LoadStatusLabel.text = "";
            }
            catch { }
        }

        public static void Close()
        {
            // A second Close does nothing. Open sets _open again.
            if (!_open) return;
            _open = false;
            if (_game)
            {
                try { var l = _ls; if (l != null) l.Close(); } catch { }
                _game = false;
                _restoreAt = Time.unscaledTime + 2f;       // put the original images back once the fade has finished
            }
            // The overlay keeps drawing while Update fades its alpha to zero, and then Update
            // clears it.
            if (_overlay) _closing = true;
        }

        /// <summary>Close at once and put the original images back.</summary>
        public static void Reset()
        {
            // Unlike Close, this restores the backgrounds immediately instead of waiting out the
            // two-second fade.
            if (_game) { try { if (_ls != null && _ls.IsOpen) _ls.Close(); } catch { } }
            Restore();
            _closing = _overlay = _game = _open = false; _alpha = 0f;
        }

        private static void Restore()
        {
            // When no array was saved, the current backgrounds are left as they are.
            try { if (_ls != null && _savedBg != null) _ls.BackgroundImages = _savedBg; } catch { }
            _savedCtx = null; _savedBg = null; _restoreAt = -1f;
        }

        public static void Update()
        {
            // Example: Close at unscaled time 10 schedules the restore, which then runs on the
            // first Update at time 12 or later.
            if (_restoreAt > 0f && Time.unscaledTime >= _restoreAt) Restore();
            if (_overlay)
            {
                // Moves alpha toward 1 while open and toward 0 after Close, at 3.5 per second of
                // unscaled time, so pausing the game does not freeze the fade.
                _alpha = Mathf.MoveTowards(_alpha, _open ? 1f : 0f, Time.unscaledDeltaTime * 3.5f);
                if (_closing && _alpha <= 0.001f) _overlay = _closing = false;
            }
            if (_open && _game) Paint();               // keep ours up in case something puts the original back
        }

        public static void Draw()
        {
            // Draws only in overlay mode. The game's own screen draws itself.
            if (!_overlay || _alpha <= 0.001f) return;             // fallback only
            float sw = Screen.width, sh = Screen.height;
            if (_sprite != null && _sprite.texture != null)
            {
                GUI.color = new Color(1f, 1f, 1f, _alpha);
                // ScaleAndCrop fills the whole screen while keeping the picture's aspect ratio,
                // cropping the overflow.
                GUI.DrawTexture(new Rect(0, 0, sw, sh), _sprite.texture, ScaleMode.ScaleAndCrop);
                GUI.color = Color.white;
            }
            else
            {
                // With no picture, a near-black navy fill covers the screen at the current alpha.
                Ui.Fill(new Rect(0, 0, sw, sh), new Color(0.02f, 0.03f, 0.07f, _alpha));
            }
            // A full-width band at 86% of screen height, 5% tall, with font size 2.6% of height.
            // At 1080 pixels high that is 1080 × 0.026 = 28.08, rounded to 28.
            Ui.Text(new Rect(0, sh * 0.86f, sw, sh * 0.05f), _message,
                Mathf.RoundToInt(sh * 0.026f), new Color(1f, 1f, 1f, _alpha), TextAnchor.MiddleCenter, true);
        }
    }
    /// <summary>
    /// Darkens the park into a night scene while the player is at the park, off the map, and the
    /// NightPark pref is on. It saves the game's lighting on entry and puts it back on exit or
    /// Reset.
    /// </summary>
    internal static class NightLook
    {
        private static bool _on;
        private static Light _sun;
        private static float _sunI;
        private static Color _sunC;
        private static SphericalHarmonicsL2 _probe;
        /// <summary>
        /// Fixed colours: Moon tints the sun, Ambient is the flat night fill light, and FogNight is
        /// the fog colour.
        /// </summary>
        private static Color _fogC, Moon = new Color(0.55f, 0.62f, 0.85f), Ambient = new Color(0.075f, 0.085f, 0.13f), FogNight = new Color(0.02f, 0.025f, 0.05f);
        private static bool _fog;
        private static float _fogDensity;
        private static GameObject _dome;

        internal static string Last = "never ran";
        private static int _calls;
        /// <summary>
        /// Builds a one-line status string for inspection, including the last Apply result held in
        /// Last.
        /// </summary>
        internal static string Debug()
        {
            Light s = Sun();
            return $"calls {_calls} on {_on} atPark {Park.AtPark} root {Park.Root != null} pref {CageCore.NightPark?.Value} sun {(s != null ? s.name + " " + s.intensity.ToString("0.00") : "none")} dome {(_dome != null && _dome.activeInHierarchy)} last: {Last}";
        }

        public static void LateUpdate()
        {
            _calls++;
            // Runs every frame. Any condition failing while night is on triggers one Restore,
            // since Restore clears _on.
            if (!Park.OnMap && Park.AtPark && Park.Root != null && CageCore.NightPark != null && CageCore.NightPark.Value) Apply();
            else if (_on) Restore();
        }

        private static Light Sun()
        {
            // The light is cached until Reset. RenderSettings.sun is tried first.
            if (_sun != null) return _sun;
            try { _sun = RenderSettings.sun; } catch { }
            // The fallback picks the first active directional light that FindObjectsOfType
            // returns.
            if (_sun == null) foreach (var l in Object.FindObjectsOfType<Light>()) if (l != null && l.type == LightType.Directional && l.isActiveAndEnabled) { _sun = l; break; }
            return _sun;
        }

        /// <summary>
        /// Failures are caught and recorded in Last instead of propagating out of LateUpdate.
        /// </summary>
        private static void Apply() { try { ApplyInner(); Last = "ok"; } catch (System.Exception e) { Last = e.GetType().Name + ": " + e.Message; } }
        private static void ApplyInner()
        {
            Light s = Sun();
            // Saving happens only on the first applied frame, so the stored values are the game's
            // own and not the night values set below.
            if (!_on)
            {
                _on = true;
                if (s != null) { _sunI = s.intensity; _sunC = s.color; }
                _probe = RenderSettings.ambientProbe; _fogC = RenderSettings.fogColor; _fog = RenderSettings.fog; _fogDensity = RenderSettings.fogDensity;
                Dome(true);
            }
            // The values are reapplied every frame so any change the game makes to the sun,
            // ambient or fog colour is overwritten again.
            if (s != null) { s.intensity = 0.07f; s.color = Moon; }      // a faint cool moon that keeps shadow shape
            // A default probe with only AddAmbientLight gives flat ambient light of that colour
            // from every direction.
            var p = default(SphericalHarmonicsL2);
            p.AddAmbientLight(Ambient);
            RenderSettings.ambientProbe = p;                     // dark ambient lighting
            RenderSettings.fogColor = FogNight;                  // objects fade into navy
        }

        private static void Restore()
        {
            _on = false;
            Light s = Sun();
            if (s != null) { s.intensity = _sunI; s.color = _sunC; }
            // Fog on/off and density are restored too, even though Apply does not change them.
            RenderSettings.ambientProbe = _probe; RenderSettings.fogColor = _fogC; RenderSettings.fog = _fog; RenderSettings.fogDensity = _fogDensity;
            Dome(false);
        }

        public static void Reset()
        {
            if (_on) Restore();
            _sun = null;
            // Destroying the dome means the next Apply builds a new one at the current
            // Park.Origin.
            if (_dome != null) Object.Destroy(_dome);
            _dome = null;
        }

        private static void Dome(bool show)
        {
            // Hiding keeps the object so it can be shown again without rebuilding the mesh.
            if (!show) { if (_dome != null) _dome.SetActive(false); return; }
            if (_dome == null)
            {
                _dome = new GameObject("bc_NightDome");
                _dome.transform.position = Park.Origin;
                var mf = _dome.AddComponent<MeshFilter>();
                var mr = _dome.AddComponent<MeshRenderer>();
                // Radius 240 with 24 rings and 48 segments gives 25 × 49 = 1225 vertices and 24 ×
                // 48 × 12 = 13824 triangle indices.
                mf.sharedMesh = InsideSphere(240f, 24, 48);
                mr.sharedMaterial = FortifyApi.Emissive("bc_nightsky", new Color(0.010f, 0.014f, 0.035f), new Color(0.012f, 0.017f, 0.04f), 0.4f);
                // The shell casts and receives no shadows, so it neither blocks the dim sun nor
                // darkens itself.
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
            }
            _dome.SetActive(true);
        }

        /// <summary>A UV sphere seen from the inside: normals face in, triangles are drawn on both sides.</summary>
        private static Mesh InsideSphere(float r, int rings, int segs)
        {
            // The grid has rings+1 rows and segs+1 columns, so the first and last columns sit at
            // the same position and close the seam.
            var v = new Vector3[(rings + 1) * (segs + 1)];
            var n = new Vector3[v.Length];
            var c = new Vector3();
            for (int i = 0; i <= rings; i++)
            {
                // t runs from 0 at the top pole (y = r) to π at the bottom, and p runs once around
                // the vertical axis.
                float t = Mathf.PI * i / rings;
                for (int j = 0; j <= segs; j++)
                {
                    float p = 2 * Mathf.PI * j / segs;
                    c = new Vector3(Mathf.Sin(t) * Mathf.Cos(p), Mathf.Cos(t), Mathf.Sin(t) * Mathf.Sin(p));
                    v[i * (segs + 1) + j] = c * r;
                    // Normals point toward the centre so lighting treats the inner surface as the
                    // front.
                    n[i * (segs + 1) + j] = -c;
                }
            }
            var tri = new int[rings * segs * 12]; int k = 0;
            for (int i = 0; i < rings; i++) for (int j = 0; j < segs; j++)
            {
                // The quad corners are a and b on one ring and d and e directly below them on the
                // next ring.
                int a = i * (segs + 1) + j, b = a + 1, d = a + segs + 1, e = d + 1;
                tri[k++] = a; tri[k++] = b; tri[k++] = d;  tri[k++] = b; tri[k++] = e; tri[k++] = d;
                tri[k++] = a; tri[k++] = d; tri[k++] = b;  tri[k++] = b; tri[k++] = d; tri[k++] = e;   // reversed too, so it shows either way
            }
            // Bounds are set explicitly as a cube of side 2r around the mesh's local origin,
            // matching the sphere.
            return new Mesh { vertices = v, normals = n, triangles = tri, bounds = new Bounds(Vector3.zero, Vector3.one * r * 2) };
        }

    }
}
