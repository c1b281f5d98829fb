/*
 * Runs a full game host on scripted commands and checks its text output, covering the plug-in's
 * settings file, settings the server syncs to clients, settings changed while the game runs,
 * translations and the test-character console command. Most tests hand HostRun a command list and
 * look for lines in the output, often in the part HostRun.After picks out for one command. The
 * sync test instead starts a GameHost itself, joins clients over in-process sockets and pumps
 * frames on both sides by hand. The key test reads the source tree and the English file without
 * running the game.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Host;
using Xunit;

namespace SocialSystem.Tests
{
    // Settings and server sync, translations and test characters.
    public class ConfigTests
    {
        private static string ConfigFile(string dir) => Path.Combine(dir, "BepInEx", "config", "M2Valheim.SocialSystem.cfg");

        [Fact]
        public void TheFirstStartWritesEverySettingAndTheNextStartReadsTheFile()
        {
            string dir = HostRun.NewDir();
            HostRun.Run(dir, "Ann", ":quit");
            string file = File.ReadAllText(ConfigFile(dir));
            // Multiline ^ anchors at each line start, and the first character may not be #, [ or a
            // newline, so descriptions, section headers and blank lines drop out and each "name =
            // value" entry is counted once. For example, "Invitation timeout = 60" counts, while
            // "# Default value: 60" and "[1 - Party]" do not.
            Assert.Equal(41, Regex.Matches(file, "^[^#\\[\\n][^\\n]* = ", RegexOptions.Multiline).Count);
            // Carriage returns are stripped so that this exact block matches whichever line ending
            // the file was written with. It pins down the entry's layout: header, description with
            // its synced tag, type, default, range, then the entry itself.
            Assert.Contains("[1 - Party]\n\n## Seconds a party invitation stays valid. [Synced with server]\n# Setting type: Single\n" +
                "# Default value: 60\n# Acceptable value range: From 10 to 300\nInvitation timeout = 60\n", file.Replace("\r", ""));
            Assert.Contains("[3 - Guilds]", file);
            Assert.Contains("Open social window = O", file);

            // A word where a number belongs keeps the default; a number out of range is clamped.
            File.WriteAllText(ConfigFile(dir), file.Replace("Max party size = 8", "Max party size = 3")
                .Replace("Open social window = O", "Open social window = K")
                .Replace("Founding cost (coins) = 500", "Founding cost (coins) = 120")
                .Replace("Kicks per day = 2", "Kicks per day = lots").Replace("Party HUD scale = 1", "Party HUD scale = 7"));
            // Max party size is now 3, so Bob's invites of Cara and then Dan fill the party, and
            // his third invite is turned away with the full-party message. Key O no longer opens
            // the window, because the binding now reads K.
            string o = HostRun.Run(dir, "Ann", HostRun.WithFakes(new[] { "Bob", "Cara", "Dan" },
                ":console socialsystem_fake invite Bob Cara", ":console socialsystem_fake invite Bob Dan",
                ":console socialsystem_fake invite Bob", ":key O", ":key K", ":key J", ":screen", ":quit"));
            Assert.Contains("Bob sees: The party is full.", HostRun.After(o, ":console socialsystem_fake invite Bob"));
            // The founding cost of 120, read from the edited file, shows up in the guild button's
            // text.
            Assert.Contains("\"Found guild (120 coins)\"", HostRun.After(o, ":screen"));
            Assert.Contains("SocialSystem_Window", HostRun.After(o, ":screen"));
            file = File.ReadAllText(ConfigFile(dir));
            // On the second run the file was written back: "lots" was replaced by the default 2,
            // and the HUD scale of 7 came back as 2, the top of its range.
            Assert.Contains("Kicks per day = 2", file);
            Assert.Contains("Party HUD scale = 2", file);
        }

        [Fact]
        public void TheServerHandsItsSyncedValuesToClientsAndRefusesOlderOrModlessOnes()
        {
            // The console is redirected so that the refusal lines the host writes there can be
            // checked; the finally block restores it.
            TextWriter console = System.Console.Out;
            var log = new StringWriter();
            System.Console.SetOut(log);
            var host = new GameHost(HostRun.NewDir(), "Ann").Start();
            try
            {
                // Three clients join: one with a new enough version, one below the 2.0.0 minimum,
                // and one that sends no version at all.
                var current = Join("Newer", "2.0.9");
                var older = Join("Older", "1.9.4");
                var modless = Join("Plain", null);
                Pump(host, current, older, modless);
                // Changing a synced value while the clients are connected should send them a
                // second settings package, which the next Pump delivers.
                host.Execute(":config 1 - Party/Max party size = 4");
                Pump(host, current, older, modless);

                // The current client receives two packages: first the locked full set with the
                // default 8, then one carrying the changed 4. No "2 - Interface/" key arrives, so
                // only settings marked as synced travel.
                Assert.Equal(2, current.Configs.Count);
                Assert.True(current.Configs[0].Locked);
                Assert.Equal("8", current.Configs[0].Values["1 - Party/Max party size"]);
                Assert.Equal("4", current.Configs[1].Values["1 - Party/Max party size"]);
                Assert.True(current.Configs[0].Values.ContainsKey("3 - Guilds/Crown bonus carry weight"));
                Assert.DoesNotContain(current.Configs[0].Values.Keys, k => k.StartsWith("2 - Interface/"));
                Assert.True(current.Rpc.IsConnected());
                Assert.False(older.Rpc.IsConnected());
                Assert.False(modless.Rpc.IsConnected());
                Assert.Empty(older.Configs);
                Assert.Contains("Refusing Older: the client has SocialSystem 1.9.4, but at least 2.0.0 is required.", log.ToString());
                Assert.Contains("Refusing Plain: the client does not have SocialSystem installed.", log.ToString());
            }
            finally
            {
                host.Execute(":config 1 - Party/Max party size = 8");
                host.Quit();
                System.Console.SetOut(console);
            }
        }

        private sealed class Client
        {
            public ZRpc Rpc;
            public readonly List<(bool Locked, Dictionary<string, string> Values)> Configs = new();
        }

        // A remote game joining over an in-process socket, speaking the sync library's wire format.
        private static Client Join(string name, string version)
        {
            // Both sides turn this RPC name into a hash with GetStableHashCode, so it must match
            // the server's name exactly.
            const string channel = "ServerSync " + Plugin.PluginGuid;
            // CreatePair gives each end the other side's host name, so the server end reports
            // "Steam_Newer" (for example) as the client's host in logs and player lists.
            var (serverEnd, clientEnd) = InProcessSocket.CreatePair("host", "Steam_" + name);
            ZNet.instance.Connect(serverEnd);
            var client = new Client { Rpc = new ZRpc(clientEnd) };
            client.Rpc.Register<ZPackage>(channel, (_, pkg) =>
            {
                // Only packages whose first byte is 2 carry settings. The string after that byte
                // is skipped, then come the locked flag, a count, and that many section, key and
                // value strings. C# evaluates the index before the assigned value, so section "1 -
                // Party", key "Max party size" and value "8" become the entry "1 - Party/Max party
                // size" = "8".
                if (pkg.ReadByte() != 2) return;
                pkg.ReadString();
                bool locked = pkg.ReadBool();
                var values = new Dictionary<string, string>();
                for (int n = pkg.ReadInt(); n > 0; n--) values[pkg.ReadString() + "/" + pkg.ReadString()] = pkg.ReadString();
                client.Configs.Add((locked, values));
            });
            var info = new ZPackage();
            // The | 1 keeps the uid nonzero, so ZNetPeer.IsReady is true for this peer on the
            // server and it is sent player lists.
            info.Write((long)name.GetStableHashCode() | 1);
            info.Write(name);
            client.Rpc.Invoke("PeerInfo", info);
            // A modless client sends nothing on the sync channel, and that silence is what gets it
            // refused.
            if (version != null)
            {
                var hello = new ZPackage();
                hello.Write((byte)1);
                hello.Write(version);
                client.Rpc.Invoke(channel, hello);
            }
            return client;
        }

        private static void Pump(GameHost host, params Client[] clients)
        {
            // Each round lets the host run frames and then the clients read what arrived. Four
            // rounds leave room for replies that are sent only after an earlier reply.
            for (int i = 0; i < 4; i++)
            {
                host.Frames(2);
                foreach (var client in clients) client.Rpc.Update();
            }
        }

        [Fact]
        public void SettingsChangedWhileRunningTakeEffectAtOnce()
        {
            string o = HostRun.Run(HostRun.WithFakes(new[] { "Bob" },
                ":config 2 - Interface/Accept party invites from = Nobody",
                ":console socialsystem_fake invite Bob",
                ":config 2 - Interface/Accept party invites from = Strangers",
                ":config 2 - Interface/Accept party invites from = Everyone",
                ":console socialsystem_fake invite Bob", ":click No",
                ":config 2 - Interface/Open social window = K", ":key O", ":key K", ":screen", ":key K",
                ":config 3 - Guilds/Guilds enabled = false", ":console socialsystem_fake guild Bob create Wolves",
                ":config 3 - Guilds/Guilds enabled = true", ":console socialsystem_fake guild Bob create Wolves",
                ":console socialsystem_fake guild Bob invite", ":click Yes", ":console socialsystem_fake guild Bob contribute 300",
                ":wait 2", ":config 3 - Guilds/Crown bonus carry weight = 60", ":key Tab", ":key Tab",
                ":config 3 - Guilds/Guild levels enabled = false", ":quit"));
            // With "Nobody" set, Bob's invite is turned down before any popup appears.
            Assert.Contains("Bob sees: Ann does not accept party invitations from you.", o);
            Assert.Contains("[Host] 2 - Interface/Accept party invites from = Nobody", HostRun.After(o, ":config 2 - Interface/Accept party invites from = Strangers"));
            Assert.Contains("[Popup] Party invitation: Bob invites you", HostRun.After(o, ":config 2 - Interface/Accept party invites from = Everyone"));
            // Splitting at the echoed ":key K" keeps only the output of ":key O", which must not
            // open the window once the binding is K.
            Assert.DoesNotContain("sfx_gui_inventory_open", HostRun.After(o, ":key O").Split("> :key K")[0]);
            Assert.Contains("SocialSystem_Window", HostRun.After(o, ":screen"));
            Assert.Contains("Bob sees: Guilds are not available on this server.", HostRun.After(o, ":config 3 - Guilds/Guilds enabled = false"));
            Assert.Contains("Bob sees: You founded the guild Wolves.", HostRun.After(o, ":config 3 - Guilds/Guilds enabled = true"));
            Assert.Contains("[Status] + Guild Crown", HostRun.After(o, ":wait 2"));
            // A max weight of 360 is the 60 set for the crown bonus on top of a 300 base.
            Assert.Contains("Inventory opened, max weight 360", HostRun.After(o, ":key Tab"));
            Assert.Contains("[Status] - Guild Crown", HostRun.After(o, ":config 3 - Guilds/Guild levels enabled = false"));
        }

        [Fact]
        public void EveryShownTextComesFromTheTranslationsAlsoAfterALanguageChange()
        {
            string o = HostRun.Run(HostRun.WithFakes(new[] { "Bob", "Cara" },
                ":console socialsystem_fake request Bob", ":console socialsystem_fake level Bob 12", ":key O", ":click Action_0",
                ":click right Bob", ":screen", ":key Escape", ":click double Bob", ":type hi", ":click Avatar", ":screen", ":key O", ":wait 1",
                ":console socialsystem_fake invite Bob", ":click Yes", ":console socialsystem_fake invite Bob Cara",
                ":console socialsystem_fake readycheck Bob", ":screen", ":click Yes", ":key P", ":click right Cara", ":screen", ":key P", ":wait 1",
                "/dm", "/dm Zed hi", "/p", "/r", "/g", "/g hi", "/p hello",
                ":key J", ":click Action", ":type Ravens", ":wait 1", ":screen", ":click MEMBERS", ":click Invite", ":screen", ":type Bob",
                ":wait 1", ":click right Bob", ":screen", ":click ELECTION", ":screen", ":click GENERAL", ":click Message", ":screen",
                ":type Welcome", ":key O", ":click GUILD", ":language German", ":screen", ":quit"));
            // Echoed command lines are dropped, so only text the game itself displayed is checked.
            string shown = string.Join("\n", o.Split('\n').Where(l => !l.StartsWith("> ") && !l.StartsWith("[Console] > ")));
            // Any raw key prefix or unfilled {0} placeholder would mean a text was shown without
            // going through the translations.
            Assert.DoesNotMatch("socialsystem_(msg|ui|chat|popup|se)_", shown);
            Assert.DoesNotContain("{0}", shown);
            Assert.Contains("Usage: /dm <name> <message>", shown);
            Assert.Contains("\"Request an election\"", shown);
            Assert.Contains("\"Welcome\"", HostRun.After(o, ":language German"));
            Assert.Contains("\"Guild (1/1 online)\"", HostRun.After(o, ":language German"));
        }

        private static string Here([System.Runtime.CompilerServices.CallerFilePath] string path = "") => path;

        [Fact]
        public void TheEnglishFileHoldsEveryKeyTheCodeUsesAndNoOther()
        {
            // CallerFilePath fills in this source file's path at compile time, so the repository
            // root is two folders above the test folder.
            string root = Path.Combine(Path.GetDirectoryName(Here()), "..", "..");
            var used = Directory.GetFiles(Path.Combine(root, "src"), "*.cs", SearchOption.AllDirectories)
                .SelectMany(f => Regex.Matches(File.ReadAllText(f), "socialsystem_[a-z0-9_]+").Select(m => m.Value))
                .Where(k => k != "socialsystem_fake" && k != "socialsystem_guild").ToHashSet();
            var listed = File.ReadAllLines(Path.Combine(root, "src", "translations", "English.yml"))
                .Where(l => l.StartsWith("socialsystem_")).Select(l => l.Substring(0, l.IndexOf(':'))).ToList();
            // No key is listed twice, and the code and the English file use exactly the same set
            // of keys.
            Assert.Equal(listed.Count, listed.Distinct().Count());
            Assert.Empty(used.Except(listed));
            Assert.Empty(listed.Except(used));
        }

        [Fact]
        public void TestCharactersAreACheatAndActThroughTheServer()
        {
            string o = HostRun.Run(HostRun.NewDir(), "Ann", ":console socialsystem_fake add Bob", ":console devcommands", ":console socialsystem_fake",
                ":console socialsystem_fake add Bob", ":console socialsystem_fake add bob", ":console socialsystem_fake bogus Bob",
                ":console socialsystem_fake request Zed", ":console socialsystem_fake status Bob sleepy",
                ":console socialsystem_fake autoaccept Bob ON", ":console socialsystem_fake guild Bob dance",
                ":console socialsystem_fake request Bob", ":console socialsystem_fake guild Bob create Wolves",
                ":console socialsystem_fake guild Bob invite", ":console socialsystem_fake offline Bob",
                ":console socialsystem_fake dm Bob hi", ":console socialsystem_fake list", ":quit");
            // Before devcommands is entered, adding a test character is refused.
            Assert.Contains("Cheats are off", HostRun.After(o, ":console socialsystem_fake add Bob"));
            string usage = HostRun.After(o, ":console socialsystem_fake");
            foreach (string sub in new[] { "add <name>", "remove", "online|offline", "status <name> online|away|invisible", "request", "invite",
                         "accept|decline", "leave", "readycheck", "kick|promote", "unfriend", "dm <name> <message>", "say", "vitals",
                         "level", "prestige", "guild <name> accept|decline|leave|create <guild>", "autoaccept", "list | clear" })
                Assert.Contains(sub, usage);
            // Adding "bob" after "Bob" is refused, so names match regardless of case.
            Assert.Contains("'bob' already exists.", o);
            Assert.Contains("Unknown subcommand 'bogus'.", o);
            Assert.Contains("No test character named 'Zed'.", o);
            Assert.Contains("Usage: socialsystem_fake status Bob online|away|invisible", o);
            Assert.Contains("Usage: socialsystem_fake autoaccept Bob on|off", o);
            Assert.Contains("Usage: socialsystem_fake guild Bob accept|decline", o);
            Assert.Contains("[Message] Bob wants to be your friend.", o);
            Assert.Contains("[Message] Bob invites you to the guild Wolves.", o);
            Assert.Contains("'Bob' is offline. Use: socialsystem_fake online Bob", o);
            // The listing shows Bob as offline after the offline command, while his status and
            // autoaccept flag remain.
            Assert.Contains("Bob: offline, status online, autoaccept on", o);
        }
    }
}
