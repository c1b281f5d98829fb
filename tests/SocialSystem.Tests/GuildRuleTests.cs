using System.Collections.Generic;
using SocialSystem.Core.Guilds;
using Xunit;

namespace SocialSystem.Tests
{
    // The guild book's rules: founding, invitations, ranks, kicks, contributions and elections.
    public class GuildRuleTests
    {
        private const long Day = 86400;
        private static readonly GuildSettings Settings = new GuildSettings(7, 7, 2, true, 1000, ElectionSettings.Default);

        private static GuildBook BookWith(out Guild guild, int members, long joinedAt = 0)
        {
            var book = new GuildBook();
            Assert.Equal(GuildResult.Ok, book.Create(1, "Jarl", "acc1", " Wolves ", joinedAt, out guild));
            for (long id = 2; id <= members; id++)
            {
                Assert.Equal(GuildResult.Ok, book.Invite(1, id, "", Settings, joinedAt));
                Assert.Equal(GuildResult.Ok, book.Accept(id, "P" + id, "acc" + id, guild.Id, Settings, joinedAt));
            }
            return book;
        }

        [Fact]
        public void FoundingChecksNameAndMembership()
        {
            var book = BookWith(out Guild guild, 1);
            Assert.Equal("Wolves", guild.Name);
            Assert.Equal(GuildRank.Jarl, guild.Find(1).Rank);
            Assert.Equal(GuildResult.AlreadyInGuild, book.Create(1, "Jarl", "acc1", "Other", 0, out _));
            Assert.Equal(GuildResult.NameTaken, book.Create(2, "B", "acc2", "wolves", 0, out _));
            Assert.Equal(GuildResult.InvalidName, book.Create(2, "B", "acc2", "ab", 0, out _));
            Assert.Equal(GuildResult.InvalidName, book.Create(2, "B", "acc2", "<b>Bold</b>", 0, out _));
        }

        [Fact]
        public void InvitationsAreBoundCappedAndExpire()
        {
            var book = BookWith(out Guild guild, 2);
            // A newcomer may not invite; a member of a guild cannot be invited.
            Assert.Equal(GuildResult.NotAllowed, book.Invite(2, 9, "", Settings, 0));
            Assert.Equal(GuildResult.AlreadyInGuild, book.Invite(1, 2, "", Settings, 0));
            // An invite bound to an account refuses another account.
            Assert.Equal(GuildResult.Ok, book.Invite(1, 9, "acc9", Settings, 0));
            Assert.Equal(GuildResult.AccountMismatch, book.Accept(9, "N", "other", guild.Id, Settings, 0));
            for (long id = 10; id < 29; id++) Assert.Equal(GuildResult.Ok, book.Invite(1, id, "", Settings, 0));
            Assert.Equal(GuildResult.TooManyInvites, book.Invite(1, 99, "", Settings, 0));
            // Expired invites are refused and removed by the tick.
            Assert.Equal(GuildResult.NoInvite, book.Accept(10, "N", "acc10", guild.Id, Settings, 8 * Day));
            var expired = new List<long>();
            Assert.True(book.Tick(Settings, 8 * Day, new List<long>(), expired));
            Assert.Equal(20, expired.Count);
        }

        [Fact]
        public void RanksFollowTheActorsPower()
        {
            var book = BookWith(out Guild guild, 4);
            Assert.Equal(GuildResult.Ok, book.SetRank(1, 2, GuildRank.Officer, Settings, 0));
            // An officer may not make officers or touch the Jarl; nobody is made Jarl by a rank change.
            Assert.Equal(GuildResult.NotAllowed, book.SetRank(2, 3, GuildRank.Officer, Settings, 0));
            Assert.Equal(GuildResult.NotAllowed, book.SetRank(1, 3, GuildRank.Jarl, Settings, 0));
            Assert.Equal(GuildResult.Ok, book.SetRank(2, 3, GuildRank.Member, Settings, 0));
            // Back to Newcomer only within the newcomer time.
            Assert.Equal(GuildResult.Ok, book.SetRank(2, 3, GuildRank.Newcomer, Settings, Day));
            Assert.Equal(GuildResult.NotAllowed, book.SetRank(1, 2, GuildRank.Newcomer, Settings, 8 * Day));
            // Handing over makes the old Jarl an Officer.
            Assert.Equal(GuildResult.NotAllowed, book.Transfer(1, 3));
            Assert.Equal(GuildResult.Ok, book.Transfer(1, 2));
            Assert.Equal(GuildRank.Jarl, guild.Find(2).Rank);
            Assert.Equal(GuildRank.Officer, guild.Find(1).Rank);
        }

        [Fact]
        public void KicksAreLimitedPerDayForMembers()
        {
            var book = BookWith(out Guild guild, 5);
            var promoted = new List<long>();
            book.Tick(Settings, 7 * Day, promoted, new List<long>());
            Assert.Equal(new long[] { 2, 3, 4, 5 }, promoted);
            Assert.Equal(GuildResult.TargetNotMember, book.Kick(1, 1, Settings, 7 * Day));
            Assert.Equal(GuildResult.Ok, book.Kick(1, 2, Settings, 7 * Day));
            Assert.Equal(GuildResult.Ok, book.Kick(1, 3, Settings, 7 * Day));
            Assert.Equal(GuildResult.KickLimit, book.Kick(1, 4, Settings, 7 * Day));
            Assert.Equal(GuildResult.Ok, book.Kick(1, 4, Settings, 8 * Day));
            Assert.Equal(2, guild.Members.Count);
        }

