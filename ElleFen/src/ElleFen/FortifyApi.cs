/*
 * Gives each add-on one static entry point to the game and to the companion base-building mod.
 * Wherever FybLink.Present is true, calls for keys, areas, shelters, tree clearings, songs and
 * logging are forwarded to that mod inside try blocks that swallow failures; otherwise they fall
 * back to local helpers or do nothing. Init must run first: it records the logger, folder and NPC
 * id prefixes, creates the settings, and subscribes OnLoaded, OnSaving and OnLeaving to the game's
 * lifecycle. OnLoaded fills _data from this add-on's per-save JSON file and raises AfterLoad,
 * OnSaving raises BeforeSave and writes _data back, and OnLeaving raises Unloaded and clears all
 * per-save state. Frame must be called once per rendered frame to drive UI capture, shared state,
 * the NPC draw pass, rain cover and tree cutting.
 */
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using System.Collections.Generic;
using System.Text.Json;
using HarmonyLib;
using System.Reflection;
using S1API.Lifecycle;

namespace ElleFen;

/// <summary>
/// The small set of things too expensive for any single add-on to carry on its
/// own: reading the same keys the game does, a layer of UI drawing on top of the
/// game's own, saving per save file, and seeing whether Fortify Your Base is
/// there or running without it. Each add-on holds a copy of this file rather
/// than sharing one library, so nothing has to be installed alongside it.
///
/// Each save file is stamped with when its game began; one found stale for the
/// save it sits beside is set aside as retired, and the add-on starts fresh.
/// </summary>
internal static class FortifyApi
{
    /// <summary>
    /// Null until Init runs, and Log uses a null-conditional call, so messages logged before Init
    /// are dropped without error.
    /// </summary>
    private static MelonLoader.MelonLogger.Instance _log;

    // Where this add-on keeps its files, and whether its developer's keys are on.
    private static string _folder;
    /// <summary>
    /// Created in Init; DevKeys treats a missing entry as off, so before Init only the companion
    /// mod's setting can turn developer keys on.
    /// </summary>
    private static MelonPreferences_Entry<bool> _devKeys;
    /// <summary>
    /// Starts as E and is replaced once in Init from the setting's text; UseKey returns it only
    /// when the companion mod is absent or reading that mod's key throws.
    /// </summary>
    private static KeyCode _use = KeyCode.E;

    /// <summary>
    /// Taken from the mod in Init and used only once, for Pins.Patch at the first save load.
    /// </summary>
    private static HarmonyLib.Harmony _harmony;
    /// <summary>
    /// _loaded is set by OnLoaded and cleared by OnLeaving, and it gates both InGame and DrawPass;
    /// _inGame is the answer cached for the current frame.
    /// </summary>
    private static bool _loaded, _inGame;
    /// <summary>
    /// Time.frameCount never goes below zero, so -1 guarantees that the first read of InGame does
    /// the real check.
    /// </summary>
    private static int _inGameFrame = -1;
    /// <summary>
    /// _iconItem is the item id chosen by SetNotifyIcon; _icon stays null until Notify resolves
    /// that id, and a null _icon makes the next Notify look it up again.
    /// </summary>
    private static string _iconItem;
    private static Sprite _icon;

    // ---------------------------------------------------------------- linkage
    /// <summary>Whether Fortify Your Base is there.</summary>
    public static bool Linked => FybLink.Present;
    /// <summary>
    /// Null when the companion mod is absent, and "?" when it is present but reading its version
    /// throws.
    /// </summary>
    public static string LinkedVersion => FybLink.Present ? Safe(FybLink.Version, "?") : null;

    /// <summary>Whether a save is loaded. Checked once a frame; every read in the same frame gets the same answer.</summary>
    public static bool InGame
    {
        get
        {
            // A second read in the same frame returns the cached value without touching
            // LoadManager.
            if (Time.frameCount == _inGameFrame)
            {
                return _inGame;
            }
            _inGameFrame = Time.frameCount;
            // The default is false, so an exception, or a read before the first load, reports that
            // no game is in progress.
            _inGame = false;
            if (_loaded)
            {
                try
                {
                    var lm = Singleton<LoadManager>.Instance;
                    _inGame = lm != null && lm.IsGameLoaded;
                }
                catch
                {
                }
            }
            return _inGame;
        }
    }

