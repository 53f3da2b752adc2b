using HarmonyLib;

namespace Streplay;

/// <summary>
/// Skips the pause manager's Update and Menu while the replay player suspends the game.
/// </summary>
[HarmonyPatch]
internal static class GameSuspend
{
    [HarmonyPatch(typeof(PauseManager), "Update")]
    [HarmonyPrefix]
    private static bool PauseManagerUpdate() => !ReplayPlayer.SuspendGame;

    [HarmonyPatch(typeof(PauseManager), "Menu")]
    [HarmonyPrefix]
    private static bool PauseManagerMenu() => !ReplayPlayer.SuspendGame;
}