        [Fact]
        public void LeavingPassesTheSeatAndTheLastOneDissolves()
        {
            var book = BookWith(out Guild guild, 3);
            Assert.Equal(GuildResult.NotLastMember, book.Disband(1));
            Assert.Equal(GuildResult.Ok, book.Leave(1));
            Assert.Equal(GuildRank.Jarl, guild.Find(2).Rank);
            book.Leave(2);
            book.Leave(3);
            Assert.Empty(book.Guilds);
        }

        [Fact]
        public void ContributionsKeepTheDailyCapPerAccount()
        {
            var book = BookWith(out Guild guild, 2);
            Assert.Equal(GuildResult.ContributionInvalid, book.Contribute(2, "acc2", 0, Settings, 0));
            Assert.Equal(GuildResult.AccountMismatch, book.Contribute(2, "accX", 10, Settings, 0));
            Assert.Equal(GuildResult.Ok, book.Contribute(2, "acc2", 700, Settings, 0));
            Assert.Equal(GuildResult.DailyLimit, book.Contribute(2, "acc2", 400, Settings, 10));
            Assert.Equal(GuildResult.Ok, book.Contribute(2, "acc2", 300, Settings, 10));
            Assert.Equal(GuildResult.Ok, book.Contribute(2, "acc2", 400, Settings, Day));
            Assert.Equal(1400, guild.TotalContributed);
            var off = new GuildSettings(7, 7, 2, false, 0, ElectionSettings.Default);
            Assert.Equal(GuildResult.ContributionsOff, book.Contribute(2, "acc2", 10, off, Day));
        }

        [Fact]
        public void AnElectionRunsFromPetitionsToANewJarl()
        {
            var book = BookWith(out Guild guild, 4);
            long now = 8 * Day;
            book.Tick(Settings, now, new List<long>(), new List<long>());
            Assert.Equal(GuildResult.NotAllowed, book.Petition(1, true, Settings, now));
            Assert.Equal(GuildResult.NoElection, book.Stand(2, true, Settings, now));
            Assert.Equal(GuildResult.Ok, book.Petition(2, true, Settings, now));
            Assert.Null(guild.Election);
            Assert.Equal(GuildResult.Ok, book.Petition(3, true, Settings, now));
            Assert.Equal(ElectionPhase.Candidacy, guild.Election.Phase);
            // Ranks are frozen while it runs.
            Assert.Equal(GuildResult.ElectionRunning, book.SetRank(1, 2, GuildRank.Officer, Settings, now));
            Assert.Equal(GuildResult.Ok, book.Stand(2, true, Settings, now));
            Assert.Equal(GuildResult.NotAllowed, book.Stand(1, false, Settings, now));
            // The timer moves the phase on.
            now += 2 * Day;
            Assert.True(book.IsElectionDue(guild, Settings, now));
            Assert.True(book.AdvanceElection(guild, Settings, now));
            Assert.Equal(ElectionPhase.Voting, guild.Election.Phase);
            Assert.Equal(GuildResult.NotAllowed, book.Vote(3, 4, Settings, now));
            Assert.Equal(GuildResult.Ok, book.Vote(3, 2, Settings, now));
            Assert.Equal(GuildResult.AlreadyVoted, book.Vote(3, 2, Settings, now));
            Assert.Equal(GuildResult.Ok, book.Vote(4, 2, Settings, now));
            Assert.Equal(GuildResult.Ok, book.Vote(2, 2, Settings, now));
            Assert.Equal(GuildResult.Ok, book.Vote(1, 1, Settings, now));
            Assert.Null(guild.Election);
            Assert.Equal(2, guild.Jarl.PlayerId);
            Assert.Equal(GuildResult.ElectionResting, book.Petition(3, true, Settings, now));
        }

        [Fact]
        public void PetitionCriteriaNameEachUnmetRule()
        {
            var book = BookWith(out Guild guild, 2);
            GuildMember newcomer = guild.Find(2);
            Assert.Equal(PetitionCriteria.NotJarl | PetitionCriteria.NotResting,
                GuildElections.Criteria(guild, newcomer, ElectionSettings.Default, Day));
            Assert.Equal(GuildResult.NotEligible, book.Petition(2, true, Settings, Day));
            Assert.Equal(7 * Day, GuildElections.MemberFrom(newcomer, Settings));
            Assert.Equal(4, GuildElections.PetitionsNeeded(10, ElectionSettings.Default));
            // One other account can never reach the two petitions needed.
            book.Tick(Settings, 8 * Day, new List<long>(), new List<long>());
            Assert.Equal(GuildResult.TooFewVoters, book.Petition(2, true, Settings, 8 * Day));
        }
    }
}
