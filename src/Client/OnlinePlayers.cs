/*
 * Builds a sorted list of online names for suggestions. It takes real players other than oneself,
 * plus online virtual characters, with no duplicates and none rejected by the leaveOut filter.
 */
using System;
using System.Collections.Generic;
using SocialSystem.Testing;

namespace SocialSystem.Client
{
    /// <summary>
    /// Имена игроков в сети, кроме себя, вместе с виртуальными персонажами, — отсортированные и без повторов.
    /// </summary>
    internal static class OnlinePlayers
    {
        /// <param name="leaveOut">Какие имена не включать в список.</param>
        public static void Collect(List<string> names, Func<string, bool> leaveOut)
        {
            // The list is cleared first, so with no ZNet instance the caller gets an empty list.
            names.Clear();

            ZNet net = ZNet.instance;
            if (net == null)
                return;

            long ownUserId = ZNet.GetUID();
            string ownName = SocialClient.LocalPlayerName;

            foreach (ZNet.PlayerInfo player in net.GetPlayerList())
            {
                // Без персонажа себя узнаем по имени.
                bool us = !player.m_characterID.IsNone()
                    ? player.m_characterID.UserID == ownUserId
                    : string.Equals(player.m_name, ownName, StringComparison.OrdinalIgnoreCase);
                if (!us)
                    Add(names, player.m_name, leaveOut);
            }

            // Virtual characters pass through the same Add filter, so a name shared with a real
            // player appears once.
            foreach (VirtualCharacter character in VirtualCharacters.All)
            {
                if (character.IsOnline)
                    Add(names, character.Character.Name, leaveOut);
            }

            // Sorting happens last, over the combined list, ignoring case.
            names.Sort(StringComparer.OrdinalIgnoreCase);
        }

        private static void Add(List<string> names, string name, Func<string, bool> leaveOut)
        {
            // Empty names and names that leaveOut accepts are skipped. Duplicates are matched
            // ignoring case, so "Bjorn" and "bjorn" count as one, and the first spelling added is
            // kept.
            if (string.IsNullOrEmpty(name) || leaveOut?.Invoke(name) == true || Contains(names, name))
                return;

            names.Add(name);
        }

        private static bool Contains(List<string> names, string name)
        {
            foreach (var known in names)
                if (string.Equals(known, name, StringComparison.OrdinalIgnoreCase))
                    return true;

            return false;
        }
    }
}
