/*
 * Runs the whole host through HostRun with scripted input lines and checks its printed output and
 * the guild file on disk. Keys and clicks act as the local player Ann, while socialsystem_fake
 * lines make fake players act, and each assertion looks at the text that followed one echoed
 * input. Found and Invite expand to the clicks a user makes in the guild window, and Reply cuts
 * the output so a message is tied to the input that caused it. The file tests start several hosts
 * in a row on the same directory to see what each save leaves behind.
 */
using System;
using System.IO;
using System.Linq;
using SocialSystem.Core.Guilds;
using Xunit;

namespace SocialSystem.Tests
{
    // Guilds, the admin command and the guild file, run from the host as a user does.
    public class GuildTests
    {
        /// <summary>
        /// Builds a console line in which fake player who performs the guild action, e.g.
        /// Fake("Eve", "leave") gives ":console socialsystem_fake guild Eve leave".
        /// </summary>
        private static string Fake(string who, string action) => $":console socialsystem_fake guild {who} {action}";

        /// <summary>What came back for an input line, up to the next input.</summary>
        private static string Reply(string output, string line)
        {
            string after = HostRun.After(output, line);
            // Searching from index 2 keeps a "\n> " at the very start of the text from being taken
            // as the end, so the reply runs to the next echoed input; with no later input the rest
            // of the output is returned.
            int end = after.IndexOf("\n> ", 2, StringComparison.Ordinal);
            return end < 0 ? after : after.Substring(0, end);
        }

        private static string GuildFilePath(string dir) => Path.Combine(dir, "SocialSystem", "AnnWorld.guilds");

        /// <summary>
        /// Opens the guild window, founds a guild called name and switches to the Members tab,
        /// where later invite and row clicks happen.
        /// </summary>
        private static string[] Found(string name) => new[] { ":key J", ":click Action", ":type " + name, ":click Members" };

        private static string[] Invite(string name) => new[] { ":click Invite", ":type " + name };

        [Fact]
        public void FoundInviteAndRunTheGuild()
        {
            // Founding costs 100 here, and Dan's automatic accept is off so his invitation stays
            // open for the decline; Eve founds Ravens first so inviting her fails. A<b is typed
            // before Wolves to meet the name check from the window.
            var lines = HostRun.WithFakes(new[] { "Bob", "Cid", "Dan", "Eve" },
                    ":config 3 - Guilds/Founding cost (coins) = 100", ":console socialsystem_fake autoaccept Dan off",
                    Fake("Eve", "create Ravens"), ":key J", ":click Action", ":type A<b", ":click Action", ":type Wolves", ":click Members")
                .Concat(Invite("Bob")).Concat(Invite("Cid")).Concat(Invite("Dan")).Concat(Invite("Eve"))
                .Concat(new[]
                {
                    Fake("Dan", "decline"), Fake("Dan", "accept"), Fake("Eve", "leave"), Fake("Eve", "create wolves"), Fake("Eve", "create x<y"),
                    ":wait 10", ":click right Bob", ":click Promote", ":click right Bob", ":click Promote", ":click right Bob", ":click Demote",
                    ":click right Cid", ":click Promote", ":click right Cid", ":click Kick from guild", ":click Confirm",
                    ":console socialsystem_fake add Fay", ":click Invite", ":type Fay", ":click right Fay", ":click Promote",
                    ":click right Fay", ":click Kick from guild", ":click Confirm",
                    ":click right Bob", ":click Kick from guild", ":click Confirm",
                    ":wait 10", ":click right Bob", ":click Hand over leadership", ":click Confirm",
                    ":click Leave", ":click Confirm", ":console socialsystem_guild info Wolves", ":quit"
                }).ToArray();
            string output = HostRun.Run(lines);

            Assert.Contains("A guild name needs 3 to 24 characters, without < or >.", Reply(output, ":type A<b"));
            // 900 left after a 100-coin founding cost means Ann started this run with 1000 coins.
            Assert.Contains("-100 Coins (now 900)", Reply(output, ":type Wolves"));
            Assert.Contains("Guild invitation sent to Bob.", Reply(output, ":type Bob"));
            Assert.Contains("Eve is already in a guild.", Reply(output, ":type Eve"));
            // Dan declined first, so the later accept finds no invitation.
            Assert.Contains("Dan has no guild invitation waiting.", Reply(output, Fake("Dan", "accept")));
            // Wolves exists, so the lowercase wolves is refused as taken.
            Assert.Contains("Eve sees: The guild name wolves is already taken.", Reply(output, Fake("Eve", "create wolves")));
            // The server's own name check reaches its notice.
            Assert.Contains("Eve sees: A guild name needs 3 to 24 characters", Reply(output, Fake("Eve", "create x<y")));
            // Every other member sees each change at once.
            string ranks = Reply(output, ":click Promote");
            Assert.Contains("Cid sees: Bob is now a Member.", ranks);
            string kick = Reply(output, ":click Confirm");
            Assert.Contains("Cid sees: You were removed from the guild Wolves.", kick);
            Assert.Contains("Bob sees: Cid was removed from the guild.", kick);
            // After searches all later output: one of the kicks after Cid's hits the limit, and
            // Bob's cannot have gone through, as he takes over the seat further on.
            Assert.Contains("Your guild has reached today's kick limit.", HostRun.After(output, ":type Fay"));
            string handover = HostRun.After(output, ":click Hand over leadership");
            Assert.Contains("Bob sees: Bob is the new Jarl.", handover);
            Assert.Contains("Bob sees: Ann left the guild.", handover);
            string info = Reply(output, ":console socialsystem_guild info Wolves");
            // Ann handed the seat to Bob and then left, so the info lists Bob and not her.
            Assert.Contains("Bob (", info);
            Assert.DoesNotContain("Ann (", info);
        }

