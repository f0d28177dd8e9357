using System.Globalization;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Temperature;
using UnityEngine;

namespace EvlaTo.DordeTia
{
    // Drying racks go faster in the warm: the temperature at a point comes from every
    // air conditioner that is switched on, and is mapped onto the rack's warmth bracket
    // (1x at the minimum, the game's maximum multiplier at the top, linear in between).
    static class AcBoost
    {
        /// <summary>
        /// Sets _consts before the reads so a failing read is never retried. Each read is wrapped
        /// on its own, so a field that cannot be read keeps its default from the declarations
        /// below.
        /// </summary>
        static void Constants()
        {
            _consts = true;
            try { _ambient = TemperatureEmitter.DefaultAmbientTemperature; } catch { }
            try { _min = DryingRack.WARMTH_MIN_THRESHOLD; } catch { }
            try { _max = DryingRack.WARMTH_MAX_THRESHOLD; } catch { }
            try { _maxMult = DryingRack.MAX_DRY_MULTIPLIER; } catch { }
            // Keeps the warmth bracket at least a degree wide so InverseLerp has a range to work
            // on. For example, 20 and 20 become 20 and 21.
            if (_max <= _min + 0.01f) _max = _min + 1f;
            // Stops the multiplier from ever dropping below 1x, so warmth never slows a rack.
            if (_maxMult < 1f) _maxMult = 1f;
        }

        static float _scanAt = -1f;
        /// <summary>
        /// Defaults, used until Constants runs or when a game constant cannot be read.
        /// </summary>
        static float _ambient = 20f, _min = 20f, _max = 30f, _maxMult = 2f;
        static Il2CppStructArray<TemperatureEmitterInfo> _emitters;
        static bool _consts;

        // Every three seconds: the emitters of all air conditioners that are not off.
        static void Scan()
        {
            // The next scan is scheduled before the try, so a failing scan is also retried only
            // after three seconds.
            _scanAt = Time.unscaledTime + 3f;
            try
            {
                // Two passes: the first counts so the fixed-length array is sized exactly. The
                // filters in both loops must stay the same, or the array is overrun or left with
                // blank entries.
                var acs = Object.FindObjectsOfType<AirConditioner>();
                int n = 0;
                foreach (var a in acs)
                    if (a != null && a.CurrentMode != AirConditioner.EMode.Off && a.TemperatureEmitter != null) n++;
                var e = new Il2CppStructArray<TemperatureEmitterInfo>(n);
                int i = 0;
                foreach (var a in acs)
                {
                    if (a == null || a.CurrentMode == AirConditioner.EMode.Off || a.TemperatureEmitter == null) continue;
                    var em = a.TemperatureEmitter;
                    // The range is passed squared; a range of 5 goes in as 25.
                    e[i++] = new TemperatureEmitterInfo(em.Temperature, em.Range * em.Range, em.transform.position);
                }
                _emitters = e;
            }
            catch { _emitters = null; }
        }

        // Temperature for a point from the running air conditioners; the ambient
        // temperature when there are none.
        internal static float TempAt(Vector3 p)
        {
            if (!_consts) Constants();
            if (Time.unscaledTime >= _scanAt) Scan();
            // Covers both no running air conditioners and a scan that failed.
            if (_emitters == null || _emitters.Length == 0) return _ambient;
            try { return TemperatureAlgorithm.GetTemperatureAtPoint(_ambient, p, p, _emitters); }
            catch { return _ambient; }
        }

        // The drying multiplier for a point: 1x up to the warmth minimum, the maximum
        // multiplier from the warmth maximum up, linear in between.
        internal static float At(Vector3 p)
        {
            float t = TempAt(p);
            // InverseLerp clamps to 0..1, so the result stays between 1x and _maxMult. With 20-30
            // and a maximum of 2x, 25 C gives 0.5 and therefore 1.5x.
            return Mathf.Lerp(1f, _maxMult, Mathf.InverseLerp(_min, _max, t));
        }

        // Dev check: a fake air conditioner at the given temperature 1 m from the local
        // player, followed by the real reading there.
        public static string DevTest(string temp)
        {
            if (!_consts) Constants();
            var lp = Player.Local;
            Vector3 p = lp != null ? lp.transform.position : Vector3.zero;
            // Throws on text that is not a number. With the invariant culture, "25.5" always uses
            // a dot.
            float t = float.Parse(temp, CultureInfo.InvariantCulture);
            var fake = new Il2CppStructArray<TemperatureEmitterInfo>(1);
            // 25 is in the same squared form as the range in Scan, so it reads as 5.
            fake[0] = new TemperatureEmitterInfo(t, 25f, p + Vector3.right);
            float got = TemperatureAlgorithm.GetTemperatureAtPoint(_ambient, p, p, fake);
            // Reports true when the setting cannot be read.
            bool sys = true; try { sys = TemperatureUtility.TemperatureSystemEnabled; } catch { }
            float mul = Mathf.Lerp(1f, _maxMult, Mathf.InverseLerp(_min, _max, got));
            return "system " + sys + ", fake AC " + t + " C 1 m away -> " + got.ToString("0.0") + " C, x"
                + mul.ToString("0.00") + " (ambient " + _ambient + ", warm " + _min + "-" + _max + ", max x" + _maxMult
                + "); real: " + Dev(p);
        }

        /// <summary>
        /// TempAt may rescan first, so the emitter count matches the reading.
        /// </summary>
        internal static string Dev(Vector3 p)
        {
            float t = TempAt(p);
            return "temp " + t.ToString("0.0") + " C (ambient " + _ambient + ", warm " + _min + "-" + _max + "), x"
                + At(p).ToString("0.00") + " (max x" + _maxMult + "), emitters " + (_emitters != null ? _emitters.Length : 0);
        }
    }
}
