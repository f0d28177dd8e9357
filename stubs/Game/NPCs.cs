// Stand-in for the game's characters (Il2CppScheduleOne.NPCs, .AvatarFramework, .NPCs.Relation,
// .NPCs.Behaviour, the supplier, its stash and the dead drops in .Economy): every NPC created is in
// NPCRegistry until the next save load; an NPC keeps its id, names, conversation, movement, avatar
// and relation data; a supplier its unlock state and order limit. The movement and animation
// methods the mods patch are real methods.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppScheduleOne.NPCs
{
    public class NPC : MonoBehaviour
    {
        public string ID;
        public string FirstName;
        public string LastName;
        public string fullName => (FirstName + " " + LastName).Trim();
        public string FullName => fullName;
        public Messaging.MSGConversation MSGConversation = new();
        public bool isVisible = true;
        public Il2CppScheduleOne.Map.EMapRegion Region;
        public NPCMovement Movement;
        public Il2CppScheduleOne.AvatarFramework.Avatar Avatar;
        public Relation.NPCRelationData RelationData;
        public NPC() { NPCManager.NPCRegistry.Add(this); }
    }

    public static class NPCManager
    {
        public static Il2CppSystem.Collections.Generic.List<NPC> NPCRegistry = new();
    }

    public class NPCMovement : MonoBehaviour
    {
        public CapsuleCollider _capsuleCollider;
        public UnityEngine.AI.NavMeshAgent _agent;

        public Vector3 Velocity
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _agent != null ? _agent.velocity : Vector3.zero;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Warp(Vector3 position) { transform.position = position; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsNPCPositionValid(Vector3 position) => true;
    }

    public class NPCAnimation : MonoBehaviour
    {
        public NPC npc;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateMovementAnimation() { }
    }
}

namespace Il2CppScheduleOne.NPCs.Relation
{
    public class NPCRelationData
    {
        /// <summary>Whether the player knows this character, and whom the character knows.</summary>
        public bool Unlocked;
        public Il2CppSystem.Collections.Generic.List<NPC> Connections = new();
    }
}

namespace Il2CppScheduleOne.AvatarFramework
{
    public class Avatar : MonoBehaviour
    {
        public float _cullingRange = 60f;
        public float _visibilityRangeSqr = 60f * 60f;
        public Animation.AvatarAnimation Animation;
    }
}

namespace Il2CppScheduleOne.AvatarFramework.Animation
{
    public class AvatarAnimation : MonoBehaviour
    {
        public void SetMotion(Vector3 motion, bool instant) { }
        public void SetDirection(float direction) { }
        public void SetStrafe(float strafe) { }
    }
}

namespace Il2CppScheduleOne.Economy
{
    public class Supplier : NPCs.NPC
    {
        public enum ESupplierStatus { Idle, PreparingDeliveries, Delivering }
        public ESupplierStatus Status;
        /// <summary>Unlocking a supplier makes them a contact: the relation is unlocked.</summary>
        public void Unlock() { (RelationData ??= new NPCs.Relation.NPCRelationData()).Unlocked = true; }
        public bool DeliveriesEnabled { get; private set; }
        public void EnableDeliveries(object conn) { DeliveriesEnabled = true; }
        public SupplierStash Stash;
        /// <summary>The most a dead drop order may cost: the lower of the limits the supplier was made
        /// with (the player's standing, which would raise it, is not kept here).</summary>
        public float MinOrderLimit;
        public float GetDeadDropLimit() => MinOrderLimit;

        /// <summary>Most items one dead drop order may hold, for every supplier.</summary>
        public static int DeaddropItemLimit = 10;
        public static float DeaddropWaitPerItem = 1f, DeaddropMaxWait = 60f;
        /// <summary>The phone's order screen, opened on this supplier's shop when the player asks for a dead drop delivery.</summary>
        public UI.Phone.PhoneShopInterface OrderScreen;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DeaddropRequested()
        {
            OrderScreen ??= FindObjectOfType<UI.Phone.PhoneShopInterface>(true);
            OrderScreen.orderLimit = GetDeadDropLimit();
            OrderScreen.Open(GetComponent<UI.Shop.ShopInterface>());
        }
    }

    /// <summary>A dead drop: a hidden storage the suppliers deliver to, with its guid, name and place in words.</summary>
    public class DeadDrop : MonoBehaviour
    {
        public static Il2CppSystem.Collections.Generic.List<DeadDrop> DeadDrops = new();
        public DeadDrop() { DeadDrops.Add(this); }
        public string GUID, DeadDropName, DeadDropDescription;
        public Storage.StorageEntity Storage;
    }

    /// <summary>Where a supplier's payments are left: a dead drop.</summary>
    public class SupplierStash : MonoBehaviour
    {
        public string locationDescription;
    }
}

namespace Il2CppScheduleOne.NPCs.Behaviour
{
    /// <summary>An officer patting the player down: it finds what the player's hotbar holds that is
    /// not legal, unless a product's packaging hides it better than this search looks.</summary>
    public class BodySearchBehaviour : MonoBehaviour
    {
        public int MaxStealthLevel;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool DoesPlayerContainItemsOfInterest()
        {
            var inv = DevUtilities.PlayerSingleton<PlayerScripts.PlayerInventory>.Instance;
            if (inv == null) return false;
            foreach (var s in inv.hotbarSlots)
            {
                var item = s.ItemInstance;
                if (item is Product.ProductItemInstance p) { if (p.AppliedPackaging == null || p.AppliedPackaging.StealthLevel <= MaxStealthLevel) return true; }
                else if (item?.Definition != null && item.Definition.legalStatus != ItemFramework.ELegalStatus.Legal) return true;
            }
            return false;
        }
    }
}
