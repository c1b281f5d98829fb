using System.Collections.Generic;
using SocialSystem.Core;
using SocialSystem.Core.Guilds;
using SocialSystem.Networking;
using Xunit;

namespace SocialSystem.Tests
{
    // Friend list storage, party seats, ready checks and the wire format.
    public class CoreTests
    {
        [Fact]
        public void FriendListSurvivesOddNamesAndCorruptEntries()
        {
            var list = new FriendList();
            Assert.True(list.AddOrUpdate(new CharacterRef(42, "Ann, the: Bold")));
            Assert.False(list.AddOrUpdate(new CharacterRef(0, "Nobody")));
            var back = FriendList.Deserialize(list.Serialize() + ",7:%%%,:QW5u,x:QW5u");
            Assert.Equal(1, back.Count);
            Assert.True(back.TryGet(42, out var ann));
            Assert.Equal("Ann, the: Bold", ann.Name);
        }

        [Fact]
        public void PartyLeadPassesToTheOldestMember()
        {
            var party = new Party(1, new CharacterRef(1, "A"));
            party.Add(new CharacterRef(2, "B"));
            party.Add(new CharacterRef(3, "C"));
            Assert.True(party.Remove(1));
            Assert.Equal(2, party.LeaderId);
            Assert.False(party.Promote(9));
            Assert.True(party.EnsureLeader(id => id == 3));
            Assert.Equal(3, party.LeaderId);
        }

        [Fact]
        public void ReadyCheckTakesOneAnswerAndExpiresTheRest()
        {
            var check = new ReadyCheck(1, 1, 120f);
            check.Add(1, ReadyState.Ready);
            check.Add(2, ReadyState.Pending);
            check.Add(3, ReadyState.Pending);
            Assert.True(check.Answer(2, false));
            Assert.False(check.Answer(2, true));
            Assert.False(check.Answer(9, true));
            Assert.False(check.IsComplete);
            check.ExpirePending();
            Assert.True(check.IsComplete);
            Assert.Equal(ReadyState.NotReady, check.States[3]);
        }

        [Fact]
        public void GuildStateRoundTripsAsAPartialDelta()
        {
            var pkg = new ZPackage();
            var rows = new List<GuildMemberView> { new GuildMemberView(5, "Eve", GuildRank.Officer, 10, 20, 30, 7) };
            pkg.WriteGuildState(new GuildView(3, "Wolves", "Hi", 1500, 99), false, rows, new List<long> { 8 });
            var read = new ZPackage(pkg.GetArray());
            read.ReadGuildState(out bool full, out GuildView head, out var readRows, out var removed);
            Assert.False(full);
            Assert.Equal(("Wolves", "Hi", 1500L), (head.Name, head.Message, head.TotalContributed));
            Assert.Equal(GuildRank.Officer, readRows[0].Rank);
            Assert.Equal(new long[] { 8 }, removed);
        }
    }
}
