/*
 * Runs last among GeneralInput.Update postfixes and clears the shoot flags of the local
 * mouse-and-keyboard player while the scoreboard is open and the left button is held.
 */
using HarmonyLib;
using InControl;
using UnityEngine;

namespace SolbeRel
{
    [HarmonyPatch(typeof(GeneralInput), "Update")]
    internal static class ScoreboardMouseGuard
    {
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void Postfix(GeneralInput __instance)
        {
            if (!KillfeedHud.IsOpen || !Input.GetMouseButton(0))
                return;
            CharacterData data = __instance.GetComponent<CharacterData>();
            if (data == null || data.view == null || !data.view.IsMine || data.playerActions == null || data.playerActions.Device != null)
                return;
            // Clearing all three flags stops a new press, a held shot and a release alike.
            __instance.shootWasPressed = __instance.shootIsPressed = __instance.shootWasReleased = false;
        }
    }
}
