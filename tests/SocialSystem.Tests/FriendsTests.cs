/*
 * Plays friend, presence and direct-message features through the host with fake players, then
 * checks the printed output. Small helpers cut that output up: OwnRing reads the player's own
 * avatar ring colour, FriendList cuts the friend list out of a screen print, and Count counts
 * exact matches. NewDirWithConfig writes a config file before the first run so options hold from
 * the start. Tests that restart the host reuse one directory, so saved state carries from one run
 * to the next.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace SocialSystem.Tests
{
    // Friends, presence and direct messages, played through the host.
    public class FriendsTests
    {
        /// <summary>
        /// Ring colours printed for each presence, as the screen dump shows them. Tests compare
        /// rings against these values instead of any text label.
        /// </summary>
        private const string Online = "#73D959", Away = "#F2B840", Invisible = "#8CA8D1", Offline = "#737373";

        // The own avatar ring colour in the first screen print after the given input line.
        private static string OwnRing(string output, string line) =>
            Regex.Match(HostRun.After(output, line), @"Avatar \[button\]\n\s+Ring image (#\w+)").Groups[1].Value;

        // The friend list part of the first screen print after the given input line.
        private static string FriendList(string output, string line)
        {
            string after = HostRun.After(output, line);
            // The list is taken from the FriendsHeader node up to the next Scrollbar after it.
            int start = after.IndexOf("FriendsHeader");
            Assert.True(start >= 0, "no friend list after " + line);
            return after.Substring(start, after.IndexOf("Scrollbar", start) - start);
        }

        /// <summary>
        /// Escapes the text so brackets and dots are matched literally.
        /// </summary>
        private static int Count(string output, string text) => Regex.Matches(output, Regex.Escape(text)).Count;

        private static string NewDirWithConfig(params string[] lines)
        {
            string dir = HostRun.NewDir();
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            // Lines are section headers and "key = value" pairs, written where the host reads its
            // settings when it starts.
            File.WriteAllLines(Path.Combine(dir, "BepInEx", "config", "M2Valheim.SocialSystem.cfg"), lines);
            return dir;
        }

        [Fact]
        public void FriendsAreAskedAnsweredListedAndRemoved()
        {
            // Cara's auto-accept is turned off, so her request waits until the console accepts it.
            // Dan's and Fay's requests arrive later and are answered with the two action buttons.
            // Bob is then removed through the right-click menu.
            string output = HostRun.Run(HostRun.WithFakes(new[] { "Bob", "Cara", "Dan", "Fay" },
                ":console socialsystem_fake autoaccept Cara off",
                ":key O",
                ":click AddFriend", ":type Bob",
                ":click AddFriend", ":type Cara",
                ":click AddFriend", ":type cara",
                ":click AddFriend", ":type Zed",
                ":console socialsystem_fake accept Cara",
                ":console socialsystem_fake request Dan", ":click Action_0",
                ":console socialsystem_fake request Fay", ":click Action_1",
                ":click right Bob", ":click Remove friend", ":click Yes",
                ":screen",
                ":console socialsystem_fake unfriend Cara",
                ":quit"));

            Assert.Contains("[Message] Bob is now your friend.", HostRun.After(output, ":type Bob"));
            // The repeated request is confirmed but not delivered twice.
            Assert.Contains("[Message] Friend request sent to Cara.", HostRun.After(output, ":type cara"));
            // Cara and "cara" are both confirmed, but only one request reaches her, so the name
            // lookup ignores case.
            Assert.Equal(1, Count(output, "[Console] [SocialSystem] Cara received a friend request from Ann"));
            Assert.Contains("[Message] No player named Zed is online.", HostRun.After(output, ":type Zed"));
            Assert.Contains("[Message] Cara is now your friend.", HostRun.After(output, ":console socialsystem_fake accept Cara"));
            // Action_0 accepts Dan's pending request, and Action_1 declines Fay's.
            Assert.Contains("[Message] Dan is now your friend.", HostRun.After(output, ":click Action_0"));
            Assert.Contains("Fay sees: Ann declined your friend request.", HostRun.After(output, ":click Action_1"));
            Assert.Contains("Bob was removed from the friends of Ann.", HostRun.After(output, ":click Yes"));
            // After Bob's removal, the list holds Cara and then Dan, both online.
            string list = FriendList(output, ":click Yes");
            Assert.Contains("\"Friends (2/2 online)\"", list);
            Assert.Matches("Name \"Cara\"[\\s\\S]*Name \"Dan\"", list);
            Assert.DoesNotContain("\"Bob\"", list);
            Assert.Contains("[Message] Cara removed you from their friends.", HostRun.After(output, ":console socialsystem_fake unfriend Cara"));
        }

        [Fact]
        public void ChosenStatusShowsAndInvisibleLooksOfflineToOthers()
        {
            // Ann picks Away, then Invisible. While invisible she is sent a request and a message,
            // and she messages Bob herself. Cara then hides and comes back online.
            string output = HostRun.Run(HostRun.WithFakes(new[] { "Bob", "Cara" },
                ":key O", ":click AddFriend", ":type Bob", ":click AddFriend", ":type Cara",
                ":click Avatar", ":click Away", ":screen",
                ":click Avatar", ":click Invisible", ":wait 1",
                ":console socialsystem_fake request Cara Ann",
                ":console socialsystem_fake dm Bob are you there",
                "/dm Bob still here",
                ":console socialsystem_fake status Cara invisible", ":wait 2", ":screen",
                ":console socialsystem_fake status Cara online",
                ":quit"));

            Assert.Equal(Away, OwnRing(output, ":click Away"));
            Assert.Equal(Invisible, OwnRing(output, ":wait 2"));
            // While Ann is invisible, a fake player's friend request and message to her are
            // refused as if she were offline.
            Assert.Contains("Cara sees: No player named Ann is online.", HostRun.After(output, ":console socialsystem_fake request Cara Ann"));
            Assert.Contains("Bob sees: That player is not online.", HostRun.After(output, ":console socialsystem_fake dm Bob are you there"));
            // Being invisible does not stop Ann's own /dm from reaching Bob.
            Assert.Contains("Bob received a message from Ann: still here", HostRun.After(output, "/dm Bob still here"));
            // Others' presence reaches the invisible player: a hidden friend shows offline, then comes online.
            string list = FriendList(output, ":wait 2");
            // "1/2 online": Bob counts as online, while the hidden Cara is drawn with the offline
            // ring.
            Assert.Contains("\"Friends (1/2 online)\"", list);
            Assert.Contains("Ring image " + Offline, list);
            Assert.Contains("[Message] Cara is online.", HostRun.After(output, ":console socialsystem_fake status Cara online"));
        }

        [Fact]
        public void IdlingForTheConfiguredMinutesTurnsAway()
        {
            // The interface section sets idle away after one minute.
            string dir = NewDirWithConfig("[2 - Interface]", "Auto away after minutes = 1");
            // 55 seconds stays under the minute and 65 in total passes it. Pressing W counts as
            // activity and turns Ann back online.
            string output = HostRun.Run(dir, "Ann", ":key O", ":wait 55", ":screen", ":wait 10", ":screen", ":key W", ":screen", ":quit");

            Assert.Equal(Online, OwnRing(output, ":wait 55"));
            Assert.Equal(Away, OwnRing(output, ":wait 10"));
            Assert.Equal(Online, OwnRing(output, ":key W"));
        }

        [Fact]
        public void AnInvisiblePartyMemberSharesNoHealthAndCannotBeInvitedById()
        {
            // Ann adds three friends and invites Bob and Cara to her party. Health updates are
            // sent before and after Cara turns invisible. Dan turns invisible between his menu
            // opening and the Invite click.
            string output = HostRun.Run(HostRun.WithFakes(new[] { "Bob", "Cara", "Dan" },
                ":key O", ":click AddFriend", ":type Bob", ":click AddFriend", ":type Cara", ":click AddFriend", ":type Dan",
                ":click right Bob", ":click Invite to party", ":click right Cara", ":click Invite to party",
                ":console socialsystem_fake vitals Cara 40", ":wait 1", ":screen",
                ":console socialsystem_fake status Cara invisible",
                ":console socialsystem_fake vitals Cara 10", ":console socialsystem_fake vitals Bob 70", ":wait 2", ":screen",
                ":click right Dan", ":console socialsystem_fake status Dan invisible", ":click Invite to party",
                ":quit"));

            Assert.Contains("HealthText \"40\"", HostRun.After(output, ":wait 1"));
            string hidden = HostRun.After(output, ":wait 2");
            // The print is cut at the M2Core_UiRoot node, so only the part before it is searched.
            hidden = hidden.Substring(0, hidden.IndexOf("M2Core_UiRoot"));
            // Bob's update to 70 is shown, but Cara's update to 10, sent while she is invisible,
            // is not.
            Assert.Contains("HealthText \"70\"", hidden);
            Assert.DoesNotContain("HealthText \"10\"", hidden);
            // The invite goes by id from a menu opened while Dan was visible, yet it is refused
            // like an invite to an offline player.
            Assert.Contains("[Message] That player is not online.", HostRun.After(output, ":console socialsystem_fake status Dan invisible"));
        }

        [Fact]
        public void DirectMessagesReachFriendsPartyAndGuildmatesAndReplyGoesToTheLastSender()
        {
            // Newcomer days are set to 0 in the config before the first input runs.
            string dir = NewDirWithConfig("[3 - Guilds]", "Newcomer days = 0");
            // Bob becomes a friend, Cara a party member through her invite, and Dan a guildmate
            // once Ann founds Wolves. Eve is none of these, which makes her the negative case for
            // /dm.
            string output = HostRun.Run(dir, "Ann", HostRun.WithFakes(new[] { "Bob", "Cara", "Dan", "Eve" },
                ":key O", ":click AddFriend", ":type Bob", ":key O",
                ":console socialsystem_fake invite Cara", ":click Yes",
                ":key J", ":click Found guild (500 coins)", ":type Wolves", ":click MEMBERS", ":click Invite", ":type Dan", ":wait 2", ":key J",
                "/dm Bob hello Bob", "/dm Cara hello Cara", "/dm dan hello Dan",
                "/dm Eve hello Eve", "/dm Bob", "/r too early",
                ":console socialsystem_fake dm Dan are you there",
                "/r yes I am", "/r",
                ":wait 5", ":console socialsystem_fake offline Bob", "/dm Bob gone?",
                ":quit"));

            Assert.Contains("Bob received a message from Ann: hello Bob", output);
            Assert.Contains("Cara received a message from Ann: hello Cara", output);
            Assert.Contains("Dan received a message from Ann: hello Dan", output);
            // Lowercase "dan" reaches Dan and is echoed with his stored name.
            Assert.Contains("[Chat] To Dan: hello Dan", output);
            Assert.Contains("[Message] No friend, party member or guildmate is named Eve.", HostRun.After(output, "/dm Eve hello Eve"));
            // /dm with a name but no text prints the usage, and /r before anyone has messaged Ann
            // prints a notice.
            Assert.Contains("[Message] Usage: /dm", HostRun.After(output, "/dm Bob"));
            Assert.Contains("[Message] Nobody has messaged you yet.", HostRun.After(output, "/r too early"));
            Assert.Contains("[Chat] From Dan: are you there", output);
            // /r replies to Dan, the last player who sent Ann a message.
            Assert.Contains("Dan received a message from Ann: yes I am", HostRun.After(output, "/r yes I am"));
            Assert.Contains("[Message] Usage: /r", HostRun.After(output, "/r"));
            // Once Bob is offline, a /dm to him is refused even though he is a friend.
            Assert.Contains("[Message] That player is not online.", HostRun.After(output, "/dm Bob gone?"));
        }

        [Fact]
        public void AConversationInTheSocialWindowShowsUnreadHistoryAndSends()
        {
            // Cara sends two messages before the conversation is opened. Ann then replies from the
            // window, and Cara goes offline while the window is still open.
            string output = HostRun.Run(HostRun.WithFakes(new[] { "Bob", "Cara" },
                ":key O", ":click AddFriend", ":type Bob", ":click AddFriend", ":type Cara",
                ":console socialsystem_fake dm Cara first", ":console socialsystem_fake dm Cara second", ":screen",
                ":click double Cara", ":type hello from the window", ":screen",
                ":console socialsystem_fake offline Cara", ":wait 1", ":screen",
                ":quit"));

            string list = FriendList(output, ":console socialsystem_fake dm Cara second");
            // The two unread messages show as an Unread badge with Count "2", right after Cara's
            // place.
            Assert.Matches("Name \"Cara\"\\s+Place \"Meadows\" #\\w+\\s+Unread image #\\w+\\s+Count \"2\"", list);
            string conversation = HostRun.After(output, ":type hello from the window");
            Assert.Contains("Cara received a message from Ann: hello from the window", conversation);
            // The history shows Cara's two messages in order, then Ann's own message labelled You.
            Assert.Matches("Cara</color>: first[\\s\\S]*Cara</color>: second[\\s\\S]*You</color>: hello from the window", conversation);
            string offline = HostRun.After(output, ":wait 1");
            // With Cara offline, the open conversation shows a hint and a disabled Send button.
            Assert.Contains("Hint \"Cara is offline.\"", offline);
            Assert.Contains("Send image #735433 [button, disabled]", offline);
        }

        [Fact]
        public void FriendsAndInvisibleStayWithTheCharacterButMessagesDoNot()
        {
            // Both runs use this directory, so the second run starts from what the first saved.
            string dir = HostRun.NewDir();
            HostRun.Run(dir, "Ann", HostRun.WithFakes(new[] { "Bob", "Cara" },
                ":key O", ":click AddFriend", ":type Bob", ":click AddFriend", ":type Cara",
                ":console socialsystem_fake dm Bob remember me", ":click Avatar", ":click Invisible", ":quit"));
            string output = HostRun.Run(dir, "Ann", HostRun.WithFakes(new[] { "Bob" },
                ":key O", ":screen", "/r still there?", ":quit"));

            // The invisible status and both friends come back from the save. /r finds no sender,
            // so Bob's earlier message was not kept.
            Assert.Equal(Invisible, OwnRing(output, ":key O"));
            string list = FriendList(output, ":key O");
            Assert.Contains("\"Friends (0/2 online)\"", list);
            Assert.Matches("Name \"Bob\"[\\s\\S]*Name \"Cara\"", list);
            Assert.Contains("[Message] Nobody has messaged you yet.", HostRun.After(output, "/r still there?"));
        }

        [Fact]
        public void AnswerToARequestWhoseSenderLeftHasExpired()
        {
            // Fay's request arrives, the window opens, and Fay goes offline before Ann accepts.
            string output = HostRun.Run(HostRun.WithFakes(new[] { "Fay" },
                ":console socialsystem_fake request Fay", ":key O",
                ":console socialsystem_fake offline Fay", ":click Action_0", ":quit"));

            Assert.Contains("[Message] That friend request is no longer valid.", HostRun.After(output, ":click Action_0"));
            Assert.DoesNotContain("is now your friend", output);
        }

        [Fact]
        public void MoreThanFiveMessagesInFiveSecondsAreRefused()
        {
            // Six messages in a row: the sixth goes over the limit and is refused. After a
            // 5-second wait, the seventh goes through.
            string output = HostRun.Run(HostRun.WithFakes(new[] { "Bob" },
                ":key O", ":click AddFriend", ":type Bob",
                "/dm Bob m1", "/dm Bob m2", "/dm Bob m3", "/dm Bob m4", "/dm Bob m5", "/dm Bob m6",
                ":wait 5", "/dm Bob m7", ":quit"));

            Assert.Contains("[Message] You are sending messages too fast.", HostRun.After(output, "/dm Bob m6"));
            Assert.DoesNotContain("from Ann: m6", output);
            Assert.Contains("Bob received a message from Ann: m5", output);
            Assert.Contains("Bob received a message from Ann: m7", output);
        }

        [Fact]
        public void ANewcomerGuildmateIsMessagedByName()
        {
            // Ann founds Wolves and invites Gus without any newcomer-days setting written for this
            // run. /dm still finds Gus by name right after he joins.
            string output = HostRun.Run(HostRun.WithFakes(new[] { "Gus" },
                ":key J", ":click Action", ":type Wolves", ":click Members", ":click Invite", ":type Gus", ":key J", "/dm Gus hi guildmate", ":quit"));

            Assert.Contains("Gus received a message from Ann: hi guildmate", HostRun.After(output, "/dm Gus hi guildmate"));
        }
    }
}
