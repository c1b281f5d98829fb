/*
 * Holds the client's view of friends, presence, party, ready checks, direct messages and guild,
 * and exchanges packages with the server. Outgoing actions check what they can locally, then call
 * Send, which writes a ClientOp number followed by the payload. Incoming packages enter through
 * Handle, which reads a ServerOp number; Dispatch then routes the package to an On* handler, or to
 * GuildClient for guild ops. Each handler updates the tables or replaces a snapshot, fires its own
 * event, and usually raises Changed. OnLocalPlayerSpawned must run first: it loads the stored
 * friends and status, sends Hello, and sets the flag that lets Tick publish status, track
 * progression and apply map visibility. Reset clears all of this again.
 */
using System;
using System.Collections.Generic;
using SocialSystem.Core;
using SocialSystem.Core.Guilds;
using SocialSystem.Integration;
using SocialSystem.Networking;
using UnityEngine;

namespace SocialSystem.Client
{
    // Single owner of the client-side state of the feature. It keeps the memory of the player's
    // chosen status separate from the effective status, so idling away never alters the choice.
    internal sealed class SocialClient
    {
        /// <summary>
        /// The constructor is private, so this field holds the only instance.
        /// </summary>
        public static readonly SocialClient Instance = new SocialClient();

        /// <summary>
        /// The whole list is replaced on spawn and on Reset, so a FriendList reference kept from
        /// earlier can become stale.
        /// </summary>
        public FriendList Friends { get; private set; } = new FriendList();
        /// <summary>
        /// Replaced as a whole by OnPartyState, and set to None when the server reports party id 0.
        /// </summary>
        public PartySnapshot Party { get; private set; } = PartySnapshot.None;
        /// <summary>
        /// An Id of 0 means there is no ready check; IsReadyCheckVisible and OnPartyState depend on
        /// that.
        /// </summary>
        public ReadyCheckSnapshot ReadyCheck { get; private set; } = ReadyCheckSnapshot.None;
        public DirectMessageStore Messages { get; } = new DirectMessageStore();
        /// <summary>
        /// Never Offline, because SetChosenStatus ignores that value.
        /// </summary>
        public PresenceStatus ChosenStatus { get; private set; } = PresenceStatus.Online;

        private SocialClient()
        {
            // Set in the constructor because passing the instance method RaiseChanged needs
            // `this`, which a property initializer cannot use. Guild traffic goes through the same
            // Send and Changed path as everything else.
            Guild = new GuildClient(Send, RaiseChanged);
        }

        public GuildClient Guild { get; }

        // Fires whenever any of this client's data changes so the UI can refresh.
        public event Action Changed;
        public event Action<CharacterRef> FriendRequestReceived;
        public event Action<CharacterRef> FriendAdded;
        public event Action<CharacterRef> FriendRemovedBy;
        // Fires when a known friend goes from offline to online — see OnPresenceUpdate.
        public event Action<CharacterRef> FriendCameOnline;
        public event Action<CharacterRef, float> PartyInviteReceived;
        public event Action<ReadyCheckSnapshot, CharacterRef, float> ReadyCheckStarted;
        /// <summary>
        /// Carries the check id. It is raised when a check closes, when the local player has
        /// answered, or when a party change drops the check.
        /// </summary>
        public event Action<int> ReadyCheckAnswerObsolete;
        // (author, text, isOwn)
        public event Action<CharacterRef, string, bool> PartyChatReceived;
        public event Action<CharacterRef, string, bool> DirectMessageAdded;

        // A closed ready check stays visible for this long so its result can be read.
        private const float ReadyCheckResultSeconds = 30f;
        /// <summary>
        /// Uses unscaled time, so pausing or changing the time scale does not stretch the result
        /// window. Example: a closing state that arrives at unscaledTime 100 stays visible until
        /// 130.
        /// </summary>
        public bool IsReadyCheckVisible =>
            ReadyCheck.Id != 0 && (ReadyCheck.IsActive || Time.unscaledTime < _readyCheckVisibleUntil);
        /// <summary>
        /// state stays Pending whenever the method returns false.
        /// </summary>
        public bool TryGetReadyState(long playerId, out ReadyState state)
        {
            state = ReadyState.Pending;
            return IsReadyCheckVisible && ReadyCheck.TryGetState(playerId, out state);
        }

