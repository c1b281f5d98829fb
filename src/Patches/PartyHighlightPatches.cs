using HarmonyLib;
using SocialSystem.UI;

namespace SocialSystem.Patches
{
    /// <summary>Colors party members' nameplates and minimap pins. These run after the game has
    /// updated them.</summary>
    [HarmonyPatch]
    internal static class PartyHighlightPatches
    {
        /// <summary>
        /// These are postfixes, so the game's own update in the same frame can't overwrite the
        /// colors.
        /// </summary>
        [HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.UpdateHuds)), HarmonyPostfix]
        private static void ColorPartyMemberNames(EnemyHud __instance) => PartyHighlight.ApplyToEnemyHud(__instance);

        /// <summary>
        /// Same for the minimap pins.
        /// </summary>
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.Update)), HarmonyPostfix]
        private static void ColorPartyMemberPins(Minimap __instance) => PartyHighlight.ApplyToMinimap(__instance);
    }
}
