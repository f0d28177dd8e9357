// Stand-in for the game's player (Il2CppScheduleOne.PlayerScripts): the local player and the list of
// players, its movement, which keeps its flags and moves the player on a teleport, its camera
// (turned and moved at once) and its hotbar with the slot in hand. Taking a product is a real
// method, which mods patch.
using System.Runtime.CompilerServices;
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
        public bool IsInVehicle { get; internal set; }
        public bool IsSleeping { get; internal set; }
        public bool IsArrested { get; internal set; }
        /// <summary>The player takes a product; the game gives its effects, which rendering shows.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConsumeProduct(Il2CppScheduleOne.Product.ProductItemInstance product) { }
        public string PlayerName { get; internal set; }
        /// <summary>The player's character model.</summary>
        public AvatarFramework.Avatar Avatar;
    }

    /// <summary>The first-person camera: the camera it looks through and the menus holding it still.</summary>
    public sealed class PlayerCamera : PlayerSingleton<PlayerCamera>
    {
        public Camera Camera;
        public readonly System.Collections.Generic.List<string> activeUIElements = new();
        public void AddActiveUIElement(string name) => activeUIElements.Add(name);
        public void RemoveActiveUIElement(string name) => activeUIElements.Remove(name);
        public void SetCanLook(bool c) { }
        public int ActiveUIElementCount => activeUIElements.Count;
        /// <summary>Turns the camera to face a point (at once here).</summary>
        public void LookAt(Vector3 target, float duration = 0.2f)
        {
            if (Camera != null) Camera.transform.LookAt(target);
        }
        /// <summary>Moves the camera to a point and angle (in at once here), until stopped.</summary>
        public void OverrideTransform(Vector3 position, Quaternion rotation, float lerpTime, bool keepParented = false)
        {
            if (Camera != null) Camera.transform.SetPositionAndRotation(position, rotation);
        }
        public void StopTransformOverride(float lerpTime, bool reenableCameraLook = true, bool returnToOriginalRotation = true) { }
        public void OverrideFOV(float fov, float lerpTime) { if (Camera != null) Camera.fieldOfView = fov; }
        public void StopFOVOverride(float lerpTime) { }
    }

    /// <summary>The hotbar: nine slots that items stack into.</summary>
    public sealed class PlayerInventory : PlayerSingleton<PlayerInventory>
    {
        public readonly System.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemSlot> hotbarSlots = new();
        public PlayerInventory() { for (int i = 0; i < 9; i++) hotbarSlots.Add(new HotbarSlot()); }

        /// <summary>The slot in hand, chosen by the player (the host); none after a load.</summary>
        public HotbarSlot equippedSlot { get; private set; }
        /// <summary>What is held ready to use; nothing held is null.</summary>
        public Il2CppScheduleOne.Equipping.Equippable Equippable { get; private set; }
        internal void Equip(int slot) => equippedSlot = slot < 0 ? null : (HotbarSlot)hotbarSlots[slot];
        /// <summary>Whether the player may take items in hand.</summary>
        public void SetEquippingEnabled(bool enabled) { }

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

        public bool CanItemFitInInventory(Il2CppScheduleOne.ItemFramework.ItemInstance item, int quantity = 1)
        {
            int room = 0;
            foreach (var s in hotbarSlots) if (!s.IsLocked && !s.IsAddLocked) room += s.GetCapacityForItem(item);
            return room >= quantity;
        }

        public void ClearInventory() { foreach (var s in hotbarSlots) s.SetStoredItem(null); }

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

    public sealed class HotbarSlot : Il2CppScheduleOne.ItemFramework.ItemSlot
    {
    }

    public sealed class PlayerMovement : PlayerSingleton<PlayerMovement>
    {
        public bool ForceSprint;
        public bool CanMove = true;
        public void Teleport(Vector3 position, bool keepVelocity) { transform.position = position; }
        public void Teleport(Vector3 position, Quaternion rotation, bool keepVelocity) { transform.position = position; transform.rotation = rotation; }
        public bool IsCrouched { get; private set; }
        public void SetCrouched(bool c) => IsCrouched = c;
    }
}

namespace Il2CppScheduleOne.Equipping
{
    public class Equippable : MonoBehaviour { }
    public class Equippable_RangedWeapon : Equippable { }
    public class Equippable_MeleeWeapon : Equippable { }
}
