using HarmonyLib;
using MelonLoader;

namespace DrugPack;

// what one lab needs from the host: somewhere to log and a harmony to patch with,
// and the same callbacks a mod has on its own.
public abstract class LabModule
{
    /// <summary>
    /// Both are set by the host before OnInitializeMelon runs.
    /// </summary>
    public MelonLogger.Instance LoggerInstance { get; internal set; }
    public HarmonyLib.Harmony HarmonyInstance { get; internal set; }
    public virtual void OnInitializeMelon() { }
    public virtual void OnUpdate() { }
    public virtual void OnGUI() { }
    public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
}
