/*
 * Drives the social windows from the start command with key, controller button and click lines,
 * and checks the :screen dumps taken between those inputs. Between slices the output from one
 * echoed input to the next echo of another, so each check reads only what was on screen at that
 * point; the numbered :screen lines give later dumps an echo of their own to slice from. Fake
 * players supply friend requests, invitations and ready checks where a test needs them.
 */
using System;
using Xunit;

namespace SocialSystem.Tests
{
    // The windows' shell from the start command: keys and controller bindings, Escape and B,
    // row menus and dialogs, the yes/no queue, input kept from the game, gamepad and the name picker.
    public class WindowTests
    {
        /// <summary>
        /// Builds a fake-player console line, e.g. Fake("request Bob") gives ":console
        /// socialsystem_fake request Bob".
        /// </summary>
        private static string Fake(string args) => ":console socialsystem_fake " + args;

        /// <summary>The output from the echo of <paramref name="from"/> to the next echo of <paramref name="to"/>.</summary>
        private static string Between(string output, string from, string to)
        {
            string rest = HostRun.After(output, from);
            // Skipping from.Length + 3 characters, as long as "> " plus from plus a newline, keeps
            // a to equal to from from matching its own echo; if to is never echoed the rest of the
            // output is returned.
            int end = rest.IndexOf("> " + to + "\n", from.Length + 3, StringComparison.Ordinal);
            return end < 0 ? rest : rest.Substring(0, end);
        }

        [Fact]
        public void KeysAndControllerBindingOpenAndCloseTheWindows()
        {
            // O, P and J open all three windows, Escape closes them one at a time, then the
            // controller chord and plain Y are tried, and O is pressed while chat is being typed
            // into and while the game menu is open.
            string output = HostRun.Run(new[] { ":key O", ":key P", ":key J", ":screen", ":key Escape", ":wait 1", ":screen 2",
                ":key Escape", ":key Escape", ":wait 1", ":screen 3",
                ":button JoyAltKeys+JoyButtonY", ":screen 4", ":button JoyButtonY", ":button JoyAltKeys+JoyButtonY", ":wait 1", ":screen 5",
                ":key Return", ":key O", ":screen 6", ":type hi", ":key O", ":screen 7", ":key Escape", ":wait 1",
                ":key Escape", ":key O", ":screen 8", ":quit" });

            string all = Between(output, ":screen", ":key Escape");
            Assert.Contains("SocialSystem_Window", all);
            Assert.Contains("SocialSystem_PartyWindow", all);
            Assert.Contains("SocialSystem_GuildWindow", all);
            // Each window docks in a place of its own beside the others.
            var places = System.Text.RegularExpressions.Regex.Matches(all, @"SocialSystem_\w*Window .* (at \(.*\))");
            Assert.Equal(3, new System.Collections.Generic.HashSet<string>(System.Linq.Enumerable.Select(places, m => m.Groups[1].Value)).Count);
            // Escape closes the top (guild) window only, then the others.
            string two = Between(output, ":screen 2", ":key Escape");
            Assert.Contains("SocialSystem_PartyWindow", two);
            Assert.DoesNotContain("SocialSystem_GuildWindow", two);
            // Two more Escapes close the rest.
            Assert.DoesNotContain("SocialSystem_Window", Between(output, ":screen 3", ":button JoyAltKeys+JoyButtonY"));
            // Alt plus Y opens the main window.
            Assert.Contains("SocialSystem_Window", Between(output, ":screen 4", ":button JoyButtonY"));
            // Y alone is the game's inventory: refused while a window is open.
            Assert.Contains("[Message] Close the social windows first.", Between(output, ":button JoyButtonY", ":button JoyAltKeys+JoyButtonY"));
            // A second Alt plus Y closes it.
            Assert.DoesNotContain("SocialSystem_Window", Between(output, ":screen 5", ":key Return"));
            // Typing in chat: O is a letter, not the window key.
            Assert.DoesNotContain("SocialSystem_Window", Between(output, ":screen 6", ":type hi"));
            // Once the chat line is sent, O opens the window again.
            Assert.Contains("SocialSystem_Window", Between(output, ":screen 7", ":key Escape"));
            // The last Escape opens the game's menu, where the key is ignored too.
            Assert.DoesNotContain("SocialSystem_Window", HostRun.After(output, ":screen 8"));
        }