        /// <summary>
        /// Filled only by OnPresenceUpdate. A missing id reads as PresenceInfo.Offline through
        /// GetPresence.
        /// </summary>
        private readonly Dictionary<long, PresenceInfo> _presence = new Dictionary<long, PresenceInfo>();
        /// <summary>
        /// Keyed by requester, so a repeated request from the same player overwrites the earlier
        /// entry.
        /// </summary>
        private readonly Dictionary<long, CharacterRef> _friendRequests = new Dictionary<long, CharacterRef>();
        /// <summary>
        /// Keyed by session id, not player id.
        /// </summary>
        private readonly Dictionary<long, Vector3> _partyPositions = new Dictionary<long, Vector3>();
        /// <summary>
        /// Keyed by player id. It holds entries only for current party members; OnPartyVitals and
        /// RemoveVitalsOfFormerMembers enforce this.
        /// </summary>
        private readonly Dictionary<long, MemberVitals> _partyVitals = new Dictionary<long, MemberVitals>();
        /// <summary>
        /// Friends added this session who have not yet been seen online. OnPresenceUpdate uses it
        /// to suppress the came-online event.
        /// </summary>
        private readonly HashSet<long> _newFriends = new HashSet<long>();
        /// <summary>
        /// Scratch list reused by RemoveVitalsOfFormerMembers.
        /// </summary>
        private readonly List<long> _formerMembers = new List<long>();
        private readonly IdleTracker _idle = new IdleTracker();
        private readonly MapVisibilityGuard _mapVisibility = new MapVisibilityGuard();

        /// <summary>
        /// Gates Tick and SendInviteFilter until OnLocalPlayerSpawned has run.
        /// </summary>
        private bool _sessionStarted;
        /// <summary>
        /// The effective status last sent to the server. PublishStatusIfChanged compares against it
        /// so each change is sent once.
        /// </summary>
        private PresenceStatus _publishedStatus;
        private float _progressionTimer;
        private const float ProgressionCheckSeconds = 1f;
        // The progression values last shown, so the UI refreshes only when one of them changes.
        private int _shownLevel = PresenceInfo.UnknownLevel;
        private int _shownPrestige = PresenceInfo.UnknownLevel;
        /// <summary>
        /// Absolute unscaledTime until which a closed ready check stays visible.
        /// </summary>
        private float _readyCheckVisibleUntil;

        /// <summary>
        /// A lazy iterator, rebuilt on each enumeration. Friends come first, then party members,
        /// then guild members. The yielded set makes someone who is both friend and party member
        /// appear once, as the friend entry.
        /// </summary>
        public IEnumerable<CharacterRef> Contacts
        {
            get
            {
                // Friends are not filtered against LocalPlayerId; party and guild entries are.
                var yielded = new HashSet<long>();
                foreach (var friend in Friends.All)
                {
                    yielded.Add(friend.PlayerId);
                    yield return friend;
                }

                foreach (var member in Party.Members)
                {
                    long id = member.Character.PlayerId;
                    if (id != LocalPlayerId && yielded.Add(id))
                    {
                        yield return member.Character;
                    }
                }

                foreach (GuildMemberView guildMember in Guild.Guild.Members)
                {
                    long id = guildMember.Character.PlayerId;
                    // Guild members appear only while online or while the ranks hide their presence,
                    // as in CanMessage. Party members appear regardless of presence.
                    if ((IsOnline(id) || Guild.HidesPresenceOf(id)) && id != LocalPlayerId && yielded.Add(id))
                    {
                        yield return guildMember.Character;
                    }
                }
            }
        }

        /// <summary>
        /// A live view of the dictionary, so it changes as requests arrive or are answered.
        /// </summary>
        public IEnumerable<CharacterRef> IncomingFriendRequests => _friendRequests.Values;
        public int IncomingFriendRequestCount => _friendRequests.Count;

        // A deliberate choice wins over the automatic away. Invisible is never overridden: an
        // invisible player who idles away just stays invisible.
        public PresenceStatus EffectiveStatus =>
            ChosenStatus == PresenceStatus.Online && IsAutoAway ? PresenceStatus.Away : ChosenStatus;

        /// <summary>
        /// A configured value of 0 or less turns auto-away off. Example: 5 minutes means away once
        /// IdleSeconds reaches 300.
        /// </summary>
        private bool IsAutoAway =>
            SocialConfig.AutoAwayMinutes > 0f && _idle.IdleSeconds >= SocialConfig.AutoAwayMinutes * 60f;

        /// <summary>
        /// Returns 0 when there is no Game instance.
        /// </summary>
        public static long LocalPlayerId =>
            Game.instance != null ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L;

