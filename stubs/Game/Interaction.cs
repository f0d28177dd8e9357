// Stand-in for the game's interaction prompt (Il2CppScheduleOne.Interaction): an interactable keeps
// the message and state set on it; showing it draws nothing.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppScheduleOne.Interaction
{
    public class InteractableObject : MonoBehaviour
    {
        public enum EInteractableState { Default, Invalid, Disabled, Label }

        public string message { get; private set; } = "";
        public EInteractableState interactionState { get; private set; }

        public void SetMessage(string text) => message = text;
        public void SetInteractableState(EInteractableState state) => interactionState = state;

        /// <summary>Shows the message on the game's prompt for this frame.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowMessage() { }
    }
}
