/*
 * Drives test characters that act as extra players against the local social server. Each is kept
 * by name and gets a random nonzero player id and a negative session id. When brought online, it
 * is registered with SocialServer along with two callbacks: one hands server packages to Receive,
 * the other places it on the map around the local player. Outgoing actions are packages that start
 * with the client op, sent under the character's session id. Receive prints what arrives and
 * either answers requests at once when AutoAccept is set or keeps them pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SocialSystem.Core;
using SocialSystem.Core.Guilds;
using SocialSystem.Networking;
using SocialSystem.Server;
using UnityEngine;

namespace SocialSystem.Testing
{
    internal static class VirtualCharacters
    {
        // The virtual characters are laid out in a circle around the player, so that nobody is on top of you.
        private const float MapCircleRadius = 6f;
        /// <summary>
        /// Eight slots of 45 degrees each; a character's slot number wraps modulo this count.
        /// </summary>
        private const int MapCircleSlots = 8;

        // Case-insensitive, so stop/remove/login/... accept the name in any capitalisation.
        private static readonly Dictionary<string, VirtualCharacter> ByName =
            new Dictionary<string, VirtualCharacter>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Shared generator used only for new player ids.
        /// </summary>
        private static readonly System.Random Random = new System.Random();
        /// <summary>
        /// Session ids count down from -1: the first character gets -1, the next -2, and Clear
        /// restarts the count at -1.
        /// </summary>
        private static long _nextSessionId = -1;

        public static IEnumerable<VirtualCharacter> All => ByName.Values;

        /// <summary>
        /// Null is treated as empty and the name is trimmed before the case-insensitive lookup.
        /// </summary>
        public static bool TryGet(string name, out VirtualCharacter character) => ByName.TryGetValue((name ?? string.Empty).Trim(), out character);

        public static string Add(string name)
        {
            string cleanName = (name ?? string.Empty).Trim();
            // An empty or already used name is refused with a message instead of an exception.
            if (cleanName.Length == 0)
                return "Enter a name.";
            if (ByName.ContainsKey(cleanName))
                return $"'{cleanName}' already exists.";

            CharacterRef character = new CharacterRef(NewPlayerId(), cleanName);
            // The map slot is the number of characters registered at this moment, so the first
            // gets slot 0 and the second slot 1.
            VirtualCharacter virtualCharacter = new VirtualCharacter(character, _nextSessionId--, ByName.Count);
            ByName[cleanName] = virtualCharacter;
            // The new character goes online at once. If registration fails, its error is returned
            // but the character stays in the registry, offline.
            return SetOnline(virtualCharacter, true);
        }

        // Removing a virtual character ends its session and takes it out of its party.
        public static string Remove(VirtualCharacter character)
        {
            // A session exists only while the character is online. Party removal runs by player id
            // either way.
            if (character.IsOnline)
                SocialServer.Instance.EndSession(character.SessionId);
            SocialServer.Instance.RemoveVirtualCharacterFromParty(character.Character.PlayerId);
            ByName.Remove(character.Character.Name);
            return $"Removed '{character.Character.Name}'.";
        }

        public static string RemoveAll()
        {
            foreach (VirtualCharacter character in ByName.Values.ToList()) // Remove modifies the collection
                Remove(character);
            return "Removed all test characters.";
        }

        public static void Clear()
        {
            // Forgets all characters without ending sessions or leaving parties, and restarts
            // session ids at -1.
            ByName.Clear();
            _nextSessionId = -1;
        }

        public static string SetOnline(VirtualCharacter character, bool online)
        {
            string name = character.Character.Name;
            // Asking for the current state changes nothing and just reports it.
            if (character.IsOnline == online)
                return $"'{name}' is already {(online ? "online" : "offline")}.";

            if (online)
            {
                // Status, level, prestige, vitals and appearance go in with the registration,
                // which is how changes made while offline reach the server. A refused registration
                // returns its error and leaves IsOnline false.
                if (!SocialServer.Instance.TryAddVirtualSession(character.SessionId, character.Character, character.Status, character.Level,
                        character.Prestige, character.Vitals, character.Appearance,
                        pkg => Receive(character, pkg),
                        () => MapPosition(character), out string error))
                    return error;
                // The friend list is sent right after registering, so the server knows whose
                // presence to deliver to this session.
                SendWatchFriends(character);
            }
            else
            {
                SocialServer.Instance.EndSession(character.SessionId);
            }

            // On either transition, pending friend, party and ready-check answers are dropped,
            // since they belonged to the earlier session.
            character.IsOnline = online;
            character.PendingFriendRequest = null;
            character.PendingPartyInvite = null;
            character.PendingReadyCheck = null;
            return $"'{name}' is now {(online ? "online" : "offline")}.";
        }

        public static string SetStatus(VirtualCharacter character, PresenceStatus status)
        {
            // The status is stored in any case and sent as SetPresence only while online.
            character.Status = status;
            if (character.IsOnline)
                Send(character, ClientOp.SetPresence, pkg => pkg.Write((int)status));
            return $"'{character.Character.Name}' is now {status.ToString().ToLowerInvariant()}" + (character.IsOnline ? "." : " (applied when it comes online).");
        }

        public static string SetPrestige(VirtualCharacter character, int prestige)
        {
            // Negative prestige becomes 0; the same floor applies to level below.
            character.Prestige = Mathf.Max(0, prestige);
            if (character.IsOnline)
                SendProgression(character);
            return $"'{character.Character.Name}' now has prestige rank {character.Prestige}" + (character.IsOnline ? "." : " (applied when it comes online).");
        }

        private static void SendProgression(VirtualCharacter character)
            => SocialServer.Instance.SetVirtualProgression(character.SessionId, character.Level, character.Prestige);

        public static string SetLevel(VirtualCharacter character, int level)
        {
            character.Level = Mathf.Max(0, level);
            if (character.IsOnline)
                SendProgression(character);
            return $"'{character.Character.Name}' is now level {character.Level}" + (character.IsOnline ? "." : " (applied when it comes online).");
        }

        public static string SetVitals(VirtualCharacter character, float health)
        {
            // Health is clamped to 0 to 100 against a maximum of 100 and counts as dead at 0. For
            // example, 150 becomes 100, and -5 becomes 0 and dead. The message rounds health to a
            // whole number.
            health = Mathf.Clamp(health, 0f, 100f);
            character.Vitals = new MemberVitals(health, 100f, health <= 0f);
            if (character.IsOnline)
                SendVitals(character);
            return $"'{character.Character.Name}' now has {health:0} health"
                + (health <= 0f ? " (dead)." : ".");
        }

        private static void SendVitals(VirtualCharacter character)
            => SocialServer.Instance.SetVirtualVitals(character.SessionId, character.Vitals);

        // Tells the server whose presence this session is interested in.
        private static void SendWatchFriends(VirtualCharacter character)
        {
            // The count comes first, then each id: the layout that the server's OnWatchFriends
            // reads.
            Send(character, ClientOp.WatchFriends, pkg =>
            {
                pkg.Write(character.Friends.Count);
                foreach (long friendId in character.Friends)
                    pkg.Write(friendId);
            });
        }

        /// <summary>
        /// Every client package starts with the op as an int, followed by whatever write adds.
        /// Write may be null for ops with no payload.
        /// </summary>
        public static void Send(VirtualCharacter character, ClientOp op, Action<ZPackage> write = null)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write((int)op);
            write?.Invoke(pkg);
            SocialRpc.SendToServerAs(character.SessionId, pkg);
        }

        private static void Receive(VirtualCharacter character, ZPackage pkg)
        {
            // A package too short to hold an op is ignored. Ops not listed in the switch fall
            // through with no output.
            ServerOp op;
            try { op = (ServerOp)pkg.ReadInt(); }
            catch (Exception) { return; }

            switch (op)
            {
                case ServerOp.Notice:
                    Print(character, ReadNotice(pkg));
                    break;

                case ServerOp.FriendRequestReceived:
                {
                    CharacterRef from = PackageCodec.ReadCharacter(pkg);
                    OnFriendRequest(character, from);
                    break;
                }
                case ServerOp.PartyInviteReceived:
                {
                    CharacterRef inviter = PackageCodec.ReadCharacter(pkg);
                    OnPartyInvite(character, inviter);
                    break;
                }
                case ServerOp.FriendAdded:
                {
                    CharacterRef added = PackageCodec.ReadCharacter(pkg);
                    // The friend list kept here is resent after each change, so the server's watch
                    // list follows it.
                    character.Friends.Add(added.PlayerId);
                    SendWatchFriends(character);
                    Print(character, $"is now friends with {added.Name}.");
                    break;
                }
                case ServerOp.FriendRemoved:
                {
                    CharacterRef removed = PackageCodec.ReadCharacter(pkg);
                    character.Friends.Remove(removed.PlayerId);
                    SendWatchFriends(character);
                    Print(character, $"was removed from the friends of {removed.Name}.");
                    break;
                }
                case ServerOp.DirectMessageReceived:
                {
                    CharacterRef from = PackageCodec.ReadCharacter(pkg);
                    string message = pkg.ReadString();
                    Print(character, $"received a message from {from.Name}: {message}");
                    break;
                }
                case ServerOp.DirectMessageSent:
                {
                    CharacterRef recipient = PackageCodec.ReadCharacter(pkg);
                    Print(character, $"sent a message to {recipient.Name}.");
                    break;
                }
                case ServerOp.PartyState:
                {
                    // Reads the party id, skips a long, then reads the member count; the rest of
                    // the package is left unread. Party id 0 means no party.
                    int partyId = pkg.ReadInt();
                    pkg.ReadLong();
                    int members = pkg.ReadInt();
                    Print(character, partyId == 0 ? "is not in a party." : $"is in party #{partyId} ({members} members).");
                    break;
                }
                case ServerOp.ReadyCheckState:
                    OnReadyCheck(character, pkg);
                    break;

                case ServerOp.PartyChatReceived:
                {
                    CharacterRef from = PackageCodec.ReadCharacter(pkg);
                    string message = pkg.ReadString();
                    if (from.PlayerId != character.Character.PlayerId) // the real client does not send its own chat back
                        Print(character, $"reads in party chat: {from.Name}: {message}");
                    break;
                }
                case ServerOp.GuildInvites:
                    OnGuildInvites(character, PackageCodec.ReadGuildInvites(pkg));
                    break;

                case ServerOp.GuildChatReceived:
                {
                    CharacterRef from = PackageCodec.ReadCharacter(pkg);
                    string message = pkg.ReadString();
                    // Own guild messages are skipped the same way as party chat.
                    if (from.PlayerId != character.Character.PlayerId)
                        Print(character, $"reads in guild chat: {from.Name}: {message}");
                    break;
                }
            }
        }

        private static void OnFriendRequest(VirtualCharacter character, CharacterRef from)
        {
            // With AutoAccept the request is answered at once. Otherwise the requester is stored
            // for a later accept or decline command.
            if (character.AutoAccept)
            {
                Send(character, ClientOp.FriendRespond, pkg =>
                {
                    pkg.Write(from.PlayerId);
                    pkg.Write(true);
                });
                Print(character, $"accepts the friend request from {from.Name}.");
            }
            else
            {
                character.PendingFriendRequest = from;
                Print(character, $"received a friend request from {from.Name} (answer with: socialsystem_fake accept|decline {character.Character.Name}).");
            }
        }

        private static void OnReadyCheck(VirtualCharacter character, ZPackage pkg)
        {
            // Reads the check id, initiator and in-progress flag, skips a float, then walks the
            // member entries of id and ready state and keeps this character's own state.
            int checkId = pkg.ReadInt();
            CharacterRef initiator = PackageCodec.ReadCharacter(pkg);
            bool inProgress = pkg.ReadBool();
            pkg.ReadSingle();
            int memberCount = pkg.ReadInt();
            // If this character is not in the member list, isOnCheck stays false and the update is
            // ignored further down.
            ReadyState myState = ReadyState.Ready;
            bool isOnCheck = false;
            for (int i = 0; i < memberCount; i++)
            {
                long memberId = pkg.ReadLong();
                ReadyState state = (ReadyState)pkg.ReadInt();
                if (memberId == character.Character.PlayerId)
                {
                    myState = state;
                    isOnCheck = true;
                }
            }

            // An ended check clears the stored id whatever the character answered.
            if (!inProgress)
            {
                // The check is over; a pending answer (if the character was still on it) is no longer needed.
                character.PendingReadyCheck = null;
                return;
            }
            // A late progress update for a check the character already answered (or that got cancelled by its
            // "decline") must not be mistaken for a new question.
            if (!isOnCheck || myState != ReadyState.Pending || character.PendingReadyCheck == checkId)
                return;

            // Reached only for a running check where this character is still Pending and has not
            // stored this id. Without AutoAccept, check 7 is stored here, so a repeat update of
            // check 7 stops at the test above.
            if (character.AutoAccept)
            {
                Send(character, ClientOp.ReadyCheckRespond, reply =>
                {
                    reply.Write(checkId);
                    reply.Write(true);
                });
                Print(character, $"is ready ({initiator.Name}'s ready check).");
            }
            else
            {
                character.PendingReadyCheck = checkId;
                Print(character, $"was asked by {initiator.Name} whether it is ready (answer with: socialsystem_fake accept|decline {character.Character.Name}).");
            }
        }

        private static void OnPartyInvite(VirtualCharacter character, CharacterRef inviter)
        {
            // Same pattern as friend requests: answer at once with AutoAccept, otherwise store the
            // inviter for a later command.
            if (character.AutoAccept)
            {
                Send(character, ClientOp.PartyRespond, pkg =>
                {
                    pkg.Write(inviter.PlayerId);
                    pkg.Write(true);
                });
                Print(character, $"accepts the party invitation from {inviter.Name}.");
            }
            else
            {
                character.PendingPartyInvite = inviter;
                Print(character, $"received a party invitation from {inviter.Name} (answer with: socialsystem_fake accept|decline {character.Character.Name}).");
            }
        }

        private static void OnGuildInvites(VirtualCharacter character, List<GuildInviteView> invites)
        {
            // An empty list means no open invites, so any stored guild invite is cleared.
            if (invites.Count == 0)
            {
                character.PendingGuildInvite = null;
                return;
            }

            // The last entry is taken as the newest. For invites [A, B], only B is answered or
            // stored.
            GuildInviteView newest = invites[invites.Count - 1];
            if (character.AutoAccept)
            {
                Send(character, ClientOp.GuildRespond, pkg =>
                {
                    pkg.Write(newest.GuildId);
                    pkg.Write(true);
                });
                Print(character, $"accepts the invitation to {newest.GuildName}.");
            }
            else
            {
                character.PendingGuildInvite = newest.GuildId;
                Print(character, $"was invited to {newest.GuildName} (answer with: socialsystem_fake guild {character.Character.Name} accept|decline).");
            }
        }

        private static string ReadNotice(ZPackage pkg)
        {
            string key = pkg.ReadString();
            // A count of arguments follows the key, each read as a string, and the localized text
            // is formatted with them.
            object[] arguments = new object[pkg.ReadInt()];
            for (int i = 0; i < arguments.Length; i++)
                arguments[i] = pkg.ReadString();
            return "sees: " + Localization.SocialLocalization.Format(key, arguments);
        }

        private static Vector3 MapPosition(VirtualCharacter character)
        {
            Player player = Player.m_localPlayer;
            // Without a local player the position is the world origin.
            if (player == null)
                return Vector3.zero;

            // Slot 3 gives 3 × 45 = 135 degrees, an offset of about (-4.24, 0, 4.24) at radius 6.
            // Slot 9 wraps to slot 1, at 45 degrees.
            float angle = character.MapSlot % MapCircleSlots * (360f / MapCircleSlots) * Mathf.Deg2Rad;
            return player.transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * MapCircleRadius;
        }

        private static long NewPlayerId()
        {
            byte[] bytes = new byte[8];
            // Guard against zero and against a collision with another virtual character.
            long playerId;
            do
            {
                Random.NextBytes(bytes);
                // All 64 bits are random, so ids may be negative.
                playerId = BitConverter.ToInt64(bytes, 0);
            } while (playerId == 0 || ByName.Values.Any(c => c.Character.PlayerId == playerId));
            return playerId;
        }

        public static void Print(string text)
        {
            // Lines always go to the plugin log, and to the in-game console when one exists.
            string line = "[SocialSystem] " + text;
            Plugin.Log.LogInfo(line);
            if (Console.instance != null)
                Console.instance.Print(line);
        }

        /// <summary>
        /// Prefixes the character's name, so lines read as the name followed by what it did or saw.
        /// </summary>
        private static void Print(VirtualCharacter character, string text) => Print($"{character.Character.Name} {text}");
    }
}
