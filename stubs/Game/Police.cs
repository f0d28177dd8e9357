// Stand-in for the game's police (Il2CppScheduleOne.Police): every officer created is listed in
// Officers until the next save load.
using UnityEngine;

namespace Il2CppScheduleOne.Police
{
    public class PoliceOfficer : MonoBehaviour
    {
        public static Il2CppSystem.Collections.Generic.List<PoliceOfficer> Officers = new();
        public PoliceOfficer() { Officers.Add(this); }
    }
}
