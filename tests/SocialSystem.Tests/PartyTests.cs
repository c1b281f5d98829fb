/*
 * Checks parties, ready checks and the party HUD by driving the host with scripted input and
 * matching its output, and ends with direct calls to PartyService.SanitizeInviteFilter and
 * SocialRelations.AcceptsInviteFrom. Most assertions search the whole output, so they prove a
 * message appeared but not when it did; checks that must follow a given step go through
 * HostRun.After. Fake players answer invitations by themselves unless a script turns their
 * automatic accept off.
 */
using SocialSystem.Core;
using SocialSystem.Server;
using Xunit;

namespace SocialSystem.Tests
{
    // Parties, ready checks and the party HUD, run from the start command, plus the invite filter's rules.
    public class PartyTests
    {
        /// <summary>
        /// Builds a fake-player console line, e.g. Fake("leave Bob") gives ":console
        /// socialsystem_fake leave Bob".
        /// </summary>
        private static string Fake(string args) => ":console socialsystem_fake " + args;

        [Fact]
        public void InviteAnswerLeadKickLeaveAndPartyChat()
        {
            // With the size cap at 3 the party is full once Bob and Cid are in with Ann; Eve's
            // automatic accept is off so her first invitation can be declined and the second
            // refused.
            string output = HostRun.Run(HostRun.WithFakes(new[] { "Bob", "Cid", "Dan", "Eve" },
                ":config 1 - Party/Max party size = 3", Fake("autoaccept Eve off"),
                "/p hi", ":key P", ":click Invite", ":type Ann", ":click Invite", ":type Bob", ":click Invite", ":type Cid",
                ":zdo SocialSystem_PartyId", Fake("invite Dan Cid"),
                ":click right Bob", ":click Make leader", ":click Yes", Fake("invite Bob Dan"),
                "/p hello all", Fake("kick Cid Bob"), Fake("kick Bob Cid"), Fake("leave Bob"), ":zdo SocialSystem_PartyId",
                ":click Invite", ":type Eve", Fake("decline Eve"), ":click Invite", ":type Eve",
                Fake("invite Eve"), ":click No", ":quit"));

            Assert.Contains("[Message] You are not in a party.", output);
            Assert.Contains("[Message] You cannot choose yourself.", output);
            Assert.Contains("[Chat] Cid joined the party.", output);
            // Read with :zdo after Bob and Cid joined; the same key reads 0 once Bob has left.
            Assert.Contains("[Host] SocialSystem_PartyId = 1", output);
            // Dan's invite fails because Cid is already in Ann's party.
            Assert.Contains("Dan sees: Cid is already in a party.", output);
            Assert.Contains("Bob sees: Bob leads the party now.", output);
            // Bob, now leader, tries to add Dan to the party of three.
            Assert.Contains("Bob sees: The party is full.", output);
            Assert.Contains("Cid reads in party chat: Ann: hello all", output);
            // Cid tries to kick Bob but Bob leads.
            Assert.Contains("Cid sees: Only the party leader can do that.", output);
            Assert.Contains("Cid sees: You were kicked from the party.", output);
            // With Cid kicked, Bob's leaving leaves Ann alone and the party is disbanded.
            Assert.Contains("[Message] The party was disbanded.", HostRun.After(output, Fake("leave Bob")));
            Assert.Contains("[Host] SocialSystem_PartyId = 0", output);
            Assert.Contains("[Message] Eve declined your party invitation.", output);
            // Eve declined just before, so the second invite is refused with the wait message.
            Assert.Contains("[Message] Wait a moment before inviting Eve again.", output);
            // Ann clicks No on Eve's invitation.
            Assert.Contains("Eve sees: Ann declined your party invitation.", output);
        }

