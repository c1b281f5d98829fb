/*
 * Drives the host end to end with scripted input lines and checks its printed output for guild
 * elections, day-based phase changes, switching elections off, and contributions with levels and
 * the crown. Each test builds one list of config changes, fake-player commands, clicks and waits,
 * and runs it once through HostRun. Reply then cuts out the output that belongs to one input.
 * Because the host uses the wall clock, PassDay edits the saved guild file between runs so that a
 * phase looks one day older.
 */
using System;
using System.IO;
using SocialSystem.Core.Guilds;
using Xunit;

namespace SocialSystem.Tests
{
    // Elections, and contributions, levels and the crown, run from the host as a user does.
    public class ElectionTests
    {
        /// <summary>
        /// Prefix that sets an option in the guild section of the config; the option text and the
        /// value follow it.
        /// </summary>
        private const string Guilds = ":config 3 - Guilds/";

        /// <summary>
        /// Each Fake(...) string is both the command sent to the host and the exact line that Reply
        /// later searches for among the echoes.
        /// </summary>
        private static string Fake(string who, string action) => $":console socialsystem_fake guild {who} {action}";

        /// <summary>What came back for the n-th (from 0) input of this line, up to the next input (or the ones after).</summary>
        private static string Reply(string output, string line, int n = 0, int through = 1)
        {
            // The host echoes every input as "> line" on its own line. The loop finds the n-th
            // echo of this line and fails the test if there are fewer.
            int at = -1;
            for (int i = 0; i <= n; i++)
            {
                at = output.IndexOf("> " + line + "\n", at + 1, StringComparison.Ordinal);
                Assert.True(at >= 0, $"no echo {n} of {line}");
            }
            int end = at;
            // Each pass moves to the next input echo. With through = 2 the slice covers this input
            // and the one after it, which catches results that only show up after a following
            // wait.
            for (int i = 0; i < through && end >= 0; i++) end = output.IndexOf("\n> ", end + 2, StringComparison.Ordinal);
            // If the output ends before enough echoes are found, the slice runs to the end of the
            // output.
            return end < 0 ? output.Substring(at) : output.Substring(at, end - at);
        }

        /// <summary>The server's clock is the wall clock: a day passing is the saved phase start moved a day back.</summary>
        private static void PassDay(string dir)
        {
            // Save file of the world the host runs. Read also returns uid, which is handed back to
            // Write unchanged.
            string path = Path.Combine(dir, "SocialSystem", "AnnWorld.guilds");
            GuildBook book;
            long uid;
            using (var stream = File.OpenRead(path)) book = GuildFile.Read(stream, out uid);
            foreach (var guild in book.Guilds)
                if (guild.Election != null) guild.Election.PhaseStartedAt -= GuildSettings.SecondsPerDay;
            // File.Create truncates the file, so the whole book is written again.
            using (var stream = File.Create(path)) GuildFile.Write(stream, book, uid);
        }

