using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace BreathingWalls
{
    //
    // Gets the host's per-frame work running, and handles both ends of the round. Kept in its own
    // file so nothing else has to know which game lifecycle methods exist.
    //
    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    internal static class PlayerUpdatePatch
    {
        private static void Postfix(PlayerControllerB __instance)
        {
            // Update runs on every player object. Only the host's own player drives HostTick, so
            // it runs once per frame.
            if (Net.IsHost && GameNetworkManager.Instance != null
                && __instance == GameNetworkManager.Instance.localPlayerController)
            {
                Breathing.HostTick();
            }
        }
    }

    [HarmonyPatch(typeof(StartOfRound))]
    internal static class StartOfRoundPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch("Start")]
        private static void LobbyStarted() => Net.OnLobbyStarted();

        /// <summary>
        /// ShipLeave only resets Breathing. OnDestroy also drops the cached map and the message
        /// handler.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch("ShipLeave")]
        private static void ShipLeft() => Breathing.Reset();

        [HarmonyPostfix]
        [HarmonyPatch("OnDestroy")]
        private static void LobbyEnded()
        {
            Breathing.Reset();
            Maze.Forget();
            Net.OnLobbyEnded();
        }
    }
}
