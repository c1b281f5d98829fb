using HarmonyLib;
using SocialSystem.Client;
using SocialSystem.UI;

namespace SocialSystem.Patches
{
    /// <summary>Refuses to open the inventory while a social window is open and tells the player
    /// to close the social windows first.</summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
    internal static class InventoryGuiBlockPatch
    {
        private static bool Prefix()
        {
            // Returning false skips InventoryGui.Show, so the inventory stays closed until every
            // social window is shut.
            if (!WindowInput.AnyWindowOpen) return true;
            Notifications.Show("socialsystem_msg_close_social_windows_first");
            return false;
        }
    }
}
