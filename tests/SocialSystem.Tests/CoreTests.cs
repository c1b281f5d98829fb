/*
 * Unit tests for the core types, run without the host: a friend list whose serialized text keeps
 * one valid entry and drops malformed ones, and a party whose lead moves when the leader leaves or
 * on request.
 */
using SocialSystem.Core;
using Xunit;

namespace SocialSystem.Tests
{
    // Friend list storage and party seats.
    public class CoreTests
    {
        [Fact]
        public void FriendListSurvivesOddNamesAndCorruptEntries()
        {
            var list = new FriendList();
            Assert.True(list.AddOrUpdate(new CharacterRef(42, "Ann, the: Bold")));
            Assert.False(list.AddOrUpdate(new CharacterRef(0, "Nobody")));
            // Malformed entries are appended to the serialized text, and Deserialize must skip
            // them while keeping the single stored friend, whose name contains a comma and a
            // colon.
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
            // Removing leader 1 hands the lead to id 2, the earliest remaining member, while
            // promoting an id that is not in the party returns false.
            Assert.True(party.Remove(1));
            Assert.Equal(2, party.LeaderId);
            Assert.False(party.Promote(9));
            Assert.True(party.EnsureLeader(id => id == 3));
            Assert.Equal(3, party.LeaderId);
        }
    }
}
