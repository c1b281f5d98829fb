using HarmonyLib;
using SocialSystem.Client;

namespace SocialSystem.Patches
{
    /// <summary>Tells the social client when the local player has spawned.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    internal static class PlayerSpawnPatch
    {
        private static void Postfix(Player __instance)
        {
            // OnSpawned runs for every player; only the local one is reported.
            if (__instance == Player.m_localPlayer)
                SocialClient.Instance.OnLocalPlayerSpawned(__instance);
        }
    }
}
