// Stand-in for the engine loop's own state: the coroutine waits, the scene list, and the clock
// the host (stubs/MelonHost) advances a frame at a time. One scene is loaded; its roots are the
// root objects not kept by DontDestroyOnLoad.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("MelonLoader")]
[assembly: InternalsVisibleTo("MelonHost")]
[assembly: InternalsVisibleTo("Assembly-CSharp")]

namespace UnityEngine
{
    public class YieldInstruction : Il2CppSystem.Object
    {
        /// <summary>How long a coroutine waits here, in seconds of the unscaled clock.</summary>
        internal float Seconds;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        public WaitForSecondsRealtime(float seconds) { Seconds = seconds; }
    }

    /// <summary>The host's handle on the engine: the clock and the scene change.</summary>
    internal static class Engine
    {
        internal static void Advance(float dt)
        {
            Time.frameCount++;
            Time.deltaTime = dt * Time.timeScale;
            Time.unscaledDeltaTime = dt;
            Time.time += dt * Time.timeScale;
            Time.unscaledTime += dt;
            Time.realtimeSinceStartup += dt;
        }

        /// <summary>Leaving a scene destroys every root object not kept by DontDestroyOnLoad.</summary>
        internal static void UnloadScene()
        {
            foreach (var go in Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null && !g.KeepOnLoad).ToList())
                Object.DestroyImmediate(go);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>The scene an object is in: valid while the object lives (not yet destroyed). The one
    /// scene loaded holds the root objects not kept by DontDestroyOnLoad.</summary>
    public struct Scene
    {
        internal GameObject Of;
        public bool IsValid() => Of != null;
        public bool isLoaded => true;
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<GameObject> GetRootGameObjects() =>
            Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null && !g.KeepOnLoad).ToArray();
    }

    public static class SceneManager
    {
        public static int sceneCount => 1;
        public static Scene GetSceneAt(int index) => new Scene();
    }
}
