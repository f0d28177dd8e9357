// Stand-in for the game's building tools (Il2CppScheduleOne.Building) and beds
// (Il2CppScheduleOne.ObjectScripts): the build manager's ghost materials and its build sound,
// which plays nothing; the bed's earliest sleep time, 0 unless set.
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne.Building
{
    public sealed class BuildManager : NetworkSingleton<BuildManager>
    {
        public Material ghostMaterial_White;
        public Material ghostMaterial_Red;
        public void PlayBuildSound(ItemFramework.BuildableItemDefinition.EBuildSoundType type, Vector3 point) { }
    }
}

namespace Il2CppScheduleOne.ObjectScripts
{
    public class Bed : MonoBehaviour
    {
        public static int MIN_SLEEP_TIME;
    }
}

namespace Il2CppScheduleOne.ItemFramework
{
    public class BuildableItemDefinition : StorableItemDefinition
    {
        public enum EBuildSoundType { Wood }
    }
}