        [Fact]
        public void MessageChatWindowsDirectoryAndTheGuildFile()
        {
            string dir = HostRun.NewDir();
            // Eve's waiting request is accepted from the friends window with Action_0 so her row
            // can be right-clicked; Cid then leaves, founds Ravens and invites Eve, whose
            // automatic accept is left on, before the second screen.
            var lines = HostRun.WithFakes(new[] { "Bob", "Cid", "Eve" }, ":console socialsystem_fake request Eve")
                .Concat(Found("Wolves")).Concat(Invite("Bob")).Concat(Invite("Cid"))
                .Concat(new[]
                {
                    ":click General", ":click Message", ":type Meet at the longhouse.", "/g hello all", "/g", Fake("Bob", "chat hi Ann"),
                    ":key J", ":key O", ":click Action_0", ":click right Eve", ":screen", ":key Escape", Fake("Cid", "leave"), Fake("Cid", "create Ravens"),
                    Fake("Cid", "invite Eve"), ":wait 2", ":click right Eve", ":screen", ":key Escape", ":click GUILD", ":screen", ":save", ":quit"
                }).ToArray();
            string output = HostRun.Run(dir, "Ann", lines);

            string chat = Reply(output, "/g hello all");
            Assert.Contains("[Chat] [Guild] Ann: hello all", chat);
            Assert.Contains("Bob reads in guild chat: Ann: hello all", chat);
            Assert.Contains("Usage: /g <message>", Reply(output, "/g"));
            Assert.Contains("[Guild] Bob: hi Ann", Reply(output, Fake("Bob", "chat hi Ann")));
            // The directory: Eve joined another guild, so her menu no longer offers the invitation.
            Assert.Contains("Invite to guild", Reply(output, ":screen"));
            // The second screen is found only in the output after ":wait 2", once Eve is in
            // Ravens.
            Assert.DoesNotContain("Invite to guild", Reply(HostRun.After(output, ":wait 2"), ":screen"));
            Assert.Contains("Cid sees: You left the guild Wolves.", Reply(output, Fake("Cid", "leave")));
            string tab = Reply(HostRun.After(output, ":click GUILD"), ":screen");
            // The tab text is cut at GuildHeader so the Name "Bob" found belongs to the guild tab
            // and not to something drawn before it.
            Assert.Contains("Name \"Bob\"", tab.Substring(tab.IndexOf("GuildHeader", StringComparison.Ordinal)));
            // The save leaves both the guild file and a copy with ".1" appended.
            Assert.True(File.Exists(GuildFilePath(dir)) && File.Exists(GuildFilePath(dir) + ".1"));

            // A fresh host on the same directory reads the saved file; two members remain because
            // Cid left.
            string again = HostRun.Run(dir, "Ann", ":console socialsystem_guild list", ":quit");
            Assert.Contains("Guild message: Meet at the longhouse.", again);
            Assert.Contains("1: Wolves, level 1, 2 member(s), Jarl Ann", again);

            // A damaged file falls back to its first backup; with that damaged too, guilds stay off.
            File.WriteAllText(GuildFilePath(dir), "garbage");
            // The start output names the ".1" file as the one the guilds came from.
            Assert.Contains("guild(s) from " + GuildFilePath(dir) + ".1", HostRun.Run(dir, "Ann", ":quit"));
            File.WriteAllText(GuildFilePath(dir), "garbage");
            File.WriteAllText(GuildFilePath(dir) + ".1", "junk");
            string off = HostRun.Run(dir, "Ann", ":console socialsystem_guild list", ":quit");
            Assert.Contains("Could not read the guild file", off);
            Assert.Contains("Guilds are not available on this server.", Reply(off, ":console socialsystem_guild list"));
            // With both files unreadable the main file still holds its garbage, so that start did
            // not overwrite it.
            Assert.Equal("garbage", File.ReadAllText(GuildFilePath(dir)));
        }

