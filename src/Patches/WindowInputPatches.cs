using HarmonyLib;
using SocialSystem.UI;
using UnityEngine;

namespace SocialSystem.Patches
{
    /// <summary>Keeps the cursor free and the player controller idle while a social window is open
    /// (see <see cref="SocialInput"/>).</summary>
    [HarmonyPatch]
    internal static class WindowInputPatches
    {
        [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateMouseCapture)),
         HarmonyPrefix]
        private static void KeepCursorFreeForWindows(GameCamera __instance, out bool __state)
        {
            // __state is true only when this prefix cleared the flag, so only then does the
            // postfix change it again.
            __state = __instance.m_mouseCapture && WindowInput.AnyWindowOpen;
            if (__state) __instance.m_mouseCapture = false;
        }

        [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateMouseCapture)),
         HarmonyPostfix]
        private static void RestoreMouseCapture(GameCamera __instance, bool __state)
        {
            if (__state) __instance.m_mouseCapture = !__instance.m_mouseCapture;
        }

        [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateMouseCapture)), HarmonyPostfix]
        private static void LockPointerForController()
        {
            // With a controller and no menu open, the cursor is locked even while a window keeps
            // mouse capture off.
            if (WindowInput.AnyWindowOpen && !Menu.IsVisible() && !ZInput.IsMouseActive())
                ZCursor.LockState = CursorLockMode.Locked;
        }

        [HarmonyPatch(typeof(PlayerController), "InInventoryEtc"), HarmonyPostfix]
        private static void TreatWindowsLikeInventory(ref bool __result)
        {
            // Treating open windows like the inventory keeps the player controller from acting on key input.
            if (WindowInput.AnyWindowOpen) __result = true;
        }

        /// <summary>
        /// Prefix, so controller input is read before the inventory's own Update runs each frame.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update)), HarmonyPrefix]
        private static void ReadControllerBeforeInventory() => SocialInput.UpdateController();
    }
}
