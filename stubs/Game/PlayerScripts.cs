// Stand-in for the game's player (Il2CppScheduleOne.PlayerScripts): the local player and the list of
// players, its movement, which keeps its flags and moves the player on a teleport, its camera and
// its hotbar.
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne.PlayerScripts
{
    public sealed class Player : MonoBehaviour
    {
        public static Player Local { get; internal set; }
        /// <summary>Every player in the game, listed when created, until the next save load.</summary>
        public static Il2CppSystem.Collections.Generic.List<Player> PlayerList = new();
        public Player() { PlayerList.Add(this); }
    }

    /// <summary>The first-person camera: the camera it looks through and the menus holding it still.</summary>
    public sealed class PlayerCamera : PlayerSingleton<PlayerCamera>
    {
        public Camera Camera;
        public readonly System.Collections.Generic.List<string> activeUIElements = new();
        public bool CanLook { get; private set; } = true;
        public void AddActiveUIElement(string name) => activeUIElements.Add(name);
        public void RemoveActiveUIElement(string name) => activeUIElements.Remove(name);
        public void SetCanLook(bool c) => CanLook = c;
    }

    /// <summary>The hotbar: nine slots that items stack into.</summary>
    public sealed class PlayerInventory : PlayerSingleton<PlayerInventory>
    {
        public readonly System.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemSlot> hotbarSlots = new();
        public PlayerInventory() { for (int i = 0; i < 9; i++) hotbarSlots.Add(new Il2CppScheduleOne.ItemFramework.ItemSlot()); }

        public bool CanItemFitInInventory(Il2CppScheduleOne.ItemFramework.ItemInstance item, int quantity = 1)
        {
            int room = 0;
            foreach (var s in hotbarSlots) if (!s.IsLocked && !s.IsAddLocked) room += s.GetCapacityForItem(item);
            return room >= quantity;
        }

        public void AddItemToInventory(Il2CppScheduleOne.ItemFramework.ItemInstance item)
        {
            int left = item.Quantity;
            foreach (var empty in new[] { false, true })
                foreach (var s in hotbarSlots)
                {
                    if (left <= 0 || s.IsLocked || s.IsAddLocked || (s.ItemInstance == null) != empty) continue;
                    int n = System.Math.Min(left, s.GetCapacityForItem(item));
                    if (n <= 0) continue;
                    if (s.ItemInstance == null) s.SetStoredItem(item.GetCopy(n)); else s.ChangeQuantity(n);
                    left -= n;
                }
        }
    }

    public sealed class PlayerMovement : PlayerSingleton<PlayerMovement>
    {
        public bool ForceSprint;
        public bool CanMove = true;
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
