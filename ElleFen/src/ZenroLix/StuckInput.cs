using ElleFen;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;

namespace ZenroLix
{
    /// <summary>
    /// Lets go of keys left muted. A menu of ours mutes the kit's keys (InputUtil.Suppressed) and
    /// the game's typing (FortifyApi.Typing) while it is open on the camera; once no menu is open
    /// there, whatever is still muted is let go.
    /// </summary>
    internal static class StuckInput
    {
        public static void Update()
        {
            if (!InputUtil.Suppressed && !Keys.Suppressed) return;
            var cam = PlayerSingleton<PlayerCamera>.Instance;
            if (cam == null || cam.ActiveUIElementCount > 0) return;
            InputUtil.Suppressed = false;
            FortifyApi.Typing(false);
        }
    }
}