        [Fact]
        public void UpkeepPromotesNewcomersAndDropsExpiredInvites()
        {
            string dir = HostRun.NewDir();
            // Newcomer days set to 0 lets upkeep promote Bob at once; Cid's automatic accept is
            // off so his invitation is the one left open in the saved file.
            var lines = HostRun.WithFakes(new[] { "Bob", "Cid" }, ":config 3 - Guilds/Newcomer days = 0",
                    ":console socialsystem_fake autoaccept Cid off")
                .Concat(Found("Wolves")).Concat(Invite("Bob")).Concat(Invite("Cid"))
                .Concat(new[] { ":wait 2", ":console socialsystem_fake offline Bob", ":wait 1", ":screen", ":quit" }).ToArray();
            string output = HostRun.Run(dir, "Ann", lines);
            Assert.Contains("Bob is now a Member.", Reply(output, ":wait 2"));
            Assert.Contains("Bob sees: Bob is now a Member.", Reply(output, ":wait 2"));
            // Bob went offline, so his row shows a "min ago" text in its Place field.
            Assert.Matches("Name \"Bob\".*\\n *Place \"\\d+ min ago\"", Reply(output, ":screen"));

            // The wall clock is the server's: an invitation running out is its saved end moved back.
            GuildBook book;
            long uid;
            // Read hands back the book and, through out, a uid that the write below passes back
            // unchanged.
            using (var stream = File.OpenRead(GuildFilePath(dir))) book = GuildFile.Read(stream, out uid);
            Assert.Single(book.Invites);
            // Each invite is rebuilt with its guild, player, inviter and platform ids unchanged
            // and 0 as its fourth argument.
            var expired = book.Invites.Select(i => new GuildInvite(i.GuildId, i.PlayerId, i.InviterId, 0, i.PlatformId));
            using (var stream = File.Create(GuildFilePath(dir)))
                GuildFile.Write(stream, GuildBook.FromParts(book.NextId, book.Guilds, expired, book.DailyContributions), uid);
            // One more run with a short wait lets upkeep drop the invitation, and the file that
            // run leaves behind holds none.
            HostRun.Run(dir, "Ann", ":wait 2", ":quit");
            using (var stream = File.OpenRead(GuildFilePath(dir))) book = GuildFile.Read(stream, out uid);
            Assert.Empty(book.Invites);
        }