        [Fact]
        public void MembersPetitionStandAndVoteANewJarl()
        {
            // Carl petitions first while too few members are eligible, then again after membership
            // days rise to 1. Ann accepts Bob's unnamed invite. Dan and Eve join, and Dan's
            // petition opens candidacy. Fred joins late, the console endelection starts voting,
            // and the last vote ends the election.
            string o = HostRun.Run(HostRun.WithFakes(new[] { "Bob", "Carl", "Dan", "Eve", "Fred" },
                Guilds + "Newcomer days = 0", Guilds + "Election voter membership days = 0",
                Guilds + "Election rest days after a new Jarl = 1",
                Fake("Bob", "create Wolves"), Fake("Bob", "invite Carl"), ":wait 2", Fake("Carl", "petition"),
                Guilds + "Election voter membership days = 1", Fake("Carl", "petition"),
                Fake("Bob", "invite"), ":click Yes", ":wait 2", ":key J", ":click ELECTION", ":screen",
                Guilds + "Election voter membership days = 0", Fake("Bob", "invite Dan"), Fake("Bob", "invite Eve"), ":wait 2",
                ":click Request an election", Fake("Bob", "petition"), Fake("Dan", "petition"),
                Fake("Dan", "stand"), ":click Stand for Jarl", Fake("Bob", "unstand"), Fake("Carl", "vote Ann"),
                Fake("Bob", "invite Fred"), ":wait 2", Fake("Fred", "stand"), ":screen",
                ":console socialsystem_guild endelection Wolves",
                Fake("Eve", "vote Carl"), ":click Ann", ":click Yes", Fake("Carl", "vote Ann"), Fake("Dan", "vote Dan"),
                Fake("Eve", "vote Ann"), Fake("Eve", "vote Dan"), Fake("Fred", "vote Ann"), ":screen",
                Fake("Bob", "vote Bob"), Fake("Carl", "petition"), ":wait 1", ":screen", ":quit"));

            // The n argument picks which of Carl's repeated petitions to check. The first fails
            // for lack of other eligible members, the second because membership days are now 1.
            Assert.Contains("Carl sees: An election needs at least 2 other eligible members.", Reply(o, Fake("Carl", "petition")));
            Assert.Contains("Carl sees: You are not eligible for that.", Reply(o, Fake("Carl", "petition"), 1));
            // The first screen print, taken while membership days are 1, shows Ann's time in the
            // guild and the election action disabled.
            Assert.Contains("\"In the guild for 1 day (from ", Reply(o, ":screen"));
            Assert.Contains("ElectionAction image #735433 [button, disabled]", Reply(o, ":screen"));
            Assert.Contains("Bob sees: Your rank does not allow that.", Reply(o, Fake("Bob", "petition")));
            Assert.Contains("An election for Jarl has begun", Reply(o, Fake("Dan", "petition")));
            Assert.Contains("Bob sees: Your rank does not allow that.", Reply(o, Fake("Bob", "unstand")));
            Assert.Contains("Carl sees: No election is open for that right now.", Reply(o, Fake("Carl", "vote Ann")));
            // Fred joined after the election began and is refused, both when standing here and
            // later when voting.
            Assert.Contains("Fred sees: You are not eligible for that.", Reply(o, Fake("Fred", "stand")));
            // The second screen print shows Ann's button as Withdraw candidacy and lists Dan by
            // name.
            string candidacy = Reply(o, ":screen", 1);
            Assert.Contains("\"Withdraw candidacy\"", candidacy);
            Assert.Contains("Name \"Dan\"", candidacy);
            Assert.Contains("Voting has begun", Reply(o, ":console socialsystem_guild endelection Wolves"));
            Assert.Contains("Eve sees: Your rank does not allow that.", Reply(o, Fake("Eve", "vote Carl")));
            // n = 1 selects the second ":click Yes", which confirms Ann's vote; the first one
            // accepted the guild invite.
            Assert.Contains("[Message] Your vote was counted.", Reply(o, ":click Yes", 1));
            Assert.Contains("Eve sees: You have already voted.", Reply(o, Fake("Eve", "vote Dan")));
            Assert.Contains("Fred sees: You are not eligible for that.", Reply(o, Fake("Fred", "vote Ann")));
            string voting = Reply(o, ":screen", 2);
            Assert.Contains("\"You voted for Ann.\"", voting);
            // Four of five voters have voted at this point: Ann, Carl, Dan and Eve, with Bob still
            // to vote and Fred not counted.
            Assert.Contains("\"4 / 5\"", voting);
            // The election closes on Bob's vote, the fifth of five, without any further tick or
            // console command.
            Assert.Contains("[Chat] The guild election is over. Ann is Jarl.", Reply(o, Fake("Bob", "vote Bob")));
            // n = 2 is Carl's third petition, sent once a new Jarl exists and rest days after a
            // new Jarl are set to 1.
            Assert.Contains("Carl sees: Your guild has to rest before the next election.", Reply(o, Fake("Carl", "petition"), 2));
            string after = Reply(o, ":screen", 3);
            Assert.Contains("\"Next election possible from ", after);
            Assert.Contains("\"5 of 5 voters voted\"", after);
        }

        [Fact]
        public void PhasesAdvanceOnTheServerTickAlone()
        {
            // One directory is shared by three separate host runs, so the saved guild file carries
            // the election from one run to the next.
            string dir = HostRun.NewDir();
            string first = HostRun.Run(dir, "Ann", HostRun.WithFakes(new[] { "Bob", "Carl", "Dan", "Eve" },
                Guilds + "Newcomer days = 0", Guilds + "Election voter membership days = 0", Guilds + "Election request share = 50",
                Guilds + "Election candidacy days = 1", Guilds + "Election voting days = 1",
                Fake("Bob", "create Wolves"), Fake("Bob", "invite Carl"), Fake("Bob", "invite Dan"), Fake("Bob", "invite Eve"),
                Fake("Bob", "invite"), ":click Yes", ":wait 2", ":key J", ":click ELECTION",
                ":click Request an election", Fake("Carl", "petition"), ":screen",
                Fake("Eve", "leave"), ":wait 61", ":click Stand for Jarl", ":quit"));
            // Ann's request and Carl's petition show as "2 / 3" before anything else happens.
            Assert.Contains("\"2 / 3\"", Reply(first, ":screen"));
            // Eve leaving does not start the election by itself; the chat line appears only during
            // the 61-second wait that follows.
            Assert.DoesNotContain("election for Jarl has begun", Reply(first, Fake("Eve", "leave")));
            Assert.Contains("[Chat] An election for Jarl has begun", Reply(first, ":wait 61"));

            // Ages the candidacy phase by a day, matching the 1 candidacy day set above, so the
            // next run moves to voting on its first tick.
            PassDay(dir);
            string second = HostRun.Run(dir, "Ann", ":wait 2", ":key J", ":click ELECTION", ":click Ann", ":click Yes", ":quit");
            Assert.Contains("[Chat] Voting has begun", Reply(second, ":wait 2"));
            Assert.Contains("Your vote was counted.", Reply(second, ":click Yes"));

            // A second day passes the single voting day, and the third run closes the election
            // with Ann as Jarl.
            PassDay(dir);
            string third = HostRun.Run(dir, "Ann", ":wait 2", ":quit");
            Assert.Contains("[Chat] The guild election is over. Ann is Jarl.", Reply(third, ":wait 2"));
        }