    /// <summary>Running as a client in someone else's game; a client's changes to this kind of game do not reach the host's.</summary>
    public static bool IsGuest
    {
        // Reports true only for a pure client. A host that also plays is both client and server,
        // so it counts as a host. When the networking query throws, the result is false, so the
        // add-on then behaves as the host.
        get
        {
            try
            {
                return Il2CppFishNet.InstanceFinder.IsClient && !Il2CppFishNet.InstanceFinder.IsServer;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// This is the plain negation of IsGuest, so it is also true when the networking state cannot
    /// be read.
    /// </summary>
    public static bool IsHost => !IsGuest;

    // --- dev testing (its own settings entry on each add-on) -----------------
    /// <summary>
    /// The add-on's own developer's keys, or the ones Fortify Your Base has on
    /// when it's there. Each add-on must call <see cref="Init"/> for its own to
    /// exist.
    /// </summary>
    public static bool DevKeys
    {
        get
        {
            // The entry is read into a local once, so the null check and the Value read use the
            // same object.
            var mine = _devKeys;
            // Either switch is enough. A throw while reading the companion mod's setting counts as
            // off through Safe.
            return (mine != null && mine.Value) || (FybLink.Present && Safe(FybLink.DevKeys, false));
        }
    }

    /// <summary>Set once this add-on's data for the loaded save has been read; cleared when the save is left.</summary>
    public static bool DataReady { get; private set; }

    /// <summary>
    /// The use key. With Fortify Your Base installed this is its key, so one
    /// setting covers every add-on.
    /// </summary>
    public static KeyCode UseKey => FybLink.Present ? Safe(FybLink.UseKey, _use) : _use;

    /// <summary>The songs Fortify Your Base offers; none without it.</summary>
    public static IReadOnlyList<(string name, AudioClip clip)> YourSongs
    {
        get
        {
            // Each path ends in the shared empty NoSongs list, whether the mod is absent, returns
            // null or throws, so callers never receive null.
            if (FybLink.Present)
            {
                try
                {
                    return FybLink.Songs() ?? NoSongs;
                }
                catch
                {
                }
            }
            return NoSongs;
        }
    }

    /// <summary>
    /// BeforeSave fires inside OnSaving before the file is written, so handlers can still call
    /// SetData; AfterLoad fires once the data is readable; Unloaded fires on leaving a save only if
    /// data had been read.
    /// </summary>
    public static event Action BeforeSave;
    public static event Action AfterLoad;
    public static event Action Unloaded;

    // --------------------------------------------------------------- lifecycle
    /// <summary>
    /// Called once, from an add-on's OnInitializeMelon: registers the add-on's
    /// settings, hooks the game's load, save and scene-change events, and keeps
    /// the mod's own Harmony instance for the patches applied at the first load.
    /// </summary>
    public static void Init(MelonMod mod, string folder, string title, params string[] keepDrawnIdPrefixes)
    {
        _log = mod.LoggerInstance;
        _folder = folder;
        // The prefixes are appended to DrawnIds, which DrawPass matches against NPC ids every two
        // seconds.
        DrawnIds.AddRange(keepDrawnIdPrefixes);
        // The category is named after the folder, so each add-on's settings live apart even though
        // every add-on carries this same code.
        var cat = MelonPreferences.CreateCategory(folder, title);
        _devKeys = cat.CreateEntry("DevKeys", false, "Developer keys",
            "Test keys (for the mod's author).", false, false, (MelonLoader.Preferences.ValueValidator)null, (string)null);
        // The setting's text is parsed only here, so a change to the use key setting is picked up
        // at the next start, not while playing.
        _use = Keys.Parse(cat.CreateEntry("UseKey", "E", "Use key",
            "Key for using things. With Fortify Your Base installed, its own use key is used instead.").Value, KeyCode.E);
        // These three handlers are the only places where the per-save data is loaded, written and
        // discarded.
        GameLifecycle.OnLoadComplete += OnLoaded;
        GameLifecycle.OnSaveStart += OnSaving;
        GameLifecycle.OnPreSceneChange += OnLeaving;
        // Patches are not applied here; OnLoaded applies them at the first save load.
        _harmony = mod.HarmonyInstance;
    }

    public static void Log(string msg) => _log?.Msg(msg);

    /// <summary>Once per rendered frame; everything that animates is driven from here.</summary>
    public static void Frame()
    {
        Ui.Capture();
        Shared.Update();
        // DrawPass limits itself to one pass every two seconds, so calling it every frame costs
        // little.
        DrawPass();
        RainCover.Update();
        TreeCut.Update();
    }

    /// <summary>
    /// The item whose icon notifications carry; the icon itself is looked up at
    /// the next notification.
    /// </summary>
    public static void SetNotifyIcon(string itemId)
    {
        // Clearing the cached sprite makes the next Notify resolve the icon for the new item.
        _iconItem = itemId;
        _icon = null;
    }

    public static void Notify(string title, string text)
    {
        try
        {
            var nm = Singleton<NotificationsManager>.Instance;
            // Without a notifications manager the message still reaches the log, as "title: text".
            if (nm == null)
            {
                Log(title + ": " + text);
                return;
            }
            // The lookup happens once per item. If the item is not found, _icon stays null and
            // each later Notify tries again.
            if (_icon == null && !string.IsNullOrEmpty(_iconItem))
            {
                try
                {
                    var def = Registry.GetItem<ItemDefinition>(_iconItem);
                    _icon = def != null ? def.Icon : null;
                }
                catch
                {
                }
            }
            nm.SendNotification(title, text, _icon, 6f, true);
        }
        catch (Exception e)
        {
            // Whatever fails, the message text still reaches the log, along with the exception's
            // message.
            Log($"{title}: {text} ({e.Message})");
        }
    }

    /// <summary>
    /// An event for Fortify Your Base's log; nothing happens without it.
    /// </summary>
    public static void LogEvent(string kind, string place, int crew, string outcome)
    {
        // Forwarded only when the companion mod is present; a throw inside it is swallowed.
        if (FybLink.Present)
        {
            try
            {
                FybLink.LogEvent(kind, place, crew, outcome);
            }
            catch
            {
            }
        }
    }

    // ----------------------------------------------------------------- saves
    // This add-on's data for the loaded save: a dictionary of strings, kept in a
    // file of its own per save.
    private static Dictionary<string, string> _data = new();
    private static string _file;
    private static bool _readThisSession;
    /// <summary>
    /// Returns null both for a null key and for a key never set; for example, GetData("x") is null
    /// until SetData("x", ...) is called.
    /// </summary>
    public static string GetData(string key) => key != null && _data.TryGetValue(key, out var v) ? v : null;
    public static void SetData(string key, string value)
    {
        if (key != null)
        {
            // A null value is stored as an empty string, so after SetData("x", null) a call to
            // GetData("x") returns "" rather than null, and the key is written on the next save.
            _data[key] = value ?? "";
        }
    }

    /// <summary>
    /// Static and never reset by OnLeaving, so Pins is patched once per game process however many
    /// saves are loaded.
    /// </summary>
    private static bool _patched;
    private static void OnLoaded()
    {
        _loaded = true;
        if (!_patched)
        {
            _patched = true;
            try { Pins.Patch(_harmony); } catch (Exception e) { Log("Pins: " + e.Message); }
        }
        // Starting from an empty dictionary means that nothing from the previously loaded save
        // survives, even if the read below fails.
        _data = new Dictionary<string, string>();
        // Null when the game reports no save path; the data then lives only in memory for this
        // session.
        _file = FileFor(SavePath());
        try
        {
            if (_file != null && System.IO.File.Exists(_file))
            {
                var doc = JsonSerializer.Deserialize<SaveDoc>(System.IO.File.ReadAllText(_file));
                // A file whose Created stamp SaveStamp judges stale for its location is retired,
                // and doc is dropped, so _data stays empty.
                if (doc != null && SaveStamp.IsStale(_file, doc.Created))
                {
                    Log("This is a new game in a save slot that was used before, so this mod starts fresh here (the old game's data was set aside).");
                    SaveStamp.Retire(_file);
                    doc = null;
                }
                // A document without Data leaves the empty dictionary in place.
                if (doc?.Data != null)
                {
                    _data = doc.Data;
                }
            }
            else if (_file != null)
            {
                // Migration is tried only when this add-on has no file of its own for the save.
                Migrate();
            }
        }
        catch (Exception e)
        {
            // A file that fails to parse leaves _data empty while the flags below are still set,
            // so the next save replaces that file.
            Log("Couldn't read the save (" + e.Message + "); starting fresh.");
        }
        _readThisSession = true;
        // DataReady is set before AfterLoad, so handlers can read GetData during the event.
        DataReady = true;
        Log(FybLink.Present ? "Linked up with Fortify Your Base " + LinkedVersion + "." : "Running on its own.");
        try
        {
            // A throwing handler is logged, and the load is otherwise treated as complete.
            AfterLoad?.Invoke();
        }
        catch (Exception e)
        {
            Log("Load: " + e.Message);
        }
    }

    /// <summary>
    /// The one-time step when there is no file of this mod's own for this save:
    /// the add-ons' data inside Fortify Your Base's save file is picked up, so
    /// nothing kept before the change to a file per save is lost. Never while
    /// that file is stale - its progress belongs to another game.
    /// </summary>
    private static void Migrate()
    {
        try
        {
            // The source file is looked up under the "HoldTheFort/Saves" folder with the same file
            // name that FileFor gave this add-on, so both must use the same naming scheme for
            // anything to be found.
            var from = System.IO.Path.Combine(MelonEnvironment.UserDataDirectory, "HoldTheFort", "Saves", System.IO.Path.GetFileName(_file));
            // SaveStamp.IsStale receives no Created value here, unlike in OnLoaded.
            if (!System.IO.File.Exists(from) || SaveStamp.IsStale(from, null))
            {
                return;
            }
            using var doc = JsonDocument.Parse(System.IO.File.ReadAllText(from));
            // Only a top-level "Addons" object is read; any other shape ends migration with
            // nothing taken.
            if (!doc.RootElement.TryGetProperty("Addons", out var was) || was.ValueKind != JsonValueKind.Object)
            {
                return;
            }
            int n = 0;
            foreach (var sub in was.EnumerateObject())
            {
                // Only string values are copied: from {"a":"x","b":3}, only "a" becomes "x" in
                // _data. Nothing is written here, so the copy reaches this add-on's own file at
                // the next save.
                if (sub.Value.ValueKind == JsonValueKind.String)
                {
                    _data[sub.Name] = sub.Value.GetString();
                    n++;
                }
            }
            if (n > 0)
            {
                Log("Picked up this save's progress from Fortify Your Base's save file.");
            }
        }
        catch (Exception e)
        {
            Log("Couldn't read Fortify Your Base's save file (" + e.Message + ").");
        }
    }

    /// <summary>Writes this add-on's data now, without waiting for the game to save.</summary>
    internal static void DevSave() => OnSaving();

    private static void OnSaving()
    {
        // Nothing is written until a load has read the data this session, and a guest never
        // writes; OnLeaving clears both flags, so a save during a scene change is skipped.
        if (!DataReady || !_readThisSession || IsGuest)
        {
            return;
        }
        try
        {
            // BeforeSave runs before serializing, so values that handlers set are included; a
            // handler that throws is logged and the save still goes ahead.
            BeforeSave?.Invoke();
        }
        catch (Exception e)
        {
            Log("Save: " + e.Message);
        }
        // If no path was known at load time, the path is resolved again here.
        var file = _file ?? FileFor(SavePath());
        if (file == null)
        {
            return;
        }
        try
        {
            // The whole document is written to a .tmp file first, so a failure while serializing
            // or writing leaves the existing file as it was.
            var tmp = file + ".tmp";
            System.IO.File.WriteAllText(tmp, JsonSerializer.Serialize(
                new SaveDoc { Created = SaveStamp.Current(), Data = _data },
                new JsonSerializerOptions { WriteIndented = true }));
            if (System.IO.File.Exists(file))
            {
                // File.Move in this form fails when the target exists, so the old file is deleted
                // just before the move.
                System.IO.File.Delete(file);
            }
            System.IO.File.Move(tmp, file);
        }
        catch (Exception e)
        {
            Log("Couldn't save: " + e.Message);
        }
    }

    /// <summary>
    /// The save being left: Unloaded is raised, and all of this file's per-game
    /// state is forgotten.
    /// </summary>
    private static void OnLeaving()
    {
        // Unloaded is raised only if a load finished reading; exceptions from its handlers are
        // swallowed.
        if (DataReady)
        {
            try
            {
                Unloaded?.Invoke();
            }
            catch
            {
            }
        }
        // Everything below is per-save state. Clearing it means the next OnLoaded starts clean and
        // OnSaving refuses to write until then.
        DataReady = false;
        _loaded = false;
        _readThisSession = false;
        _file = null;
        _data = new Dictionary<string, string>();
        Shared.Reset();
        Pins.Reset();
        Drawn.Clear();
        RainCover.Reset();
        TreeCut.Reset();
    }

    /// <summary>
    /// The save's own folder: the active save's path, or the loaded game's
    /// folder when there is none.
    /// </summary>
    private static string SavePath()
    {
        var lm = Singleton<LoadManager>.Instance;
        string path = null;
        try
        {
            path = lm != null ? lm.ActiveSaveInfo?.SavePath : null;
        }
        catch
        {
        }
        // An empty string counts as missing, so a blank active save path falls back to the loaded
        // game folder.
        if (string.IsNullOrEmpty(path))
        {
            try
            {
                path = lm != null ? lm.LoadedGameFolderPath : null;
            }
            catch
            {
            }
        }
        return path;
    }

    /// <summary>
    /// One file per save, named after its folder with a hash of the full path on
    /// the end. Without a save path there is no file, and data only survives the
    /// session.
    /// </summary>
    private static string FileFor(string savePath)
    {
        // Whitespace-only paths are treated like null, so there is no file and the data is not
        // persisted.
        if (string.IsNullOrWhiteSpace(savePath))
        {
            return null;
        }
        // Trailing separators are trimmed first, so "Saves/Slot1/" and "Saves/Slot1" produce the
        // same name and hash.
        var full = savePath.TrimEnd('/', '\\');
        var name = new System.Text.StringBuilder();
        // Characters other than letters, digits, '_' and '-' become '_', so a folder named "Slot
        // 1" is written as "Slot_1".
        foreach (char c in System.IO.Path.GetFileName(full))
        {
            name.Append(char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : '_');
        }
        // An FNV-1a hash over the lower-cased path with '/' separators, so case and separator
        // differences map to one file, while two folders with the same name at different paths get
        // different hashes.
        uint hash = 2166136261;
        foreach (char c in full.ToLowerInvariant().Replace('\\', '/'))
        {
            hash = (hash ^ c) * 16777619u;
        }
        // Falls back to the "FortifyAddon" folder when Init has not set one.
        var dir = System.IO.Path.Combine(MelonEnvironment.UserDataDirectory, _folder ?? "FortifyAddon", "Saves");
        System.IO.Directory.CreateDirectory(dir);
        // The hash is formatted as eight lowercase hex digits, giving names like
        // "Slot_1_0a1b2c3d.json".
        return System.IO.Path.Combine(dir, $"{name}_{hash:x8}.json");
    }

    // --------------------------------------------------------------- holding keys
    /// <summary>One press of a key, through the shared key reader.</summary>
    public static bool KeyDown(KeyCode k) => Keys.Down(k);

    /// <summary>The key as it stands: true for as long as it is held.</summary>
    public static bool KeyHeld(KeyCode k) => Keys.Held(k);

    /// <summary>
    /// A menu of our own that wants the keyboard - a naming box or a note. Sets
    /// the key reader's, the game's and, while it's there, Fortify Your Base's
    /// typing state at once.
    /// </summary>
    public static void Typing(bool on)
    {
        // Keys.Suppressed is set outside any try, and each later target has its own try, so a
        // failure in one does not stop the others from being set.
        Keys.Suppressed = on;
        try
        {
            GameInput.IsTyping = on;
        }
        catch
        {
        }
        if (FybLink.Present)
        {
            try { FybLink.Suppress(on); } catch { }
        }
    }

    // --------------------------------------------------------------- drawing
    private static readonly Dictionary<string, Material> Mats = new();

    /// <summary>
    /// A lit shader for the game's Universal Render Pipeline (Unity's own
    /// Standard shader draws magenta there), found at the first call.
    /// </summary>
    private static Shader _lit;
    private static Shader LitShader()
    {
        // The shader is looked up only once; later calls return the cached result.
        if (_lit != null)
        {
            return _lit;
        }
        _lit = Shader.Find("Universal Render Pipeline/Lit")
            ?? Shader.Find("Universal Render Pipeline/Simple Lit");
        if (_lit == null)
        {
            // Failing to find one by name, borrow the pipeline from something
            // already in the scene.
            foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (m != null && m.shader != null && m.shader.name.Contains("Lit"))
                {
                    _lit = m.shader;
                    break;
                }
            }
        }
        // Standard is the last resort, tried only when no shader name contains "Lit".
        _lit ??= Shader.Find("Standard");
        return _lit;
    }

    private static Material MakeMat(string key, Color color, float metallic, float smoothness, Color? emission)
    {
        // Materials are cached by key alone. The first call wins, so a later Mat("x", red) after
        // Mat("x", blue) returns the blue material. A destroyed material compares equal to null
        // and is rebuilt.
        if (Mats.TryGetValue(key, out var m) && m != null)
        {
            return m;
        }
        // The colour goes both into color and, below, into _BaseColor, so it shows whichever
        // property the shader reads.
        m = new Material(LitShader()) { name = "FYBA_" + key, color = color };
        // Each property is set only where the shader has it, so the same code
        // serves either pipeline's shader.
        if (m.HasProperty("_BaseColor"))
        {
            m.SetColor("_BaseColor", color);
        }
        if (m.HasProperty("_Metallic"))
        {
            m.SetFloat("_Metallic", metallic);
        }
        if (m.HasProperty("_Smoothness"))
        {
            m.SetFloat("_Smoothness", smoothness);
        }
        // _Glossiness receives the same smoothness value, for shaders that name it that way.
        if (m.HasProperty("_Glossiness"))
        {
            m.SetFloat("_Glossiness", smoothness);
        }
        if (emission.HasValue)
        {
            // The keyword is enabled even when the shader lacks _EmissionColor; only setting the
            // colour is skipped.
            m.EnableKeyword("_EMISSION");
            if (m.HasProperty("_EmissionColor"))
            {
                m.SetColor("_EmissionColor", emission.Value);
            }
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
        }
        // Keeps the cached material from being freed when unused assets are unloaded, for example
        // on a scene change.
        m.hideFlags = HideFlags.DontUnloadUnusedAsset;
        Mats[key] = m;
        return m;
    }

    public static Material Mat(string key, Color c, float metallic = 0f, float smoothness = 0.3f) =>
        MakeMat(key, c, metallic, smoothness, null);

    /// <summary>A material that glows by itself - for indicators.</summary>
    public static Material Emissive(string key, Color c, Color emission, float smoothness = 0.4f) =>
        MakeMat(key, c, 0f, smoothness, emission);

    /// <summary>A material glowing in its own colour - for markers.</summary>
    public static Material Glow(string key, Color c) => MakeMat(key, c, 0f, 0.5f, c * 2.5f);

    /// <summary>
    /// A primitive part: collider removed by default making it visual-only, so a
    /// ghost never becomes a thing the player walks into or aims at.
    /// </summary>
    public static GameObject Part(Transform parent, PrimitiveType type, Vector3 pos, Vector3 scale, Material m,
        Vector3? euler = null, bool collider = false, string name = null)
    {
        // CreatePrimitive always adds a collider. DestroyImmediate removes it at once, not at the
        // end of the frame, so it is never hit during the frame the part is made.
        var go = GameObject.CreatePrimitive(type);
        if (!collider)
        {
            UnityEngine.Object.DestroyImmediate(go.GetComponent<Collider>());
        }
        // With worldPositionStays false, pos, euler and scale below are all taken relative to the
        // parent.
        go.transform.SetParent(parent, false);
        go.transform.localPosition = pos;
        go.transform.localRotation = Quaternion.Euler(euler ?? Vector3.zero);
        go.transform.localScale = scale;
        // Setting sharedMaterial assigns the cached material itself, without Unity making a
        // per-renderer instance.
        go.GetComponent<MeshRenderer>().sharedMaterial = m;
        if (name != null)
        {
            go.name = name;
        }
        return go;
    }

    /// <summary>A filled screen rectangle, drawn through Ui.</summary>
    public static void UiFill(Rect r, Color c) => Ui.Fill(r, c);
    public static void UiFrame(Rect r, Color c, float t = 2f) => Ui.Frame(r, c, t);
    public static void UiText(Rect r, string s, int size, Color c, TextAnchor a = TextAnchor.MiddleCenter, bool bold = true) =>
        Ui.Text(r, s, size, c, a, bold, true);
    public static bool UiButton(Rect r, string label, bool enabled = true, bool selected = false, int size = 17) =>
        Ui.Button(r, label, enabled, selected, size);

    /// <summary>
    /// Freezes the player and frees the mouse for the duration of a menu,
    /// registered with the camera under the given name.
    /// </summary>
    public static void OpenMenu(string name)
    {
        try
        {
            // The camera registers the element under this name, so CloseMenu must be given the
            // same name to remove it.
            var cam = PlayerSingleton<PlayerCamera>.Instance;
            if (cam != null)
            {
                cam.AddActiveUIElement(name);
                cam.SetCanLook(false);
            }
        }
        catch
        {
        }
        try
        {
            var mv = PlayerSingleton<PlayerMovement>.Instance;
            if (mv != null)
            {
                mv.CanMove = false;
            }
        }
        catch
        {
        }
        // The cursor is freed even when the camera or the movement component is missing.
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    /// <summary>
    /// Turns looking and moving back on and locks the cursor, without regard to their state before
    /// OpenMenu.
    /// </summary>
    public static void CloseMenu(string name)
    {
        try
        {
            var cam = PlayerSingleton<PlayerCamera>.Instance;
            if (cam != null)
            {
                cam.RemoveActiveUIElement(name);
                cam.SetCanLook(true);
            }
        }
        catch
        {
        }
        try
        {
            var mv = PlayerSingleton<PlayerMovement>.Instance;
            if (mv != null)
            {
                mv.CanMove = true;
            }
        }
        catch
        {
        }
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }

    private static GUIStyle _hintStyle;

    /// <summary>
    /// A line of text in a dark box low on the screen, scaled to the screen's
    /// height and wrapped to fit.
    /// </summary>
    public static void Hint(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }
        float w = Screen.width, h = Screen.height;
        // Scale is the screen height over 1080, kept between 0.9 and 2. At 720 it becomes 0.9 and
        // the font 15; at 1080 it is 1 and 17; at 2160 it is 2 and 34.
        float k = Mathf.Clamp(h / 1080f, 0.9f, 2f);
        int sz = Mathf.RoundToInt(17 * k);
        // At 1920x1080 the box is min(1880, 840) = 840 wide; on narrow screens it keeps a 20-pixel
        // margin on each side.
        float width = Mathf.Min(w - 40f, 840f * k);
        float height = 34f * k;
        try
        {
            _hintStyle ??= new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, wordWrap = true };
            _hintStyle.fontSize = sz;
            // Text is measured at the inner width (24*k less, matching the text rect below) plus
            // 12*k of padding. If measuring fails, the single-line height of 34*k is kept.
            height = Mathf.Max(height, _hintStyle.CalcHeight(new GUIContent(text), width - 24f * k) + 12f * k);
        }
        catch
        {
        }
        // Centred horizontally with its top at 68% of the screen height, 734.4 pixels down at
        // 1080.
        var box = new Rect(w * 0.5f - width * 0.5f, h * 0.68f, width, height);
        Ui.Fill(box, new Color(0f, 0f, 0f, 0.55f));
        Ui.Text(new Rect(box.x + 12f * k, box.y, box.width - 24f * k, box.height), text, sz, Color.white,
            TextAnchor.MiddleCenter, true, true);
    }

    // ---------------------------------------------------------- answering by id
    /// <summary>
    /// Keeps an NPC drawn out to at least 130 units, however far the game would
    /// otherwise cull it.
    /// </summary>
    public static void KeepDrawn(NPC n)
    {
        // Only raises ranges, never lowers them; an avatar already drawn farther keeps its own
        // values.
        if (n == null)
        {
            return;
        }
        try
        {
            var av = n.Avatar;
            if (av == null)
            {
                return;
            }
            if (av._cullingRange < 130f)
            {
                av._cullingRange = 130f;
            }
            // The visibility range is stored squared, so it is compared with 130*130 = 16900.
            if (av._visibilityRangeSqr < 130f * 130f)
            {
                av._visibilityRangeSqr = 130f * 130f;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// NPCs whose IDs start with one of these prefixes are kept drawn; the
    /// registry is checked every two seconds, and each NPC once matched is
    /// remembered until the save is left.
    /// </summary>
    private static readonly List<string> DrawnIds = new();
    /// <summary>
    /// NPCs are remembered by native object pointer; the set is cleared only by OnLeaving.
    /// </summary>
    private static readonly HashSet<nint> Drawn = new();
    private static float _nextDraw;

    private static void DrawPass()
    {
        // Nothing runs without prefixes, before the next due time, or outside a loaded save.
        if (DrawnIds.Count == 0 || Time.unscaledTime < _nextDraw || !_loaded)
        {
            return;
        }
        // The next pass is due two seconds of unscaled time later, so slowed game time does not
        // delay it.
        _nextDraw = Time.unscaledTime + 2f;
        try
        {
            var reg = NPCManager.NPCRegistry;
            for (int i = 0; reg != null && i < reg.Count; i++)
            {
                var npc = reg[i];
                if (npc == null)
                {
                    continue;
                }
                // An NPC matched earlier skips the prefix test, but KeepDrawn is still applied to
                // it on every pass.
                bool keep = Drawn.Contains(npc.Pointer);
                if (!keep)
                {
                    // A null id is treated as empty, and an empty prefix matches every id.
                    string id = npc.ID ?? "";
                    foreach (var prefix in DrawnIds)
                    {
                        // The match is ordinal, so it is case-sensitive: "Guard" does not match
                        // "guard_1".
                        if (id.StartsWith(prefix, StringComparison.Ordinal))
                        {
                            keep = true;
                            break;
                        }
                    }
                    if (!keep)
                    {
                        continue;
                    }
                    Drawn.Add(npc.Pointer);
                }
                KeepDrawn(npc);
            }
        }
        catch
        {
        }
    }

    // ------------------------------------------------------------- areas & props
    /// <summary>
    /// Reserves an area, with an optional lot around it, through Fortify Your
    /// Base; nothing happens without it.
    /// </summary>
    public static void ReserveArea(string key, Vector3 centre, float radius, float lot = 0f)
    {
        // Forwarded only to the companion mod; without it the area is not reserved at all.
        if (FybLink.Present)
        {
            try { FybLink.ReserveArea(key, centre, radius, lot); } catch { }
        }
    }

    /// <summary>
    /// A build area with Fortify Your Base, optionally aligned to gridFrame;
    /// nothing happens without it.
    /// </summary>
    public static void AddBuildArea(string key, Func<Vector3, bool> inside, Transform gridFrame = null)
    {
        if (FybLink.Present)
        {
            try { FybLink.AddBuildArea(key, inside, gridFrame); } catch { }
        }
    }

    public static void RemoveBuildArea(string key)
    {
        if (FybLink.Present)
        {
            try { FybLink.RemoveBuildArea(key); } catch { }
        }
    }

    /// <summary>Keeps rain out of a shelter, through Fortify Your Base when it's there, on its own when it isn't.</summary>
    public static void AddShelter(string key, Func<Vector3, bool> inside)
    {
        // The shelter goes to exactly one of the two: the companion mod when present, or the local
        // RainCover otherwise.
        if (FybLink.Present)
        {
            try { FybLink.AddShelter(key, inside); } catch { }
        }
        else
        {
            RainCover.Add(key, inside);
        }
    }

    public static void RemoveShelter(string key)
    {
        // Removal follows the same presence test as AddShelter, so it reaches whichever side took
        // the shelter.
        if (FybLink.Present)
        {
            try { FybLink.RemoveShelter(key); } catch { }
        }
        else
        {
            RainCover.Remove(key);
        }
    }

    /// <summary>Trees cleared within a radius, through Fortify Your Base when it's there, on its own when it isn't.</summary>
    public static void AddTreeClearing(string key, Vector3 centre, float radius)
    {
        // Without the companion mod, the local TreeCut holds the clearing, and OnLeaving resets
        // it.
        if (FybLink.Present)
        {
            try { FybLink.AddTreeClearing(key, centre, radius); } catch { }
        }
        else
        {
            TreeCut.Add(key, centre, radius);
        }
    }

    public static void RemoveTreeClearing(string key)
    {
        if (FybLink.Present)
        {
            try { FybLink.RemoveTreeClearing(key); } catch { }
        }
        else
        {
            TreeCut.Remove(key);
        }
    }

    /// <summary>Parks the food truck through Fortify Your Base; false without it.</summary>
    public static bool ParkFoodTruck(string key, Vector3 pos, float yaw)
    {
        if (FybLink.Present)
        {
            // False covers both the mod's absence and a throw inside it, so callers cannot tell
            // those apart from a refused park.
            try { return FybLink.ParkFoodTruck(key, pos, yaw); } catch { }
        }
        return false;
    }

    public static void ReleaseFoodTruck(string key)
    {
        if (FybLink.Present)
        {
            try { FybLink.ReleaseFoodTruck(key); } catch { }
        }
    }

    public static bool FoodTruckParkedBy(string key)
    {
        if (FybLink.Present)
        {
            // False when the mod is absent or the call throws.
            try { return FybLink.FoodTruckParkedBy(key); } catch { }
        }
        return false;
    }

    public static void DevView(Vector3 from, Vector3 at)
    {
        // Both dev-view calls only act through the companion mod.
        if (FybLink.Present)
        {
            try { FybLink.DevView(from, at); } catch { }
        }
    }

    public static void DevViewEnd()
    {
        if (FybLink.Present)
        {
            try { FybLink.DevViewEnd(); } catch { }
        }
    }

    /// <summary>
    /// State shared between host and clients, and requests sent to the host.
    /// </summary>
    public static void ShareState(string key, string value) => Shared.Set(key, value);
    public static string SharedState(string key) => Shared.Get(key);
    public static void SendRequest(string key, string value) => Shared.Request(key, value);
    public static List<string> TakeRequests(string key)
    {
        // Listens for this key, then hands over what has arrived.
        Shared.Listen(key);
        return Shared.Take(key);
    }

    /// <summary>
    /// One shared empty list, returned by YourSongs through a read-only interface.
    /// </summary>
    private static readonly List<(string name, AudioClip clip)> NoSongs = new();

    /// <summary>Pins or unpins the NPC on a GameObject; see Pins.</summary>
    public static void Pin(GameObject npc, bool on)
    {
        try
        {
            // A GameObject without an NPC component, or a null one, is ignored without error.
            var n = npc != null ? npc.GetComponent<NPC>() : null;
            if (n != null)
            {
                Pins.Set(n, on);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Turns any exception from f into the fallback; used for every read of the companion mod's
    /// properties.
    /// </summary>
    private static T Safe<T>(Func<T> f, T fallback)
    {
        try
        {
            return f();
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// With default System.Text.Json options the property names become the JSON keys "Created",
    /// "Version" and "Data", so renaming one would stop older files from loading into it; Version
    /// is always written as 1.
    /// </summary>
    private sealed class SaveDoc
    {
        public string Created { get; set; }
        public int Version { get; set; } = 1;
        public Dictionary<string, string> Data { get; set; } = new();
    }
}