        [Fact]
        public void TheInviteFilterRefusesWhatItShould()
        {
            const string Filter = ":config 2 - Interface/Accept party invites from = ";
            // Each filter is set through config before the invite it governs; Bob is added as a
            // friend only between his two invites, so his first is refused and his second is sent.
            string output = HostRun.Run(HostRun.WithFakes(new[] { "Bob", "Cid" },
                Filter + "Friends", Fake("invite Bob"), ":key O", ":click AddFriend", ":type Bob", ":key Escape",
                Fake("invite Bob"), ":click No", Filter + "Nobody", Fake("invite Cid"), Filter + "Everyone", Fake("invite Cid"), ":quit"));

            // After finds Bob's first invite, made under Friends before the friendship.
            Assert.Contains("Bob sees: Ann does not accept party invitations from you.", HostRun.After(output, Fake("invite Bob")));
            Assert.Contains("Bob sees: Party invitation sent to Ann.", HostRun.After(output, ":key Escape"));
            Assert.Contains("Cid sees: Ann does not accept party invitations from you.", HostRun.After(output, Filter + "Nobody"));
            Assert.Contains("Cid sees: Party invitation sent to Ann.", HostRun.After(output, Filter + "Everyone"));
        }

        [Fact]
        public void SeatsVitalsReadyChecksAndThePartyHud()
        {
            // Rejoin time is half a minute, and Cid's automatic accept is off so the ready checks
            // wait on his answer.
            string output = HostRun.Run(HostRun.WithFakes(new[] { "Bob", "Cid", "Dan" },
                ":config 1 - Party/Rejoin time (minutes) = 0.5", ":key P",
                ":click Invite", ":type Bob", ":click Invite", ":type Cid", ":click Invite", ":type Dan",
                Fake("vitals Bob 40"), Fake("autoaccept Cid off"), ":click ReadyCheck", ":wait 1", ":screen",
                Fake("decline Cid"), ":click ReadyCheck", ":wait 11", ":click ReadyCheck", ":wait 121",
                Fake("offline Bob"), ":wait 1", ":screen", Fake("online Bob"), Fake("offline Dan"), ":wait 31",
                ":click Leave", ":click Yes", ":wait 1", ":screen", ":quit"));

            string checking = HostRun.After(output, ":wait 1");
            Assert.Contains("HealthText \"40\"", checking);
            // Cid has not answered yet, so his entry shows a question mark.
            Assert.Contains("Pending \"?\" #F2C74C", checking);
            Assert.Contains("Icon image #73D959", checking);
            Assert.Contains("[Message] Not ready: Cid", output);
            // The second ready check comes straight after the first and is refused; the :wait 11
            // passes before the third.
            Assert.Contains("[Message] Wait a moment before the next ready check.", output);
            // Cid never answers the third check, and after the long wait he is reported not ready
            // again.
            Assert.Contains("[Message] Not ready: Cid", HostRun.After(output, ":wait 121"));
            Assert.Contains("[Message] Bob disconnected. Their place is kept for 0.5 min.", output);
            Assert.Contains("Reservation \"Disconnected\"", HostRun.After(output, Fake("offline Bob")));
            Assert.Contains("[Message] Bob is back in the party.", output);
            // Bob came back inside the hold; Dan stays offline through the :wait 31, which
            // outlasts the 0.5 min hold, so his seat is dropped.
            Assert.Contains("[Message] Dan did not return and left the party.", output);
            string left = HostRun.After(output, ":click Yes");
            Assert.Contains("[Message] You left the party.", left);
            // After leaving, the HUD's level line no longer appears.
            Assert.DoesNotContain("Level \"Level 10\"", left);
        }

