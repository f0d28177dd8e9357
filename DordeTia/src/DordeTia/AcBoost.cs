/*
 * Gives drying racks a speed multiplier from the temperature at their position, including nearby
 * air conditioners. The game's warmth thresholds, max multiplier and ambient temperature are read
 * once. Air conditioners that are switched on are packed into an emitter array that is refreshed
 * every three seconds. TempAt passes that array to the game's TemperatureAlgorithm, and At maps
 * the result onto the multiplier range. DevTest and Dev report the figures for one point.
 */
using System.Globalization;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Temperature;
using UnityEngine;

namespace DordeTia;

// AC drying boost against the game's own temperature algorithm. The emitters list is rebuilt every three seconds, never inside the per rack call.
internal static class AcBoost
{
    private static Il2CppStructArray<TemperatureEmitterInfo> _emitters;
    private static float _scanAt = -1f;
    private static bool _consts;
    /// <summary>
    /// Defaults that stay in use whenever reading the game's constant fails.
    /// </summary>
    private static float _ambient = 20f;
    private static float _min = 20f;
    private static float _max = 30f;
    private static float _maxMult = 2f;

    private static void Constants()
    {
        // Each read sits in its own try, so one failure keeps the others. A max not above min
        // gives a range of one degree, and a multiplier below 1 becomes 1.
        _consts = true;
        try { _ambient = TemperatureEmitter.DefaultAmbientTemperature; } catch { }
        try { _min = DryingRack.WARMTH_MIN_THRESHOLD; } catch { }
        try { _max = DryingRack.WARMTH_MAX_THRESHOLD; } catch { }
        try { _maxMult = DryingRack.MAX_DRY_MULTIPLIER; } catch { }
        if (_max <= _min + 0.01f) _max = _min + 1f;
        if (_maxMult < 1f) _maxMult = 1f;
    }

    private static void Scan()
    {
        // The next scan time is set before the work, so a failing scan still waits three seconds
        // before trying again.
        _scanAt = Time.unscaledTime + 3f;
        try
        {
            // Two passes over the same result: the first counts the running units so the array has
            // an exact size, and the second fills it. Range is stored squared, so a range of 5 is
            // stored as 25.
            var acs = UnityEngine.Object.FindObjectsOfType<AirConditioner>();
            int n = 0;
            foreach (var a in acs)
                if (a != null && a.CurrentMode != AirConditioner.EMode.Off && a.TemperatureEmitter != null) n++;
            var arr = new Il2CppStructArray<TemperatureEmitterInfo>(n);
            int k = 0;
            foreach (var a in acs)
            {
                if (a == null || a.CurrentMode == AirConditioner.EMode.Off || a.TemperatureEmitter == null) continue;
                var e = a.TemperatureEmitter;
                arr[k++] = new TemperatureEmitterInfo(e.Temperature, e.Range * e.Range, e.transform.position);
            }
            _emitters = arr;
        }
        catch { _emitters = null; }
    }

    internal static float TempAt(Vector3 p)
    {
        if (!_consts) Constants();
        if (Time.unscaledTime >= _scanAt) Scan();
        // With no running air conditioner, or after a failed scan, the ambient temperature is used
        // as is.
        if (_emitters == null || _emitters.Length == 0) return _ambient;
        try { return TemperatureAlgorithm.GetTemperatureAtPoint(_ambient, p, p, _emitters); }
        catch { return _ambient; }
    }

    internal static float At(Vector3 p)
    {
        float t = TempAt(p);
        // InverseLerp clamps to 0..1. With 20-30 C and a max of x2, 25 C gives x1.5, anything at
        // or below 20 C gives x1, and anything at or above 30 C gives x2.
        float f = Mathf.InverseLerp(_min, _max, t);
        return Mathf.Lerp(1f, _maxMult, f);
    }

    public static string DevTest(string temp)
    {
        if (!_consts) Constants();
        var pl = Player.Local;
        var pos = pl != null ? pl.transform.position : Vector3.zero;
        // Parsed with the invariant culture, so "22.5" reads the same in any locale.
        float te = float.Parse(temp, CultureInfo.InvariantCulture);
        var arr = new Il2CppStructArray<TemperatureEmitterInfo>(1);
        // The fake emitter sits 1 m to the player's right with a squared range of 25, which
        // matches the squared value Scan stores.
        arr[0] = new TemperatureEmitterInfo(te, 25f, pos + Vector3.right);
        float t = TemperatureAlgorithm.GetTemperatureAtPoint(_ambient, pos, pos, arr);
        bool sys = true;
        // The report shows true when the flag can't be read.
        try { sys = TemperatureUtility.TemperatureSystemEnabled; } catch { }
        float f = Mathf.Lerp(1f, _maxMult, Mathf.InverseLerp(_min, _max, t));
        return $"system {sys}, fake AC {te} C 1 m away -> {t:0.0} C, x{f:0.00} (ambient {_ambient}, warm {_min}-{_max}, max x{_maxMult}); real: {Dev(pos)}";
    }

    internal static string Dev(Vector3 p)
    {
        float t = TempAt(p);
        return $"temp {t:0.0} C (ambient {_ambient}, warm {_min}-{_max}), x{At(p):0.00} (max x{_maxMult}), emitters {(_emitters != null ? _emitters.Length : 0)}";
    }
}
