// Stand-in for the game's customers (Il2CppScheduleOne.Economy): the deal and delivery methods the
// mods patch; forcing a deal offer offers one and tells the player.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppScheduleOne.Economy
{
    public class Customer : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetOfferedContract() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void NotifyPlayerOfContract() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetIsAwaitingDelivery(bool awaiting) { }

        /// <summary>Whether the player may offer this customer a sample now; nothing rules it out here.</summary>
        public bool SampleOptionValid(ref string invalidReason) => true;

        public void ForceDealOffer()
        {
            SetOfferedContract();
            NotifyPlayerOfContract();
        }
    }
}