        [Fact]
        public void NamesPinsGuildTagsPortraitsAndEchoLines()
        {
            // Bob gets prestige 3, Cid founds Wolves and contributes, Dan is hidden from the map,
            // and only Bob and Dan join Ann's party.
            string output = HostRun.Run(HostRun.WithFakes(new[] { "Bob", "Cid", "Dan" },
                Fake("prestige Bob 3"), Fake("guild Cid create Wolves"), ":wait 1", Fake("guild Cid contribute 500"),
                ":mapvisible Dan off", ":key P", ":click Invite", ":type Bob", ":click Invite", ":type Dan", ":wait 1", ":screen",
                ":config 2 - Interface/Show guild names above players = false", ":screen",
                "/dm Bob hi", Fake("guild Cid invite"), ":click Yes", ":wait 1", "/g hello", ":quit"));

            string shown = HostRun.After(output, ":screen");
            // Bob and Dan, in the party, share one name colour; Cid, outside it, has another.
            Assert.Contains("Name \"Bob\" #9EB5FF", shown);
            Assert.Contains("Name \"Cid\" #FFE6A6", shown);
            // Dan's pin is drawn with his name even though his map visibility is off, since he is
            // in the party.
            Assert.Contains("pin_Player image #9EB5FF\n    Name \"Dan\" #9EB5FF", shown);
            Assert.Contains("SocialSystem_GuildName \"Wolves\"", shown);
            Assert.Contains("Crown image SocialSystem_GuildCrown", shown);
            Assert.Contains("Face image SocialSystem_Portrait", shown);
            Assert.Contains("Rank \"3\"", shown);
            // Once the option is off, guild names over players no longer appear.
            Assert.DoesNotContain("SocialSystem_GuildName \"Wolves\"", HostRun.After(output, ":config 2 - Interface/Show guild names above players = false"));
            Assert.Contains("[Chat] To Bob: hi", output);
            // Ann joined Wolves by answering Yes to Cid's invite, so /g reaches the guild chat.
            Assert.Contains("[Chat] [Guild] Ann: hello", output);
        }

        [Fact]
        public void TheInviteFilterKeepsItsThreeValuesAndFriendsAdmitsGuildmatesOnly()
        {
            // Values outside the three, as 3 and -1 show, fall back to Everyone, while 2 maps to
            // Nobody.
            Assert.Equal(InviteFilter.Nobody, PartyService.SanitizeInviteFilter(2));
            Assert.Equal(InviteFilter.Everyone, PartyService.SanitizeInviteFilter(3));
            Assert.Equal(InviteFilter.Everyone, PartyService.SanitizeInviteFilter(-1));
            // Facts with only the third flag set pass Friends and those with only the second do
            // not; Nobody refuses even with all five set.
            var guildmate = new RelationFacts(false, false, true, false, false);
            var partyOnly = new RelationFacts(false, true, false, false, false);
            Assert.True(SocialRelations.AcceptsInviteFrom(InviteFilter.Friends, guildmate));
            Assert.False(SocialRelations.AcceptsInviteFrom(InviteFilter.Friends, partyOnly));
            Assert.False(SocialRelations.AcceptsInviteFrom(InviteFilter.Nobody, new RelationFacts(true, true, true, true, true)));
        }

        [Fact]
        public void GuildTagsGoWhenGuildsAreSwitchedOff()
        {
            // The tag over Cid shows on the first screen and is gone two waits after guilds are
            // disabled.
            string output = HostRun.Run(HostRun.WithFakes(new[] { "Cid" }, Fake("guild Cid create Wolves"), ":wait 1", ":screen",
                ":config 3 - Guilds/Guilds enabled = false", ":wait 2", ":screen 2", ":quit"));

            Assert.Contains("SocialSystem_GuildName \"Wolves\"", HostRun.After(output, ":screen"));
            Assert.DoesNotContain("SocialSystem_GuildName \"Wolves\"", HostRun.After(output, ":screen 2"));
        }

        [Fact]
        public void AHiddenMembersPinGoesWhenPositionsAreNoLongerShared()
        {
            // Bob hides from the map and joins; his pin shows while positions are shared and is
            // gone 30 waits after sharing is turned off.
            string output = HostRun.Run(HostRun.WithFakes(new[] { "Bob" }, ":mapvisible Bob off", ":key P", ":click Invite", ":type Bob",
                ":wait 1", ":screen", ":config 1 - Party/Share positions with party = false", ":wait 30", ":screen 2", ":quit"));

            const string pin = "pin_Player image #9EB5FF\n    Name \"Bob\"";
            Assert.Contains(pin, HostRun.After(output, ":screen"));
            Assert.DoesNotContain(pin, HostRun.After(output, ":screen 2"));
        }
    }
}
