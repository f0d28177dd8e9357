// Stand-in for the game's player (Il2CppScheduleOne.PlayerScripts): the local player and its
// movement, which keeps the forced-sprint flag and moves the player on a teleport.
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne.PlayerScripts
{
    public sealed class Player : MonoBehaviour
    {
        public static Player Local { get; internal set; }
    }

    public sealed class PlayerMovement : PlayerSingleton<PlayerMovement>
    {
        public bool ForceSprint;
        public void Teleport(Vector3 position, bool keepVelocity) { transform.position = position; }
    }

    /// <summary>The player's hotbar: slots holding items; adding fills matching stacks, then empty slots.</summary>
    public sealed class PlayerInventory : PlayerSingleton<PlayerInventory>
    {
        public Il2CppSystem.Collections.Generic.List<HotbarSlot> hotbarSlots = new();

        public PlayerInventory() { for (int i = 0; i < 9; i++) hotbarSlots.Add(new HotbarSlot()); }

        public uint GetAmountOfItem(string id)
        {
            uint n = 0;
            foreach (var s in hotbarSlots) if (s.ItemInstance != null && string.Equals(s.ItemInstance.ID, id, System.StringComparison.OrdinalIgnoreCase)) n += (uint)s.Quantity;
            return n;
        }

        public void RemoveAmountOfItem(string id, uint amount = 1)
        {
            foreach (var s in hotbarSlots)
            {
                if (amount == 0) break;
                if (s.ItemInstance == null || !string.Equals(s.ItemInstance.ID, id, System.StringComparison.OrdinalIgnoreCase)) continue;
                int take = (int)System.Math.Min(amount, (uint)s.Quantity);
                s.ChangeQuantity(-take);
                amount -= (uint)take;
            }
        }

        int Room(Il2CppScheduleOne.ItemFramework.ItemInstance item)
        {
            int limit = System.Math.Max(1, item.Definition?.StackLimit ?? 1), n = 0;
            foreach (var s in hotbarSlots)
            {
                if (s.ItemInstance == null) n += limit;
                else if (Same(s.ItemInstance, item)) n += System.Math.Max(0, limit - s.Quantity);
            }
            return n;
        }

        static bool Same(Il2CppScheduleOne.ItemFramework.ItemInstance a, Il2CppScheduleOne.ItemFramework.ItemInstance b)
        {
            if (a.ID != b.ID) return false;
            if (a is Il2CppScheduleOne.Product.ProductItemInstance pa && b is Il2CppScheduleOne.Product.ProductItemInstance pb)
                return pa.Quality == pb.Quality && pa.AppliedPackaging == pb.AppliedPackaging;
            return true;
        }

        public bool CanItemFitInInventory(Il2CppScheduleOne.ItemFramework.ItemInstance item, int quantity = 1) => Room(item) >= quantity;

        public void AddItemToInventory(Il2CppScheduleOne.ItemFramework.ItemInstance item)
        {
            int left = item.Quantity, limit = System.Math.Max(1, item.Definition?.StackLimit ?? 1);
            foreach (var s in hotbarSlots)
                if (left > 0 && s.ItemInstance != null && Same(s.ItemInstance, item))
                {
                    int k = System.Math.Min(left, limit - s.Quantity);
                    if (k > 0) { s.ChangeQuantity(k); left -= k; }
                }
            foreach (var s in hotbarSlots)
                if (left > 0 && s.ItemInstance == null)
                {
                    int k = System.Math.Min(left, limit);
                    s.SetStoredItem(item.GetCopy(k));
                    left -= k;
                }
        }
    }

    public sealed class HotbarSlot : Il2CppScheduleOne.ItemFramework.ItemSlot
    {
    }
}
