using SocialSystem.Core;
using UnityEngine;

namespace SocialSystem.Client
{
    /// <summary>
    /// Where the client keeps its friends, on the player profile.
    ///
    /// The profile, not a file: it rides along with the character itself.
    /// </summary>
    internal static class FriendStorage
    {
        private const string Key = "SocialSystem.Friends";

        public static FriendList Load(Player player)
        {
            // A missing player, missing custom data or missing key all give an empty list.
            if (player?.m_customData != null && player.m_customData.TryGetValue(Key, out var data))
                return FriendList.Deserialize(data);
            return new FriendList();
        }

        public static void Save(Player player, FriendList friends)
        {
            if (player == null) return;
            player.m_customData ??= new System.Collections.Generic.Dictionary<string, string>();
            // An empty list removes the key instead of storing an empty entry, and Load then gives
            // a new list.
            if (friends.Count == 0)
                player.m_customData.Remove(Key);
            else
                player.m_customData[Key] = friends.Serialize();
        }
    }
}
