using System.Collections.Generic;

namespace SocialSystem.Core;

/// <summary>
/// Read-only view of one party. It keeps the list passed in rather than a copy, so the caller must
/// not change that list afterwards.
/// </summary>
public sealed class PartySnapshot
{
    private readonly List<PartyMemberInfo> _members;

    public PartySnapshot(int partyId, long leaderId, List<PartyMemberInfo> members)
    {
        PartyId = partyId;
        LeaderId = leaderId;
        _members = members;
    }

    /// <summary>Inget parti: alla lägesfrågor svarar falskt.</summary>
    public static readonly PartySnapshot None = new PartySnapshot(0, 0, new List<PartyMemberInfo>());

    /// <summary>0 = inget parti.</summary>
    public int PartyId { get; }

    public long LeaderId { get; }

    public IReadOnlyList<PartyMemberInfo> Members => _members;

    public bool IsInParty => PartyId != 0;

    public bool IsLeader(long playerId) => IsInParty && LeaderId == playerId;

    public bool Contains(long playerId) => IndexOf(playerId) >= 0;

    /// <summary>True om spelaren är ansluten; false också om hen inte är med i partiet.</summary>
    public bool IsConnected(long playerId)
    {
        int index = IndexOf(playerId);
        return index >= 0 && _members[index].IsConnected;
    }

    /// <summary>
    /// Medlemmarna med ledaren först, utan den som ska undantas. Återanvänder listan och sorterar inte.
    /// </summary>
    public void CopyMembersLeaderFirst(List<PartyMemberInfo> buffer, long excludedPlayerId = 0)
    {
        buffer.Clear();
        // No party or a leader id missing from the list gives -1, so nobody is moved to the front
        // and members keep their stored order.
        int leader = IsInParty ? IndexOf(LeaderId) : -1;
        if (leader >= 0 && LeaderId != excludedPlayerId)
        {
            buffer.Add(_members[leader]);
        }
        for (int index = 0; index < _members.Count; index++)
        {
            if (index != leader && _members[index].Character.PlayerId != excludedPlayerId)
            {
                buffer.Add(_members[index]);
            }
        }
    }

    /// <summary>
    /// Linear scan. The first match wins and -1 means absent. The callers treat any index &gt;= 0
    /// as found.
    /// </summary>
    private int IndexOf(long playerId)
    {
        for (int index = 0; index < _members.Count; index++)
        {
            if (_members[index].Character.PlayerId == playerId)
            {
                return index;
            }
        }
        return -1;
    }
}
