// Stand-in for the game's building tools (Il2CppScheduleOne.Building): the build manager's ghost
// materials, the build tool in hand, grid items built on a grid's tile, and its build sound, which
// plays nothing.
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne.Building
{
    public sealed class BuildManager : NetworkSingleton<BuildManager>
    {
        public Material ghostMaterial_White;
        public Material ghostMaterial_Red;
        /// <summary>The build tool in the player's hand (grid items carry a BuildUpdate_Grid), or none.</summary>
        public GameObject currentBuildHandler;
        public void PlayBuildSound(ItemFramework.BuildableItemDefinition.EBuildSoundType type, Vector3 point) { }

        /// <summary>Builds an item on a grid: it stands on the tile at the coordinate, which it then occupies.</summary>
        public EntityFramework.GridItem CreateGridItem(ItemFramework.ItemInstance item, Tiles.Grid grid, Vector2 originCoordinate, int rotation, string guid, string parentGUID = null)
        {
            var tile = grid.GetTile(new Tiles.Coordinate((int)originCoordinate.x, (int)originCoordinate.y));
            var gi = new GameObject(item.ID).AddComponent<EntityFramework.GridItem>();
            gi.transform.SetPositionAndRotation(tile != null ? tile.transform.position : grid.transform.position, grid.transform.rotation * Quaternion.Euler(0f, rotation, 0f));
            tile?.BuildableOccupants.Add(gi);
            return gi;
        }
    }

    /// <summary>The grid build tool's per-frame part.</summary>
    public class BuildUpdate_Grid : MonoBehaviour
    {
    }
}

namespace Il2CppScheduleOne.ItemFramework
{
    public class BuildableItemDefinition : StorableItemDefinition
    {
        public enum EBuildSoundType { Wood }
    }
}
