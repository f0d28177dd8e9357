// Stand-in for the game's built items (Il2CppScheduleOne.EntityFramework).
using UnityEngine;

namespace Il2CppScheduleOne.EntityFramework
{
    public class BuildableItem : MonoBehaviour
    {
    }

    /// <summary>An item built on a grid's tiles.</summary>
    public class GridItem : BuildableItem
    {
    }
}