        [Fact]
        public void AdminCommandForTheHostOnly()
        {
            string[] admin = { "list", "info iron wolves", "info Nowhere", "rename 1 Stone Bears", "rename 1 Ravens", "setlevel Stone Bears 3",
                "setlevel Stone Bears many", "setjarl Cid", "setjarl Zed", "remove Dan", "endelection Stone Bears", "disband 2", "disband 99", "frobnicate 1" };
            // Cid and Dan join Bob's guild by automatic accept, giving the three members that list
            // reports, and Eve's Ravens becomes guild 2. Bob's own disband through :as is refused
            // with the admin-only message.
            var lines = HostRun.WithFakes(new[] { "Bob", "Cid", "Dan", "Eve" }, Fake("Bob", "create Iron Wolves"), Fake("Bob", "invite Cid"),
                    Fake("Bob", "invite Dan"), Fake("Eve", "create Ravens"), ":as Bob socialsystem_guild disband 1")
                .Concat(admin.Select(a => ":console socialsystem_guild " + a)).Append(":quit").ToArray();
            string output = HostRun.Run(lines);
            // Looks up the reply to one admin subcommand line.
            string R(string sub) => Reply(output, ":console socialsystem_guild " + sub);

            Assert.Contains("Bob sees: Only server admins can use this command.", Reply(output, ":as Bob socialsystem_guild disband 1"));
            Assert.Contains("1: Iron Wolves, level 1, 3 member(s), Jarl Bob\n2: Ravens, level 1, 1 member(s), Jarl Eve", R("list"));
            // The lowercase name finds Iron Wolves.
            Assert.Contains("Cid (", R("info iron wolves"));
            Assert.Contains("Unknown guild. Use the id or the name from 'list'.", R("info Nowhere"));
            Assert.Contains("Renamed to Stone Bears.", R("rename 1 Stone Bears"));
            Assert.Contains("Name invalid or taken.", R("rename 1 Ravens"));
            // The two-word name is taken whole before the level number, and level 3 is reported as
            // 300 coins.
            Assert.Contains("Stone Bears is level 3 now (300 coins).", R("setlevel Stone Bears 3"));
            Assert.Contains("The level is a whole number from 1 to 100000.", R("setlevel Stone Bears many"));
            Assert.Contains("Dan sees: Cid is the new Jarl.", R("setjarl Cid"));
            Assert.Contains("No guild member named Zed.", R("setjarl Zed"));
            Assert.Contains("Dan sees: You were removed from the guild Stone Bears.", R("remove Dan"));
            // No petition was made, so there is no election to end.
            Assert.Contains("Stone Bears has no election.", R("endelection Stone Bears"));
            Assert.Contains("Eve sees: You left the guild Ravens.", R("disband 2"));
            Assert.Contains("Unknown guild.", R("disband 99"));
            // An unknown subcommand prints the admin help.
            Assert.Contains("Guild commands for server admins:", R("frobnicate 1"));
        }

        [Fact]
        public void TheTwentyFirstOpenInviteIsRefused()
        {
            var names = Enumerable.Range(1, 21).Select(i => "P" + i).ToArray();
            // Every fake invitee has automatic accept off, so each invitation stays open and
            // counts toward the guild's open invitations.
            var lines = HostRun.WithFakes(names.Append("Bob").ToArray(), Fake("Bob", "create Iron Wolves"))
                .Concat(names.Select(n => ":console socialsystem_fake autoaccept " + n + " off"))
                .Concat(names.SelectMany((n, i) => i % 9 == 8 ? new[] { Fake("Bob", "invite " + n), ":wait 10" } : new[] { Fake("Bob", "invite " + n) }))
                .Append(":quit").ToArray();
            string output = HostRun.Run(lines);
            Assert.Contains("Bob sees: Guild invitation sent to P20.", Reply(output, Fake("Bob", "invite P20")));
            // P1 to P20 make 20 open invitations, so the one to P21 is refused.
            Assert.Contains("Bob sees: Your guild already has 20 open invitations.", Reply(output, Fake("Bob", "invite P21")));
        }

        [Fact]
        public void AFailedSaveIsLogged()
        {
            string dir = HostRun.NewDir();
            // A directory stands at the path of the ".tmp" file, so the save cannot write a file
            // there.
            Directory.CreateDirectory(GuildFilePath(dir) + ".tmp");
            string output = HostRun.Run(dir, "Ann", ":key J", ":click Action", ":type Wolves", ":save", ":quit");

            Assert.Contains("[Warning:SocialSystem] Could not save the guild file " + GuildFilePath(dir), Reply(output, ":save"));
        }

        [Fact]
        public void AFirstSaveCutShortLeavesGuildsOn()
        {
            string dir = HostRun.NewDir();
            Directory.CreateDirectory(Path.GetDirectoryName(GuildFilePath(dir)));
            // A leftover ".tmp" file with a short text exists before any guild file has been
            // written.
            File.WriteAllText(GuildFilePath(dir) + ".tmp", "SSGUI");
            HostRun.Run(dir, "Ann", ":key J", ":click Action", ":type Wolves", ":save", ":quit");

            // A second host lists the guild founded in the first, so the leftover file stopped
            // neither the save nor the load.
            Assert.Contains("1: Wolves, level 1, 1 member(s), Jarl Ann", HostRun.Run(dir, "Ann", ":console socialsystem_guild list", ":quit"));
        }
    }
}
