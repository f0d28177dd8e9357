// Stand-in for the game's built items (Il2CppScheduleOne.EntityFramework): an item placed on a
// property, with its id and the item it was built from.
using UnityEngine;

namespace Il2CppScheduleOne.EntityFramework
{
    public class BuildableItem : MonoBehaviour
    {
        public System.Guid GUID = System.Guid.NewGuid();
        public ItemFramework.ItemInstance ItemInstance;
        public bool IsDestroyed { get; private set; }
    }

    /// <summary>An item built on a grid's tiles.</summary>
    public class GridItem : BuildableItem
    {
    }
}
