/*
 * Runs a single teardown sequence just before Game.Shutdown. It closes windows and input, removes
 * HUD pieces and name tags, and resets client, server, loopback and virtual-character state from
 * the world that is ending.
 */
using HarmonyLib;
using SocialSystem.UI;

namespace SocialSystem.Patches
{
    /// <summary>Drops everything a loaded world built that <c>Game.Shutdown</c> doesn't clear.</summary>
    [HarmonyPatch(typeof(Game), nameof(Game.Shutdown))]
    internal static class GameShutdownPatch
    {
        private static void Prefix()
        {
            SocialWindows.CloseAllImmediately();
            WindowInput.Release();
            PartyHud.Destroy();
            GuildNameTags.Clear();
            SocialSystem.UI.Portraits.PortraitStudio.Reset();
            SocialPrompts.Reset();
            SocialSystem.Client.SocialClient.Instance.Reset();
            // Must run before Unload and Clear, so the guild service still sees the registered
            // sessions before Clear empties the registry.
            SocialSystem.Server.SocialServer.Instance.OnShutdown();
            SocialSystem.Server.GuildPersistence.Unload();
            SocialSystem.Server.SocialServer.Instance.Clear();
            global::SocialSystem.Networking.SocialRpc.ClearLoopback();
            global::SocialSystem.Testing.VirtualCharacters.Clear();
        }
    }
}