        [Fact]
        public void TheGuildWindowStaysShutWithGuildsOff()
        {
            string output = HostRun.Run(new[] { ":config 3 - Guilds/Guilds enabled = false", ":key J", ":screen", ":quit" });
            Assert.DoesNotContain("SocialSystem_GuildWindow", HostRun.After(output, ":screen"));
        }

        [Fact]
        public void RowMenusDialogsAndEscapeChain()
        {
            // Bob's friend request is accepted with Action_0 so his row has a menu; AddFriend is
            // opened twice, first to send no name, then to be dismissed with Escape.
            string output = HostRun.Run(HostRun.WithFakes(new[] { "Bob" }, Fake("request Bob"), ":key O", ":click Action_0",
                ":click right Bob", ":screen", ":click Remove friend", ":screen 2", ":key Escape", ":screen 3",
                ":click AddFriend", ":type ", ":click AddFriend", ":key Escape", ":screen 4",
                ":click right Bob", ":click Remove friend", ":click Yes", ":quit"));

            string menu = Between(output, ":screen", ":click Remove friend");
            // The row menu offers messaging and a party invitation for a friend.
            Assert.Contains("\"Send message\"", menu);
            Assert.Contains("\"Invite to party\"", menu);
            Assert.Contains("\"Remove Bob from your friends?\"", Between(output, ":screen 2", ":key Escape"));
            // Escape takes the dialog first; the window stays.
            string three = Between(output, ":screen 3", ":click AddFriend");
            Assert.DoesNotContain("ConfirmDialog", three);
            Assert.Contains("SocialSystem_Window", three);
            Assert.Contains("[Message] Enter a name.", Between(output, ":type ", ":click AddFriend"));
            string four = Between(output, ":screen 4", ":click right Bob");
            // Escape closes the name dialog and leaves the window.
            Assert.DoesNotContain("NameDialog", four);
            Assert.Contains("SocialSystem_Window", four);
            // Yes on the confirm dialog removes Bob.
            Assert.Contains("Bob was removed from the friends of Ann.", HostRun.After(output, ":click Yes"));
        }

        [Fact]
        public void QuestionsQueueOneAtATimeAndWaitOutCombat()
        {
            // Bob and Cid both invite; only Bob's popup shows until it is answered.
            string output = HostRun.Run(HostRun.WithFakes(new[] { "Bob", "Cid" }, Fake("invite Bob"), Fake("invite Cid"),
                ":click No", ":hit 1", ":wait 1", ":wait 14", ":click Yes",
                ":hit 1", Fake("readycheck Cid"), ":key P", ":wait 14", ":screen", ":quit"));

            Assert.Contains("[Popup] Party invitation: Bob invites you", Between(output, Fake("invite Bob"), Fake("invite Cid")));
            // Cid's invite arrives while Bob's popup is open and gets none of its own.
            Assert.DoesNotContain("[Popup]", Between(output, Fake("invite Cid"), ":click No"));
            Assert.Contains("[Popup] Party invitation: Cid invites you", Between(output, ":click No", ":hit 1"));
            // Combat takes the popup away; it comes back once the fight is over.
            Assert.DoesNotContain("[Popup]", Between(output, ":hit 1", ":wait 14"));
            // Yes then accepts Cid's invitation.
            Assert.Contains("[Popup] Party invitation: Cid invites you", Between(output, ":wait 14", ":click Yes"));
            // Cid's ready check arrives during a second fight and is held back with a message.
            Assert.Contains("[Message] A question is waiting until the fight is over.", Between(output, Fake("readycheck Cid"), ":key P"));
            // After the party window opens and the wait passes, the held question is shown.
            Assert.Contains("\"Cid asks if you are ready.\"", Between(output, ":screen", ":quit"));
        }

        [Fact]
        public void TypingInAWindowStaysOutOfTheGame()
        {
            // AddFriend opens the name dialog, then Tab and M are pressed while it takes the
            // input.
            string output = HostRun.Run(new[] { ":key O", ":click AddFriend", ":key Tab", ":key M", ":type Nobody", ":screen", ":quit" });

            Assert.DoesNotContain("Close the social windows first.", Between(output, ":key Tab", ":type Nobody"));
            Assert.DoesNotContain("Inventory opened", output);
            // The Return that sent the name does not open the chat.
            Assert.DoesNotContain("focused", HostRun.After(output, ":screen"));
        }