        public static string LocalPlayerName =>
            Game.instance != null ? Game.instance.GetPlayerProfile().GetName() : string.Empty;

        public static int LocalBiomeId =>
            Player.m_localPlayer != null ? (int)Player.m_localPlayer.GetCurrentBiome() : 0;

        // -1 while the per-player numbers are not known on this machine.
        public static int LocalLevel =>
            ProgressionZdo.TryRead(LocalPlayerZdo, out int level, out int _) ? level : PresenceInfo.UnknownLevel;

        /// <summary>
        /// Reads the same ZDO a second time and keeps only the prestige value.
        /// </summary>
        public static int LocalPrestige =>
            ProgressionZdo.TryRead(LocalPlayerZdo, out int _, out int prestige) ? prestige : PresenceInfo.UnknownLevel;

        public static Appearance LocalAppearance =>
            Appearance.TryRead(LocalPlayerZdo, out Appearance appearance) ? appearance : Appearance.None;

        /// <summary>
        /// Null when there is no local player.
        /// </summary>
        private static ZDO LocalPlayerZdo =>
            Player.m_localPlayer != null ? Player.m_localPlayer.m_nview.GetZDO() : null;

        public PresenceInfo GetPresence(long playerId) =>
            _presence.TryGetValue(playerId, out PresenceInfo info) ? info : PresenceInfo.Offline;

        /// <summary>
        /// For the local player this builds presence from live values instead of the _presence
        /// table.
        /// </summary>
        public PresenceInfo GetMemberPresence(long playerId) =>
            playerId == LocalPlayerId
                ? new PresenceInfo(EffectiveStatus, LocalBiomeId, LocalLevel, LocalPrestige, LocalAppearance)
                : GetPresence(playerId);

        public bool IsOnline(long playerId) => GetPresence(playerId).IsOnline;

        public bool TryGetPartyPosition(long sessionId, out Vector3 position) =>
            _partyPositions.TryGetValue(sessionId, out position);

        /// <summary>
        /// The local player's vitals are read straight from the Player object. Everyone else's come
        /// from the last vitals packet, and the method returns false when none is stored.
        /// </summary>
        public bool TryGetVitals(long playerId, out MemberVitals vitals)
        {
            Player localPlayer = Player.m_localPlayer;
            if (playerId == LocalPlayerId && localPlayer != null)
            {
                vitals = new MemberVitals(
                    localPlayer.GetHealth(),
                    localPlayer.GetMaxHealth(),
                    localPlayer.IsDead());
                return true;
            }

            return _partyVitals.TryGetValue(playerId, out vitals);
        }

        /// <summary>
        /// Requires that the target is not the local player, is online in the presence table, and
        /// is not already in the party. The local player must also either have no party or lead it.
        /// </summary>
        public bool CanInvite(long playerId)
        {
            long localId = LocalPlayerId;
            return playerId != localId &&
                   IsOnline(playerId) &&
                   !Party.Contains(playerId) &&
                   (!Party.IsInParty || Party.IsLeader(localId));
        }

        /// <summary>
        /// Searches in the same order as Contacts: friends, then party, then guild. Unlike
        /// Contacts, it applies no presence filter.
        /// </summary>
        public bool TryGetContact(long playerId, out CharacterRef character)
        {
            if (Friends.TryGet(playerId, out character))
            {
                return true;
            }

            foreach (PartyMemberInfo member in Party.Members)
            {
                if (member.Character.PlayerId == playerId)
                {
                    character = member.Character;
                    return true;
                }
            }

            if (Guild.TryGetMember(playerId, out GuildMemberView guildMember))
            {
                character = guildMember.Character;
                return true;
            }

            character = default;
            return false;
        }

        // A contact that is online, or whose presence the guild keeps hidden.
        public bool CanMessage(long playerId) =>
            TryGetContact(playerId, out _) && (IsOnline(playerId) || Guild.HidesPresenceOf(playerId));

        // ------------------------------------------------------------- session lifecycle

