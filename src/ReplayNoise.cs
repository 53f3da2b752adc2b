using System;
using HarmonyLib;

namespace Streplay;

/// <summary>
/// Swallows exceptions thrown by the kill cam's OnDisable and the player health's Awake logic
/// while a replay is playing.
/// </summary>
[HarmonyPatch]
internal static class ReplayNoise
{
    [HarmonyPatch(typeof(KillCam), "OnDisable")]
    [HarmonyFinalizer]
    private static Exception KillCamOnDisable(Exception __exception)
        => ReplayPlayer.Active ? null : __exception;

    [HarmonyPatch(typeof(PlayerHealth), "Awake___UserLogic")]
    [HarmonyFinalizer]
    private static Exception PlayerHealthAwake(Exception __exception)
        => ReplayPlayer.Active ? null : __exception;
}
