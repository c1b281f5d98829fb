/*
 * Drives GuildBook directly, without the host, and checks the exact result each method returns for
 * invitations, rank changes, leaving, contributions and elections. Every test builds its guild
 * through BookWith and passes the shared Settings with an explicit time in seconds, counted in
 * multiples of Day, so outcomes that depend on elapsed time are fixed by the test alone.
 */
using System.Collections.Generic;
using SocialSystem.Core.Guilds;
using Xunit;

namespace SocialSystem.Tests
{
    // The guild book's rules that no host test reaches: invitations, ranks, leaving, contributions and elections.
    public class GuildRuleTests
    {
        private const long Day = GuildSettings.SecondsPerDay;
        /// <summary>
        /// Shared by all tests; the contributions test builds a copy that differs only in its
        /// fourth and fifth arguments and gets ContributionsOff back.
        /// </summary>
        private static readonly GuildSettings Settings = new GuildSettings(7, 7, 2, true, 1000, ElectionSettings.Default);

        /// <summary>
        /// Player 1 founds the guild at time 0, then each id from 2 up to members is invited by
        /// player 1 and accepts as "P"+id with account "acc"+id, so members counts the founder: 4
        /// gives ids 1 to 4. Asserting Ok on every step makes a broken setup fail here rather than
        /// in a later check.
        /// </summary>
        private static GuildBook BookWith(out Guild guild, int members)
        {
            var book = new GuildBook();
            Assert.Equal(GuildResult.Ok, book.Create(1, "Jarl", "acc1", " Wolves ", 0, out guild));
            for (long id = 2; id <= members; id++)
            {
                Assert.Equal(GuildResult.Ok, book.Invite(1, id, "", Settings, 0));
                Assert.Equal(GuildResult.Ok, book.Accept(id, "P" + id, "acc" + id, guild.Id, Settings, 0));
            }
            return book;
        }

        [Fact]
        public void InvitationsAreBoundToTheAccountAndNotForNewcomers()
        {
            var book = BookWith(out Guild guild, 2);
            // Member 2 joined at time 0 and still holds the rank it was given on joining, so
            // Invite refuses it.
            Assert.Equal(GuildResult.NotAllowed, book.Invite(2, 9, "", Settings, 0));
            // An invite bound to an account refuses another account.
            Assert.Equal(GuildResult.Ok, book.Invite(1, 9, "acc9", Settings, 0));
            Assert.Equal(GuildResult.AccountMismatch, book.Accept(9, "N", "other", guild.Id, Settings, 0));
        }

        [Fact]
        public void RanksFollowTheActorsPower()
        {
            var book = BookWith(out _, 4);
            Assert.Equal(GuildResult.Ok, book.SetRank(1, 2, GuildRank.Officer, Settings, 0));
            // An officer may not make officers or touch the Jarl; nobody is made Jarl by a rank change.
            Assert.Equal(GuildResult.NotAllowed, book.SetRank(2, 3, GuildRank.Officer, Settings, 0));
            Assert.Equal(GuildResult.NotAllowed, book.SetRank(1, 3, GuildRank.Jarl, Settings, 0));
            Assert.Equal(GuildResult.Ok, book.SetRank(2, 3, GuildRank.Member, Settings, 0));
            // Back to Newcomer only within the newcomer time.
            Assert.Equal(GuildResult.Ok, book.SetRank(2, 3, GuildRank.Newcomer, Settings, Day));
            // The officer's change of member 3 at one day passed; at eight days the Jarl's attempt
            // to put officer 2 back to Newcomer is refused.
            Assert.Equal(GuildResult.NotAllowed, book.SetRank(1, 2, GuildRank.Newcomer, Settings, 8 * Day));
            // Naming itself as the target gives TargetNotMember.
            Assert.Equal(GuildResult.TargetNotMember, book.Kick(1, 1, Settings, 0));
        }

        [Fact]
        public void LeavingPassesTheSeatAndTheLastOneDissolves()
        {
            var book = BookWith(out Guild guild, 3);
            Assert.Equal(GuildResult.NotLastMember, book.Disband(1));
            Assert.Equal(GuildResult.Ok, book.Leave(1));
            Assert.Equal(GuildRank.Jarl, guild.Find(2).Rank);
            // These two results go unchecked; only the empty list afterwards is asserted.
            book.Leave(2);
            book.Leave(3);
            Assert.Empty(book.Guilds);
        }

        [Fact]
        public void ContributionsNeedTheMembersAccountAndLevelsOn()
        {
            var book = BookWith(out _, 2);
            Assert.Equal(GuildResult.AccountMismatch, book.Contribute(2, "accX", 10, Settings, 0));
            var off = new GuildSettings(7, 7, 2, false, 0, ElectionSettings.Default);
            // The matching account is used, so only the switched-off setting can cause the
            // refusal.
            Assert.Equal(GuildResult.ContributionsOff, book.Contribute(2, "acc2", 10, off, Day));
        }

        [Fact]
        public void RanksAreFrozenWhileAnElectionRuns()
        {
            var book = BookWith(out Guild guild, 4);
            long now = 8 * Day;
            book.Tick(Settings, now, new List<long>(), new List<long>());
            Assert.Equal(GuildResult.Ok, book.Petition(2, true, Settings, now));
            Assert.Equal(GuildResult.Ok, book.Petition(3, true, Settings, now));
            Assert.Equal(ElectionPhase.Candidacy, guild.Election.Phase);
            Assert.Equal(GuildResult.ElectionRunning, book.SetRank(1, 2, GuildRank.Officer, Settings, now));
        }

        [Fact]
        public void PetitionCriteriaNameEachUnmetRule()
        {
            var book = BookWith(out Guild guild, 2);
            // Assert.Equal on the flags demands exactly these two bits for member 2 at one day, so
            // any further unmet rule would add a bit and fail.
            Assert.Equal(PetitionCriteria.NotJarl | PetitionCriteria.NotResting,
                GuildElections.Criteria(guild, guild.Find(2), ElectionSettings.Default, Day));
        }
    }
}