        public void OnLocalPlayerSpawned(Player player)
        {
            // Storage is loaded before anything reads EffectiveStatus, because that status depends
            // on ChosenStatus.
            Friends = FriendStorage.Load(player);
            // The choice is remembered per character, so a player that went invisible stays hidden.
            ChosenStatus = PresenceStorage.Load(player);
            // Idle time is reset before the status is recorded, so stale idle time cannot make the
            // first published status Away.
            _idle.Reset();
            // Records what Hello announces, so the first Tick does not send the same status again.
            _publishedStatus = EffectiveStatus;
            // Seeds the shown values so the first progression check does not raise a needless
            // Changed.
            _shownLevel = LocalLevel;
            _shownPrestige = LocalPrestige;

            // Publish our party on the player's ZDO.
            PartyZdo.Publish(player, Party.PartyId);

            Guild.Payments.PayOwed();

            PlayerProfile profile = Game.instance.GetPlayerProfile();
            // The profile is read outside the lambda. Send invokes the lambda right away, before
            // returning.
            Send(ClientOp.Hello, pkg =>
            {
                pkg.Write(profile.GetPlayerID());
                pkg.Write(profile.GetName());
                pkg.Write((int)_publishedStatus);
            });
            // The watch list is sent before the session flag is set; SendWatchFriends does not
            // check that flag.
            SendWatchFriends();
            _sessionStarted = true;
            // Must come after _sessionStarted is set to true, because SendInviteFilter does
            // nothing until then.
            SendInviteFilter();
            RaiseChanged();
        }

        public void Reset()
        {
            // Runs first, undoing any map hiding that was applied while the player was invisible.
            _mapVisibility.Restore();
            _sessionStarted = false;
            _presence.Clear();
            _newFriends.Clear();
            _friendRequests.Clear();
            _partyPositions.Clear();
            _partyVitals.Clear();
            Party = PartySnapshot.None;
            ReadyCheck = ReadyCheckSnapshot.None;
            Friends = new FriendList();
            Guild.Reset();
            Messages.Clear();
            // _publishedStatus, _idle and the shown progression values are not cleared here;
            // OnLocalPlayerSpawned seeds them again.
            ChosenStatus = PresenceStatus.Online;
            RaiseChanged();
        }

        public void Tick(float deltaTime)
        {
            if (!_sessionStarted || Player.m_localPlayer == null)
            {
                return;
            }

            _idle.Tick(deltaTime);
            // Progression is only checked once per ProgressionCheckSeconds, and the UI refreshes
            // only when a value changed.
            PublishStatusIfChanged();
            RefreshOwnProgression(deltaTime);
            // Applied every tick so the map hiding follows the effective status, including any
            // change made by idling.
            _mapVisibility.Apply(EffectiveStatus == PresenceStatus.Invisible);
        }

        // Picks up the local player's level and prestige, and tells the UI to repaint
        // when any of them changed.
        private void RefreshOwnProgression(float deltaTime)
        {
            // Setting the timer back to 0 throws away any overshoot. Example: with ticks of 0.4 s,
            // the check runs when the timer reaches 1.2 and then starts again from 0.
            _progressionTimer += deltaTime;
            if (_progressionTimer < ProgressionCheckSeconds)
            {
                return;
            }

            _progressionTimer = 0f;
            int level = LocalLevel;
            int prestige = LocalPrestige;
            if (level == _shownLevel && prestige == _shownPrestige)
            {
                return;
            }

            _shownLevel = level;
            _shownPrestige = prestige;
            RaiseChanged();
        }

        // The status the player picks by hand.
        public void SetChosenStatus(PresenceStatus status)
        {
            // Picking the current status again does nothing: nothing is saved, sent or raised.
            if (status == PresenceStatus.Offline || status == ChosenStatus)
            {
                return;
            }

            ChosenStatus = status;
            // Resets idle time so a freshly chosen Online is not turned into Away right away.
            _idle.Reset();
            PresenceStorage.Save(Player.m_localPlayer, status);
            PublishStatusIfChanged();
            _mapVisibility.Apply(EffectiveStatus == PresenceStatus.Invisible);
            // Raised even when the effective status did not change. Example: an auto-away Online
            // player who picks Away keeps Away as the effective status, so nothing is published,
            // but ChosenStatus still changed.
            RaiseChanged();
        }

        private void PublishStatusIfChanged()
        {
            PresenceStatus effective = EffectiveStatus;
            if (effective == _publishedStatus)
            {
                return;
            }

            _publishedStatus = effective;
            // Raises Changed itself, so callers that raise it afterwards refresh the UI twice.
            Send(ClientOp.SetPresence, pkg => pkg.Write((int)effective));
            RaiseChanged();
        }

        // ------------------------------------------------------------------ friends

