// Stand-in for the game's menus, notifications and phone (Il2CppScheduleOne.UI, .UI.Phone).
// Nothing is shown: a notification goes nowhere, and the phone keeps whether it is open.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne.UI
{
    /// <summary>The game's text entry screen, with its own texts and buttons as children.</summary>
    public class TextInputScreen : MonoBehaviour
    {
    }

    public sealed class NotificationsManager : Singleton<NotificationsManager>
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendNotification(string title, string subtitle, Sprite icon, float duration = 5f, bool playSound = true) { }
    }

    public sealed class GameplayMenu : Singleton<GameplayMenu>
    {
        public void Open() { }
        public void Close() { }
    }
}

namespace Il2CppScheduleOne.UI.Phone
{
    public sealed class Phone : PlayerSingleton<Phone>
    {
        public bool IsOpen;
    }
}
