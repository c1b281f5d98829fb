/*
 * Holds the relation facts between a viewer and a subject, and pure rules that decide visibility,
 * messaging and invites from those facts alone.
 */
using SocialSystem.Core;

namespace SocialSystem.Server;

/// <summary>
/// What is known about a viewer and a subject: the facts the visibility, messaging and invite rules decide on.
/// </summary>
internal readonly struct RelationFacts
{
    public RelationFacts(bool mutualFriends, bool sameParty, bool guildmates, bool viewerSeesGuildDetails, bool subjectShowsGuildDetails)
    {
        MutualFriends = mutualFriends;
        SameParty = sameParty;
        Guildmates = guildmates;
        ViewerSeesGuildDetails = viewerSeesGuildDetails;
        SubjectShowsGuildDetails = subjectShowsGuildDetails;
    }

    public bool MutualFriends { get; }
    public bool SameParty { get; }
    public bool Guildmates { get; }
    public bool ViewerSeesGuildDetails { get; }
    public bool SubjectShowsGuildDetails { get; }
}

internal static class SocialRelations
{
    /// <summary>
    /// Friends and party members always see each other. Guildmates see each other only when both
    /// detail flags are true, so a viewer who sees details still gets nothing if the subject's flag
    /// is false.
    /// </summary>
    public static bool CanSee(RelationFacts facts) =>
        facts.MutualFriends || facts.SameParty || (facts.Guildmates && facts.ViewerSeesGuildDetails && facts.SubjectShowsGuildDetails);

    /// <summary>
    /// Looser than CanSee, because any guildmate may message regardless of the detail flags.
    /// </summary>
    public static bool CanMessage(RelationFacts facts) =>
        facts.MutualFriends || facts.SameParty || facts.Guildmates;

    /// <summary>
    /// Every filter value other than Nobody and Friends accepts everyone. Friends admits guildmates
    /// as well, but not party members on that basis alone.
    /// </summary>
    public static bool AcceptsInviteFrom(InviteFilter filter, RelationFacts facts) => filter switch
    {
        InviteFilter.Nobody => false,
        InviteFilter.Friends => facts.MutualFriends || facts.Guildmates,
        _ => true,
    };
}
