/*
 * Builds a RelationFacts value for a pair of sessions and hands it to the static rules in
 * SocialRelations. Party membership comes from an injected delegate, and guild membership and
 * ranks come from GuildService.
 */
using SocialSystem.Core;
using SocialSystem.Core.Guilds;
using SocialSystem.Networking;

namespace SocialSystem.Server;

/// <summary>
/// The server-side predicate that decides whose presence is visible, whose messages get through and who may
/// invite whom.
/// </summary>
internal sealed class RelationService
{
    private readonly GuildService _guilds;
    private readonly System.Func<long, long, bool> _areInSameParty;

    public RelationService(GuildService guilds, System.Func<long, long, bool> areInSameParty)
    {
        _guilds = guilds;
        _areInSameParty = areInSameParty;
    }

    /// <summary>
    /// Both guild-detail flags are false unless the two sessions are guildmates, and in that case
    /// ranks are never looked up. Each flag checks only its own side's rank.
    /// </summary>
    public RelationFacts Facts(ServerSession viewer, ServerSession subject)
    {
        var guildmates = _guilds.AreGuildmates(viewer, subject);
        return new RelationFacts(
            viewer.IsMutualFriendOf(subject),
            _areInSameParty(viewer.PlayerId, subject.PlayerId),
            guildmates,
            guildmates && SeesDetails(viewer),
            guildmates && SeesDetails(subject));
    }

    /// <summary>Whether <paramref name="viewer"/> may see <paramref name="subject"/>'s presence.</summary>
    public bool CanSee(ServerSession viewer, ServerSession subject) => SocialRelations.CanSee(Facts(viewer, subject));

    public bool CanMessage(ServerSession sender, ServerSession recipient) => SocialRelations.CanMessage(Facts(sender, recipient));

    /// <summary>
    /// The invitee is passed as the viewer, so the facts describe the invitee looking at the
    /// inviter.
    /// </summary>
    public bool AcceptsInviteFrom(ServerSession invitee, ServerSession inviter)
        => SocialRelations.AcceptsInviteFrom(invitee.InviteFilter, Facts(invitee, inviter));

    /// <summary>
    /// A session without a rank never sees details.
    /// </summary>
    private bool SeesDetails(ServerSession session)
    {
        var rank = _guilds.RankOf(session);
        return rank.HasValue && GuildRules.SeesDetails(rank.Value);
    }
}