        public void SendFriendRequest(string name)
        {
            // TryGetTargetName shows its own notification when it rejects the name.
            if (!TryGetTargetName(name, out string trimmed))
            {
                return;
            }

            // No point asking if we are already friends — answer that locally, instead of routing a
            // request to a player who would only be told the same thing back.
            if (Friends.ContainsName(trimmed))
            {
                Notifications.Show("socialsystem_msg_already_friends", trimmed);
                return;
            }

            // The local check only compares names; the server resolves the name to a player.
            Send(ClientOp.FriendRequest, pkg => pkg.Write(trimmed));
        }

        public void RespondFriendRequest(long requesterId, bool accept)
        {
            // Removed locally straight away, without waiting for the server.
            _friendRequests.Remove(requesterId);
            Send(ClientOp.FriendRespond, pkg => { pkg.Write(requesterId); pkg.Write(accept); });
            RaiseChanged();
        }

        public void RemoveFriend(long friendId)
        {
            // Nothing is saved or sent when the id was not a friend.
            if (!Friends.Remove(friendId))
            {
                return;
            }

            // The change is saved locally, then sent to the server, and the shorter watch list is
            // sent after it.
            SaveFriends();
            Send(ClientOp.FriendRemove, pkg => pkg.Write(friendId));
            SendWatchFriends();
            RaiseChanged();
        }

        // --------------------------------------------------------------------- party

        public void InviteToParty(string name)
        {
            if (TryGetTargetName(name, out string trimmed))
            {
                Send(ClientOp.PartyInviteByName, pkg => pkg.Write(trimmed));
            }
        }

        /// <summary>
        /// Sends without any local check, unlike the name overload.
        /// </summary>
        public void InviteToParty(long playerId) =>
            Send(ClientOp.PartyInviteById, pkg => pkg.Write(playerId));

        public void RespondPartyInvite(long inviterId, bool accept) =>
            Send(ClientOp.PartyRespond, pkg => { pkg.Write(inviterId); pkg.Write(accept); });

        public void LeaveParty() => Send(ClientOp.PartyLeave);

        public void KickFromParty(long playerId) =>
            Send(ClientOp.PartyKick, pkg => pkg.Write(playerId));

        public void PromoteInParty(long playerId) =>
            Send(ClientOp.PartyPromote, pkg => pkg.Write(playerId));

        public void StartReadyCheck() => Send(ClientOp.ReadyCheckStart);

        public void RespondReadyCheck(int checkId, bool ready) =>
            Send(ClientOp.ReadyCheckRespond, pkg => { pkg.Write(checkId); pkg.Write(ready); });

        public void SendInviteFilter()
        {
            // Returns early before spawn. OnLocalPlayerSpawned calls this again once the flag is
            // set.
            if (_sessionStarted)
            {
                Send(ClientOp.SetInviteFilter, pkg => pkg.Write((int)SocialConfig.PartyInvitesFrom));
            }
        }

        // ---------------------------------------------------------------------- chat

        // A direct message reaches friends and also party members and guild members the player can
        // see. Anyone else is rejected locally.
        public void SendDirectMessage(long recipientId, string text)
        {
            // Trims first and then cuts to 200 characters. Example: a 250-character message
            // becomes its first 200 characters after any spaces at the ends are removed.
            string trimmed = TrimMessage(text, 200);
            if (trimmed.Length == 0)
            {
                return;
            }

            // Checks only that the recipient is a contact; the online test in CanMessage is not
            // applied here.
            if (!TryGetContact(recipientId, out _))
            {
                Notifications.Show("socialsystem_msg_dm_friends_only");
                return;
            }

            Send(ClientOp.DirectMessage, pkg => { pkg.Write(recipientId); pkg.Write(trimmed); });
        }

        public void SendPartyChat(string text)
        {
            string trimmed = TrimMessage(text, 200);
            if (trimmed.Length == 0)
            {
                return;
            }

            // Don't spend a network round trip asking the server to refuse — answer locally.
            if (!Party.IsInParty)
            {
                Notifications.Show("socialsystem_msg_not_in_party");
                return;
            }

            Send(ClientOp.PartyChat, pkg => pkg.Write(trimmed));
        }

        // -------------------------------------------------------------------- receiving

        public void Handle(ZPackage pkg)
        {
            ServerOp op;
            try
            {
                // A package whose op number cannot be read is dropped without any log entry.
                op = (ServerOp)pkg.ReadInt();
            }
            catch (Exception)
            {
                return;
            }

            try
            {
                // Any exception from a handler is caught here. State the handler changed before it
                // threw stays changed.
                Dispatch(op, pkg);
            }
            catch (Exception ex)
            {
                // A malformed package must never break the session.
                Plugin.Log.LogWarning($"Ignored malformed social event {op}: {ex.Message}");
            }
        }