        [Fact]
        public void SwitchingElectionsOffEndsTheRunningOneAtOnce()
        {
            string o = HostRun.Run(HostRun.WithFakes(new[] { "Bob", "Carl" },
                Guilds + "Newcomer days = 0", Guilds + "Election voter membership days = 0",
                Fake("Bob", "create Wolves"), Fake("Bob", "invite Carl"), Fake("Bob", "invite"), ":click Yes", ":wait 2",
                ":key J", ":click ELECTION", ":click Request an election", Fake("Carl", "petition"),
                Guilds + "Guild elections enabled = false", ":wait 2", Guilds + "Guild elections enabled = true", ":wait 2",
                ":click ELECTION", ":screen", ":quit"));
            Assert.Contains("An election for Jarl has begun", Reply(o, Fake("Carl", "petition")));
            // After elections are switched off and on again, the tab is back at "Request an
            // election" with "0 / 2". The running election was ended, not paused.
            Assert.Contains("\"Request an election\"", Reply(o, ":screen"));
            Assert.Contains("\"0 / 2\"", Reply(o, ":screen"));
        }

        [Fact]
        public void ContributionsRaiseTheLevelAndTheCrownFollowsTheTopGuild()
        {
            // Eleven RightArrow key lines, used as four presses in the first contribution dialog
            // and eleven in the second.
            var right = new string[11];
            Array.Fill(right, ":key RightArrow");
            var lines = new System.Collections.Generic.List<string>(HostRun.WithFakes(new[] { "Bob", "Carl" },
                Guilds + "Newcomer days = 0", Guilds + "Daily contribution limit per account = 500",
                Fake("Carl", "create Ravens"), Fake("Carl", "contribute 300"), Fake("Bob", "create Wolves"), Fake("Bob", "invite"),
                ":click Yes", ":wait 2", ":key J", ":click Contribute"));
            lines.AddRange(right[..4]);
            lines.AddRange(new[] { ":click OK", ":wait 2", ":screen", ":click Contribute", ":wait 5", ":click Contribute" });
            lines.AddRange(right);
            lines.AddRange(new[] { ":click OK", ":wait 2", Fake("Carl", "contribute 0"), Fake("Carl", "contribute 200"), ":wait 2",
                Fake("Bob", "contribute 250"), ":wait 2", ":key Escape", ":button Inventory",
                ":console socialsystem_guild setlevel Wolves 50", ":quit" });
            string o = HostRun.Run(lines.ToArray());

            // through = 2 also takes in the ":wait 2" after the first OK, where the payment, level
            // 3 and Ann gaining the crown are reported.
            string paid = Reply(o, ":click OK", 0, 2);
            // Wolves now hold 401 coins against the 300 that Ravens paid earlier, so the crown
            // passes to Ann's guild.
            Assert.Contains("[Inventory] -401 Coins (now 599)", paid);
            Assert.Contains("[Chat] Your guild reached level 3!", paid);
            Assert.Contains("[Status] + Guild Crown", paid);
            Assert.Contains("\"101 / 300\"", Reply(o, ":screen"));
            // n = 1 is the second Contribute click, made right after the first payment and refused
            // by the cooldown; the third click comes after 5 seconds.
            Assert.Contains("Wait a few seconds before contributing again.", Reply(o, ":click Contribute", 1));
            // With 401 of the 500 daily coins already used, the second amount is refused, and the
            // inventory line reports +111 with the balance unchanged at 599.
            string refused = Reply(o, ":click OK", 1, 2);
            Assert.Contains("[Inventory] +111 Coins (now 599)", refused);
            Assert.Contains("You reached the daily contribution limit of 500 coins.", refused);
            Assert.Contains("Carl sees: Contribute between 1 and 31968 coins.", Reply(o, Fake("Carl", "contribute 0")));
            // Carl's 200 brings Ravens to 500, above Wolves' 401, so the crown leaves Ann. Bob's
            // 250 then lifts Wolves to 651, and the crown returns.
            Assert.Contains("[Status] - Guild Crown", Reply(o, Fake("Carl", "contribute 200"), 0, 2));
            Assert.Contains("[Status] + Guild Crown", Reply(o, Fake("Bob", "contribute 250"), 0, 2));
            Assert.Contains("Inventory opened, max weight 325", Reply(o, ":button Inventory"));
            // Setting Wolves to level 50 through the console plays the level-up sound and shows
            // the unlock line.
            string milestone = Reply(o, ":console socialsystem_guild setlevel Wolves 50");
            Assert.Contains("[Sound] sfx_levelup", milestone);
            Assert.Contains("[Unlock] Guild level 50!: Wolves", milestone);
        }
    }
}
