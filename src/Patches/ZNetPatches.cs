/*
 * Hooks the social system into four ZNet points. Each new connection gets its social RPCs. A
 * server world load reads the guilds. A disconnect ends the peer's social session. The public
 * player list built for the map gets party members appended to it.
 */
using System.Collections.Generic;
using HarmonyLib;
using SocialSystem.Client;
using SocialSystem.Networking;
using SocialSystem.Server;
using UnityEngine;

namespace SocialSystem.Patches
{
    [HarmonyPatch]
    internal static class ZNetPatches
    {
        /// <summary>Runs for every new connection; <see cref="SocialSystem.Networking.SocialRpc.RegisterOn"/>
        /// decides what to register on it.</summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
        [HarmonyPostfix]
        private static void RegisterSocialRpcs(ZNetPeer peer)
        {
            // Runs as a postfix, so the peer is already set up by ZNet when the registration
            // happens.
            SocialRpc.RegisterOn(peer);
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.ServerLoadWorld))]
        [HarmonyPostfix]
        private static void LoadGuilds()
        {
            GuildPersistence.Load();
        }

        /// <summary>Prefix so the peer is still present while notifying the departing player's party.</summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
        [HarmonyPrefix]
        private static void EndSocialSession(ZNet __instance, ZNetPeer peer)
        {
            // A null peer has no session to end.
            if (peer == null) return;

            // On the server, the peer uid serves as the session id. On a client, any disconnect
            // resets all client social state.
            if (__instance.IsServer())
                SocialServer.Instance.EndSession(peer.m_uid);
            else
                SocialClient.Instance.Reset();
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.GetOtherPublicPlayers))]
        [HarmonyPostfix]
        private static void AddPartyMembersToMap(ZNet __instance, List<ZNet.PlayerInfo> playerList)
        {
            // playerList is the list the game has just filled, so party members are added after
            // the normal entries.
            PartyMapMarkers.AppendPartyMembers(__instance, playerList);
        }
    }
}