        private void Dispatch(ServerOp op, ZPackage pkg)
        {
            // Op values that no case matches are ignored.
            switch (op)
            {
                case ServerOp.Notice:
                    OnNotice(pkg);
                    break;
                case ServerOp.FriendRequestReceived:
                    OnFriendRequestReceived(PackageCodec.ReadCharacter(pkg));
                    break;
                case ServerOp.FriendAdded:
                    OnFriendAdded(PackageCodec.ReadCharacter(pkg));
                    break;
                case ServerOp.FriendRemoved:
                    OnFriendRemoved(PackageCodec.ReadCharacter(pkg));
                    break;
                case ServerOp.PresenceUpdate:
                    OnPresenceUpdate(pkg);
                    break;
                case ServerOp.PartyInviteReceived:
                    // Reads must follow the order the server wrote them, so the character comes
                    // before the float.
                    CharacterRef inviter = PackageCodec.ReadCharacter(pkg);
                    PartyInviteReceived?.Invoke(inviter, pkg.ReadSingle());
                    break;
                case ServerOp.PartyState:
                    OnPartyState(pkg);
                    break;
                case ServerOp.PartyPositions:
                    OnPartyPositions(pkg);
                    break;
                case ServerOp.DirectMessageReceived:
                    OnDirectMessage(pkg, outgoing: false);
                    break;
                case ServerOp.DirectMessageSent:
                    OnDirectMessage(pkg, outgoing: true);
                    break;
                case ServerOp.PartyVitals:
                    OnPartyVitals(pkg);
                    break;
                case ServerOp.PartyChatReceived:
                    OnPartyChat(pkg);
                    break;
                case ServerOp.ReadyCheckState:
                    OnReadyCheckState(pkg);
                    break;
                case ServerOp.GuildState:
                case ServerOp.GuildDirectory:
                case ServerOp.GuildInvites:
                case ServerOp.GuildChatReceived:
                case ServerOp.GuildPaymentResult:
                case ServerOp.GuildElection:
                    // Each of these ops is forwarded with the package positioned just after the op
                    // number.
                    Guild.Handle(op, pkg);
                    break;
            }
        }

        private static void OnNotice(ZPackage pkg)
        {
            // The layout is a key, a count, and then that many strings, which are passed as format
            // arguments.
            string key = pkg.ReadString();
            int count = pkg.ReadInt();
            object[] args = new object[count];
            for (int i = 0; i < count; i++)
            {
                args[i] = pkg.ReadString();
            }

            // A guild admin result is free text, not one of our keys, so it is printed by the
            // admin command instead of the toast stack.
            if (key == "socialsystem_msg_guild_admin_result")
            {
                // Falls back to an empty string when the notice has no arguments.
                GuildAdminCommand.Print(args.Length > 0 ? (string)args[0] : string.Empty);
                return;
            }

            Notifications.Show(key, args);
        }

        private void OnFriendRequestReceived(CharacterRef requester)
        {
            // A request from someone already on our list is accepted right away.
            if (Friends.Contains(requester.PlayerId))
            {
                // The accept is sent, and the request is never stored or announced.
                RespondFriendRequest(requester.PlayerId, accept: true);
                return;
            }

            // Stored by id, so the latest copy of a request replaces an older one.
            _friendRequests[requester.PlayerId] = requester;
            FriendRequestReceived?.Invoke(requester);
            RaiseChanged();
        }

        private void OnFriendAdded(CharacterRef friend)
        {
            _friendRequests.Remove(friend.PlayerId);
            // Worked out before AddOrUpdate. A friend who is already known only has their data
            // refreshed, and no FriendAdded event fires.
            bool wasNotFriend = !Friends.Contains(friend.PlayerId);

            Friends.AddOrUpdate(friend);
            SaveFriends();
            // The watch list is sent again so the server starts reporting the new friend's
            // presence.
            SendWatchFriends();

            if (wasNotFriend)
            {
                // Marks the friend so their first online presence does not also fire
                // FriendCameOnline.
                _newFriends.Add(friend.PlayerId);
                FriendAdded?.Invoke(friend);
            }

            RaiseChanged();
        }

        private void OnFriendRemoved(CharacterRef former)
        {
            if (!Friends.Remove(former.PlayerId))
            {
                return;
            }

            SaveFriends();
            SendWatchFriends();
            FriendRemovedBy?.Invoke(former);
            RaiseChanged();
        }

