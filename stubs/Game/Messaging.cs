// Stand-in for the game's text messages (Il2CppScheduleOne.Messaging): a conversation's send, which
// the mods patch, and a message with its sender.
using System.Runtime.CompilerServices;

namespace Il2CppScheduleOne.Messaging
{
    public class Message
    {
        public enum ESenderType { Player, Other }
        public ESenderType sender;
    }

    public class MSGConversation : Il2CppSystem.Object
    {
        public bool EntryVisible { get; private set; } = true;
        public void SetEntryVisibility(bool visible) { EntryVisible = visible; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendMessage(Message message, bool notify = true) { }
    }
}
