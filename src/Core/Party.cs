#nullable enable
using System;
using System.Collections.Generic;

namespace SocialSystem.Core;

/// <summary>
/// An instanced group. Membership only — invites, reservation and wire encoding are the
/// service's job. Capacity is deliberately absent: the group size is a config decision.
/// </summary>
public sealed class Party
{
    readonly List<CharacterRef> _members = new();

    public Party(int id, CharacterRef leader)
    {
        Id = id;
        // The leader is always the first member, and members stay in join order.
        _members.Add(leader);
        LeaderId = leader.PlayerId;
    }

    public int Id { get; }
    public long LeaderId { get; private set; }
    public IReadOnlyList<CharacterRef> Members => _members;
    public int Count => _members.Count;

    public bool IsLeader(long playerId) => LeaderId == playerId;
    public bool Contains(long playerId) => IndexOf(playerId) >= 0;

    public void Add(CharacterRef member)
    {
        // A repeated add is ignored and keeps the member's original place.
        if (!Contains(member.PlayerId)) _members.Add(member);
    }

    /// <returns>True when the member was found and removed.</returns>
    public bool Remove(long playerId)
    {
        int index = IndexOf(playerId);
        if (index < 0) return false;
        _members.RemoveAt(index);
        // When others remain, a departing leader's seal goes to the oldest remaining member at
        // index 0.
        if (LeaderId == playerId && _members.Count > 0) LeaderId = _members[0].PlayerId;
        return true;
    }

    /// <summary>Passes the seal to a member.</summary>
    public bool Promote(long playerId)
    {
        // Only a current member can be promoted.
        if (!Contains(playerId)) return false;
        LeaderId = playerId;
        return true;
    }

    /// <summary>
    /// The oldest member who may hold the seal, when the current one may not.
    /// </summary>
    public bool EnsureLeader(Predicate<long> canLead)
    {
        // Returns false both when the leader may stay and when no member qualifies. In either case
        // LeaderId is unchanged.
        if (canLead(LeaderId)) return false;
        foreach (var member in _members)
        {
            // Members are walked in join order, so the oldest eligible member takes the seal.
            if (!canLead(member.PlayerId)) continue;
            LeaderId = member.PlayerId;
            return true;
        }
        return false;
    }

    public bool TryGetMember(long playerId, out CharacterRef member)
    {
        int i = IndexOf(playerId);
        member = i >= 0 ? _members[i] : default;
        return i >= 0;
    }

    int IndexOf(long playerId)
    {
        for (int i = 0; i < _members.Count; i++) if (_members[i].PlayerId == playerId) return i;
        return -1;
    }
}