        private void OnPresenceUpdate(ZPackage pkg)
        {
            // Merges a batch into the table. Players not named in the packet keep their earlier
            // entries.
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                PackageCodec.ReadPresence(pkg, out long playerId, out PresenceInfo info);

                bool knewThem = _presence.TryGetValue(playerId, out PresenceInfo previous);
                _presence[playerId] = info;

                // A friend's first presence this session only fills the table, and a friend who was
                // just added is not announced a second time when first seen online.
                bool newFriendOnlineFirst = info.IsOnline && _newFriends.Remove(playerId);
                // Because of short-circuiting, _newFriends is only cleared when the entry is
                // online. Example: a friend stored as offline who now arrives online fires the
                // event; a friend seen for the first time does not.
                if (!newFriendOnlineFirst && knewThem && !previous.IsOnline && info.IsOnline &&
                    Friends.TryGet(playerId, out CharacterRef friend))
                {
                    FriendCameOnline?.Invoke(friend);
                }
            }

            RaiseChanged();
        }

        private void OnReadyCheckState(ZPackage pkg)
        {
            int id = pkg.ReadInt();
            CharacterRef starter = PackageCodec.ReadCharacter(pkg);
            bool open = pkg.ReadBool();
            float timeoutSeconds = pkg.ReadSingle();
            // Each entry is a player id followed by a ReadyState number.
            int count = pkg.ReadInt();
            var states = new Dictionary<long, ReadyState>(count);
            for (int i = 0; i < count; i++)
            {
                long playerId = pkg.ReadLong();
                states[playerId] = (ReadyState)pkg.ReadInt();
            }

            // Compared before the snapshot is replaced, so a state that repeats the same id counts
            // as an update.
            bool isNew = id != ReadyCheck.Id;
            ReadyCheck = new ReadyCheckSnapshot(id, starter.PlayerId, open, states);
            // If the local player is not listed, localState keeps the enum's default value.
            states.TryGetValue(LocalPlayerId, out ReadyState localState);
            if (!open)
            {
                // Counted from when the closing state arrives. A repeated closing state pushes the
                // end of the window back again.
                _readyCheckVisibleUntil = Time.unscaledTime + ReadyCheckResultSeconds;
                ReadyCheckAnswerObsolete?.Invoke(id);
            }
            else if (isNew)
            {
                ReadyCheckStarted?.Invoke(ReadyCheck, starter, timeoutSeconds);
            }
            else if (localState != ReadyState.Pending)
            {
                // The local player has answered, so the prompt is no longer needed.
                ReadyCheckAnswerObsolete?.Invoke(id);
            }

            RaiseChanged();
        }

        private void OnPartyState(ZPackage pkg)
        {
            int id = pkg.ReadInt();
            // The layout is the party id, the leader id, a count, and then one entry per member.
            long leaderId = pkg.ReadLong();
            int count = pkg.ReadInt();

            var members = new List<PartyMemberInfo>(count);
            for (int i = 0; i < count; i++)
            {
                CharacterRef member = PackageCodec.ReadCharacter(pkg);
                long sessionId = pkg.ReadLong();
                bool isOnline = pkg.ReadBool();
                // The remaining seconds are anchored to this client's own clock.
                float reservedSeconds = pkg.ReadSingle();
                members.Add(new PartyMemberInfo(
                    member, sessionId, isOnline, isOnline ? 0f : Time.unscaledTime + reservedSeconds));
            }

            // A different party id means the vitals and the ready check belong to another party,
            // so both are dropped and any open prompt is dismissed.
            if (id != Party.PartyId)
            {
                _partyVitals.Clear();
                if (ReadyCheck.Id != 0)
                {
                    ReadyCheckAnswerObsolete?.Invoke(ReadyCheck.Id);
                }
                ReadyCheck = ReadyCheckSnapshot.None;
            }

            // With id 0 the leader and member data just read are thrown away.
            Party = id == 0 ? PartySnapshot.None : new PartySnapshot(id, leaderId, members);
            // The ZDO is published again on every party state, even when the id did not change.
            PartyZdo.Publish(Player.m_localPlayer, Party.PartyId);
            // Covers members who left while the party id stayed the same, which the id check above
            // does not catch.
            RemoveVitalsOfFormerMembers();
            // The party just changed around us — any old position no longer maps onto the right
            // member, so the next positions packet re-anchors the whole table from scratch.
            _partyPositions.Clear();
            RaiseChanged();
        }

