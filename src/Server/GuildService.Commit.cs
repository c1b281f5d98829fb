using System.Collections.Generic;
using System.Linq;
using SocialSystem.Core.Guilds;
using SocialSystem.Networking;
using UnityEngine;

namespace SocialSystem.Server
{
    internal sealed partial class GuildService
    {
        /// <summary>
        /// Pushes what changed in a guild since <paramref name="before"/>: the roster to its members,
        /// departures and ranks as notices, the invites, the relations, the election and the
        /// directory; then schedules the save. The keys are the departure notices for the one who
        /// left and for those who stay.
        /// </summary>
        private void Commit(Snapshot before, int guildId, string leftSelfKey, string leftOthersKey)
        {
            var guild = Book.Find(guildId);
            // Null for a guild no longer in the book, which makes every former member a departure.
            var after = Snapshot.Of(guild);
            var removed = new List<long>();
            foreach (var entry in before.Members)
            {
                if (after.Members.ContainsKey(entry.Key))
                    continue;
                removed.Add(entry.Key);
                // Read before the index is rebuilt: only the old one still knows the account.
                if (_members.TryGetValue(entry.Key, out var gone) && TryGetVerifiedSession(gone, out var session))
                {
                    SendNoGuild(session);
                    _messenger.Notice(session, leftSelfKey, before.Name);
                }
                if (guild != null)
                    NoticeMembers(guild, leftOthersKey, entry.Value.Name);
            }
            Reindex();

            // Joined, left or ranked anew: the relation to the guildmates may have changed.
            var moved = new List<long>(removed);
            var changed = new HashSet<long>();
            foreach (var entry in after.Members)
            {
                if (!before.Members.TryGetValue(entry.Key, out var was))
                    moved.Add(entry.Key);
                else if (was.Rank != entry.Value.Rank)
                {
                    moved.Add(entry.Key);
                    NoticeMembers(guild, RankChangedKeys[(int)entry.Value.Rank], entry.Value.Name);
                }
                if (was != entry.Value)
                    changed.Add(entry.Key);
            }

            if (guild != null)
            {
                foreach (var member in guild.Members)
                {
                    if (!TryGetVerifiedSession(member, out var mate))
                        continue;
                    // A new member, or one whose rank changed what it may see, gets every row. The
                    // client takes a partial state of another guild as the whole roster.
                    bool whole = !before.Members.TryGetValue(member.PlayerId, out var was) || was.Rank != member.Rank;
                    var rows = guild.Members.Where(m => whole || changed.Contains(m.PlayerId)).Select(m => View(m, member.Rank)).ToList();
                    _messenger.Send(mate, ServerOp.GuildState, pkg => PackageCodec.WriteGuildState(pkg, Head(guild), false, rows, removed));
                }
                // Petitions, candidates and votes are not in the snapshot, so the election goes
                // out once with every commit.
                SendElection(guild, SocialConfig.GuildSettings, Now);
            }

            foreach (long playerId in before.Invitees.Concat(after.Invitees))
                if (before.Invitees.Contains(playerId) != after.Invitees.Contains(playerId)
                    && _sessions.TryGetByPlayer(playerId, out var invitee))
                    SendInvites(invitee);

            var everyone = before.Members.Keys.Concat(after.Members.Keys).Distinct().ToList();
            foreach (long playerId in moved)
                RaiseRelations(playerId, everyone);

            // A pending contribution is carried by this push; the directory still has to show it.
            if (_pendingProgress.Remove(guildId) || moved.Count > 0 || before.Id != after.Id
                || before.Name != after.Name || before.Total != after.Total)
                _directoryDirty = true;
            Store.MarkDirty(Time.time);
        }
    }
}
