/*
 * Hands the health bar root of each Hud that wakes up to HealthBar.CaptureTemplate.
 */
using HarmonyLib;
using SocialSystem.UI;

namespace SocialSystem.Patches
{
    [HarmonyPatch(typeof(Hud), "Awake")]
    internal static class HudHealthBarTemplatePatch
    {
        /// <summary>
        /// Priority.First puts this postfix ahead of other postfixes on Hud.Awake.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Postfix(Hud __instance) => HealthBar.CaptureTemplate(__instance.m_healthBarRoot);
    }
}
