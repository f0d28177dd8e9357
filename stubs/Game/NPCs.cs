// Stand-in for the game's characters (Il2CppScheduleOne.NPCs, the supplier in .Economy): an NPC
// with its id, names and conversation; a supplier with its unlock state and delivery items.
using System.Collections.Generic;
using UnityEngine;

namespace Il2CppScheduleOne.NPCs
{
    public class NPC : MonoBehaviour
    {
        public string ID;
        public string FirstName;
        public string LastName;
        public string fullName => (FirstName + " " + LastName).Trim();
        public Messaging.MSGConversation MSGConversation = new();
    }
}

namespace Il2CppScheduleOne.Economy
{
    public class Supplier : NPCs.NPC
    {
        public enum ESupplierStatus { Idle, PreparingDeliveries, Delivering }
        public ESupplierStatus Status;
        public bool Unlocked { get; private set; }
        public void Unlock() { Unlocked = true; }
    }
}