        [Fact]
        public void GamepadBackMenuWindowSwitchAndKeyboard()
        {
            // Bob's request is accepted and the window closed, then reopened with the chord; RB
            // moves to the party window and LB back, and two D-pad downs and X open Bob's row
            // menu.
            string output = HostRun.Run(HostRun.WithFakes(new[] { "Bob" }, Fake("request Bob"), ":key O", ":click Action_0", ":key O", ":wait 0.5",
                ":button JoyAltKeys+JoyButtonY", ":wait 0.3", ":button JoyRBumper", ":screen", ":button JoyLBumper", ":wait 0.3",
                ":button JoyDPadDown", ":button JoyDPadDown", ":button JoyButtonX", ":screen 2", ":button JoyButtonB",
                ":button JoyButtonA", ":screen 3", ":click Send", ":type hello", ":button JoyButtonB", ":screen 4",
                ":button JoyButtonB", ":button JoyButtonB", ":wait 0.5", ":screen 5", ":quit"));

            Assert.Contains("SocialSystem_PartyWindow", Between(output, ":screen", ":button JoyLBumper"));
            string menu = Between(output, ":screen 2", ":button JoyButtonB");
            Assert.Contains("\"Remove friend\"", menu);
            string conversation = Between(output, ":screen 3", ":click Send");
            // A opens the conversation with Bob rather than a context menu.
            Assert.DoesNotContain("M2Core_ContextMenu", conversation);
            Assert.Contains("\"No messages yet.\"", conversation);
            // Send asks for text, and :type hello delivers it to Bob.
            Assert.Contains("[TextInput] Message to Bob", Between(output, ":click Send", ":type hello"));
            Assert.Contains("Bob received a message from Ann: hello", output);
            // B from the conversation returns to the friends list.
            Assert.Contains("FriendsHeader", Between(output, ":screen 4", ":button JoyButtonB"));
            string closed = HostRun.After(output, ":screen 5");
            // Two more B presses close both windows.
            Assert.DoesNotContain("SocialSystem_Window", closed);
            Assert.DoesNotContain("SocialSystem_PartyWindow", closed);
        }

        [Fact]
        public void TheNamePickerOffersOnlinePlayersAndSendsTheChosenOne()
        {
            string output = HostRun.Run(HostRun.WithFakes(new[] { "Bob", "Cid" }, ":key O", ":click AddFriend", ":screen",
                ":click Bob", ":type ", ":quit"));

            string picker = Between(output, ":screen", ":click Bob");
            // Cut at "Players" so names shown elsewhere on screen do not count.
            picker = picker.Substring(picker.IndexOf("Players", StringComparison.Ordinal));
            Assert.Contains("Name \"Bob\"", picker);
            Assert.Contains("Name \"Cid\"", picker);
            // Ann herself is not offered.
            Assert.DoesNotContain("Name \"Ann\"", picker);
            Assert.Contains("[Message] Friend request sent to Bob.", HostRun.After(output, ":type "));
            // Only Bob got the request.
            Assert.DoesNotContain("Cid", HostRun.After(output, ":type "));
        }

        [Fact]
        public void TheGamepadChoosesAnEnabledItemOfARowMenu()
        {
            // Bob's friend request and party invitation are both accepted, so Bob is a friend who
            // is also in Ann's party.
            string output = HostRun.Run(HostRun.WithFakes(new[] { "Bob" }, Fake("request Bob"), Fake("invite Bob"), ":click Yes",
                ":key O", ":click Action_0", ":key O", ":wait 0.5", ":button JoyAltKeys+JoyButtonY", ":wait 0.3", ":button JoyDPadDown",
                ":button JoyDPadDown", ":button JoyButtonX", ":button JoyButtonB", ":screen", ":button JoyButtonX", ":button JoyDPadDown",
                ":button JoyButtonA", ":screen 2", ":quit"));

            // B closed only the menu.
            string closed = Between(output, ":screen", ":button JoyButtonX");
            Assert.Contains("SocialSystem_Window", closed);
            Assert.DoesNotContain("M2Core_ContextMenu", closed);
            // "Invite to party" is disabled (Bob is in the party), so one step down reaches "Remove friend".
            Assert.Contains("\"Remove Bob from your friends?\"", HostRun.After(output, ":screen 2"));
        }
    }
}
