// Stand-in for the game's UI screens (Il2CppScheduleOne.UI): the screens the mods look up.
using UnityEngine;

namespace Il2CppScheduleOne.UI
{
    /// <summary>The game's text entry screen, with its own texts and buttons as children.</summary>
    public class TextInputScreen : MonoBehaviour
    {
    }
}
