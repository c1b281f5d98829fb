using System.Collections;
using HarmonyLib;
using SocialSystem.UI;

namespace SocialSystem.Patches
{
    /// <summary>Adds guild tags to the player nameplates that <c>EnemyHud</c> creates: the template
    /// gets the tag once, and each newly created player HUD is tagged; see <see cref="GuildNameTags"/>.</summary>
    [HarmonyPatch(typeof(EnemyHud))]
    internal static class EnemyHudGuildNamePatch
    {
        [HarmonyPatch("Awake"), HarmonyPostfix]
        private static void AddToTemplate(EnemyHud __instance) =>
            GuildNameTags.AddToTemplate(__instance.m_baseHudPlayer);

        [HarmonyPatch("ShowHud"), HarmonyPrefix]
        private static void RememberNew(Character c, object ___m_huds, out bool __state)
        {
            // A HUD is new only if it is a player HUD missing from m_huds before ShowHud runs.
            // __state carries that to the postfix, so each HUD is tagged once.
            __state = c is Player && ___m_huds is IDictionary d && !d.Contains(c);
        }

        [HarmonyPatch("ShowHud"), HarmonyPostfix]
        private static void TagNew(Character c, object ___m_huds, bool __state)
        {
            // Reads the HUD that ShowHud just created for c.
            if (__state && ___m_huds is IDictionary d)
                GuildNameTags.OnHudCreated(c as Player, d[c]);
        }
    }
}