        private void OnPartyPositions(ZPackage pkg)
        {
            // Replaced wholesale: a member who left has no position any more, so anything left over
            // from before would render a marker for someone who is no longer in the party at all.
            _partyPositions.Clear();
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                // Keys are session ids, which TryGetPartyPosition matches against PartyMemberInfo.
                long sessionId = pkg.ReadLong();
                _partyPositions[sessionId] = pkg.ReadVector3();
            }
        }

        private void OnPartyVitals(ZPackage pkg)
        {
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                long memberId = pkg.ReadLong();
                MemberVitals vitals = PackageCodec.ReadVitals(pkg);
                // Vitals for anyone not in the current party are read and then dropped, which
                // keeps the package position correct.
                if (Party.Contains(memberId))
                {
                    _partyVitals[memberId] = vitals.Sanitized();
                }
            }
        }

        private void OnPartyChat(ZPackage pkg)
        {
            CharacterRef author = PackageCodec.ReadCharacter(pkg);
            string text = pkg.ReadString();
            // The local player's own lines skip the filter, and the flag is passed on to
            // listeners.
            bool own = author.PlayerId == LocalPlayerId;
            if (!own)
            {
                text = FilterUserText(text, author.PlayerId);
            }
            PartyChatReceived?.Invoke(author, text, own);
        }

        private void OnDirectMessage(ZPackage pkg, bool outgoing)
        {
            CharacterRef other = PackageCodec.ReadCharacter(pkg);
            string text = pkg.ReadString();
            // Incoming text is another player's and gets filtered.
            if (!outgoing)
            {
                text = FilterUserText(text, other.PlayerId);
            }

            // `other` is always the conversation's other party, whichever way it travelled.
            Messages.Add(other, outgoing, text);
            DirectMessageAdded?.Invoke(other, text, outgoing);
            RaiseChanged();
        }

        // Valheim's own filter for user-generated text.
        internal static string FilterUserText(string text, long authorId)
        {
            return CensorShittyWords.FilterUGC(text, UGCType.Text, authorId);
        }

        // Drops the vitals of anyone who is no longer in the party.
        private void RemoveVitalsOfFormerMembers()
        {
            // Uses two passes because a dictionary cannot be changed while its Keys are being
            // enumerated. The reused list saves an allocation on each call.
            _formerMembers.Clear();
            foreach (long key in _partyVitals.Keys)
            {
                if (!Party.Contains(key))
                {
                    _formerMembers.Add(key);
                }
            }

            foreach (long key in _formerMembers)
            {
                _partyVitals.Remove(key);
            }
        }

        private void SendWatchFriends()
        {
            Send(ClientOp.WatchFriends, pkg =>
            {
                // The count is written first and then one id per friend, so Count must equal the
                // number of entries in All.
                pkg.Write(Friends.Count);
                foreach (CharacterRef friend in Friends.All)
                {
                    pkg.Write(friend.PlayerId);
                }
            });
        }

        private void SaveFriends() => FriendStorage.Save(Player.m_localPlayer, Friends);

        private static bool TryGetTargetName(string name, out string trimmed)
        {
            // A null name is treated as empty, so it gets the enter-name notification.
            trimmed = (name ?? string.Empty).Trim();
            if (trimmed.Length == 0)
            {
                Notifications.Show("socialsystem_msg_enter_name");
                return false;
            }

            // Compares case-insensitively. When there is no Game instance the local name is empty,
            // and an empty target was already rejected above.
            if (string.Equals(LocalPlayerName, trimmed, StringComparison.OrdinalIgnoreCase))
            {
                Notifications.Show("socialsystem_msg_cannot_target_self");
                return false;
            }

            return true;
        }

        internal static string TrimMessage(string text, int maxLength)
        {
            string trimmed = (text ?? string.Empty).Trim();
            // Cuts at a character count. Example: maxLength 200 keeps characters 0 to 199.
            return trimmed.Length > maxLength ? trimmed.Substring(0, maxLength) : trimmed;
        }

        // -------------------------------------------------------------------- transport

        private static void Send(ClientOp op, Action<ZPackage> write = null)
        {
            ZPackage pkg = new ZPackage();
            // The op number is always written first, since the receiving side reads it before any
            // payload.
            pkg.Write((int)op);
            // The writer runs synchronously on this package, and a null writer sends the op alone.
            write?.Invoke(pkg);
            SocialRpc.SendToServer(pkg);
        }

        /// <summary>
        /// Does nothing when nothing is subscribed.
        /// </summary>
        private void RaiseChanged() => Changed?.Invoke();
    }
}
