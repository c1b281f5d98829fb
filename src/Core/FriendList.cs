/*
 * Keeps each friend's id and last known name in memory, and turns the book into one text line and
 * back so it can be stored. Each player id holds at most one entry. AddOrUpdate and Remove edit
 * the dictionary, and Deserialize rebuilds a whole list from a line that Serialize produced.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SocialSystem.Core;

/// <summary>
/// The personal book of friends, keyed by player id.
/// </summary>
public sealed class FriendList
{
    /// <summary>
    /// Keyed by PlayerId, so a renamed friend replaces their old entry instead of adding a second
    /// one.
    /// </summary>
    readonly Dictionary<long, CharacterRef> _friends = new();

    public int Count => _friends.Count;
    public IEnumerable<CharacterRef> All => _friends.Values;

    public bool Contains(long playerId) => _friends.ContainsKey(playerId);
    /// <summary>
    /// Walks every entry with an ordinal, case-insensitive match, so "ann" finds "Ann"; this costs
    /// time in proportion to the list size.
    /// </summary>
    public bool ContainsName(string name) => _friends.Values.Any(f =>
        string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
    public bool TryGet(long playerId, out CharacterRef friend) => _friends.TryGetValue(playerId, out friend);

    /// <summary>
    /// Invalid refs (id 0) are refused. The return value reports only whether anything new is
    /// known: with id 5 stored as "Ann", adding (5, "Ann") returns false and adding (5, "Anna")
    /// returns true. The entry is written in both cases.
    /// </summary>
    public bool AddOrUpdate(CharacterRef friend)
    {
        if (!friend.IsValid) return false;
        bool changed = !_friends.TryGetValue(friend.PlayerId, out var existing) || existing.Name != friend.Name;
        _friends[friend.PlayerId] = friend;
        return changed;
    }

    public bool Remove(long playerId) => _friends.Remove(playerId);

    /// <summary>
    /// <c>id:name,id:name</c>, with the name base64 so the comma and colon separators
    /// survive whatever characters a character name contains.
    /// </summary>
    public string Serialize() => string.Join(",",
        _friends.Values.Select(f => f.PlayerId.ToString(CultureInfo.InvariantCulture) + ":"
            + Convert.ToBase64String(Encoding.UTF8.GetBytes(f.Name))));

    /// <summary>
    /// Reads the Serialize format. For example, id 7 named "Bo" is stored as 7:Qm8=. A bad entry is
    /// skipped instead of failing the whole line.
    /// </summary>
    public static FriendList Deserialize(string raw)
    {
        var list = new FriendList();
        if (string.IsNullOrEmpty(raw)) return list;
        foreach (var pair in raw.Split(','))
        {
            int sep = pair.IndexOf(':');
            // A pair with no colon, or with nothing before it, has no id to parse.
            if (sep <= 0) continue;
            // Id 0 is refused here, the same way AddOrUpdate refuses an invalid ref. When an id
            // appears twice, the later pair wins.
            if (!long.TryParse(pair.Substring(0, sep), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out long id) || id == 0) continue;
            try
            {
                // Convert.FromBase64String throws FormatException on a malformed name, and the
                // catch below handles it.
                string name = Encoding.UTF8.GetString(Convert.FromBase64String(pair.Substring(sep + 1)));
                list._friends[id] = new CharacterRef(id, name);
            }
            catch (FormatException)
            {
                // One corrupt entry must not empty the whole friend list.
            }
        }
        return list;
    }
}
