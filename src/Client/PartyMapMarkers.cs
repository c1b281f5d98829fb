using System.Collections.Generic;
using SocialSystem.Core;

namespace SocialSystem.Client
{
    /// <summary>
    /// Участники своей группы на карте: видны с именем, даже если их позиция не открыта для всех.
    /// </summary>
    internal static class PartyMapMarkers
    {
        /// <summary>
        /// Добавляет в список игроков для карты участников группы, которых в нем еще нет,
        /// с известными клиенту позициями.
        /// </summary>
        public static void AppendPartyMembers(ZNet net, List<ZNet.PlayerInfo> playerList)
        {
            // With sharing off the server sends no positions, so the last table it sent is stale.
            if (!SocialConfig.ShowPartyOnMap || !SocialConfig.SharePartyPositions)
                return;

            var client = SocialClient.Instance;
            PartySnapshot snapshot = client.Party;
            if (!snapshot.IsInParty)
                return;

            long ownUserId = ZNet.GetUID();
            foreach (PartyMemberInfo member in snapshot.Members)
            {
                long memberSessionId = member.SessionId;
                // Session 0, the local player and anyone already in the list are skipped, so
                // existing entries are never duplicated.
                if (memberSessionId == 0 || memberSessionId == ownUserId || ContainsSession(playerList, memberSessionId))
                    continue;

                // Members whose position the client does not know get no marker.
                if (!client.TryGetPartyPosition(memberSessionId, out var position))
                    continue;

                // The real player entry is reused when present. Otherwise a named entry with no
                // character id is created.
                ZNet.PlayerInfo entry = TryFindPlayerInfo(net, memberSessionId, out var resolved)
                    ? resolved
                    : CreateUnlistedPlayerInfo(member.Character.Name);
                // Forcing a public position makes the map draw the member even if they keep their
                // position private.
                entry.m_publicPosition = true;
                entry.m_position = position;
                playerList.Add(entry);
            }
        }

        private static bool ContainsSession(List<ZNet.PlayerInfo> playerList, long sessionId)
        {
            // Entries with a ZDOID.None id are compared by UserID too. Session 0 was already
            // skipped before this check.
            foreach (ZNet.PlayerInfo entry in playerList)
                if (entry.m_characterID.UserID == sessionId)
                    return true;
            return false;
        }

        private static ZNet.PlayerInfo CreateUnlistedPlayerInfo(string name) =>
            new ZNet.PlayerInfo { m_name = name, m_characterID = ZDOID.None };

        private static bool TryFindPlayerInfo(ZNet net, long sessionId, out ZNet.PlayerInfo result)
        {
            foreach (ZNet.PlayerInfo entry in net.m_players)
            {
                if (!entry.m_characterID.IsNone() && entry.m_characterID.UserID == sessionId)
                {
                    result = entry;
                    return true;
                }
            }
            result = default;
            return false;
        }
    }
}
