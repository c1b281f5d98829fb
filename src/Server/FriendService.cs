/*
 * Runs the server side of friend requests and friend presence. Requests are kept as
 * requester-target pairs. A request that meets a reverse one, or an accepted response, becomes
 * FriendAdded messages to both players. Each session's watch list decides whose presence it
 * receives. When a watch list changes, the old list is compared with the new one: newly watched
 * mutual friends learn the sender's presence, and dropped players who can no longer see it are
 * told it is offline.
 */
using System.Collections.Generic;
using SocialSystem.Core;
using SocialSystem.Networking;

namespace SocialSystem.Server
{
    // Mutual friendships, friend requests, and presence subscriptions.
    internal sealed class FriendService
    {
        // A WatchFriends message can claim any number of ids; only this many are taken.
        private const int MaxWatchedFriends = 500;

        private readonly SessionRegistry _sessions;
        private readonly ServerMessenger _messenger;
        private readonly PresenceService _presence;

        // requesterId -> targetId. Requests live in memory only, so a server restart forgets them.
        private readonly HashSet<(long requester, long target)> _requests = new HashSet<(long, long)>();

        // Reused for every watch update, so recalculating presence allocates nothing per click.
        private readonly HashSet<long> _previouslyWatched = new HashSet<long>();

        public FriendService(SessionRegistry sessions, ServerMessenger messenger, PresenceService presence)
        {
            _sessions = sessions;
            _messenger = messenger;
            _presence = presence;
        }

        public void OnWatchFriends(ServerSession session, ZPackage pkg)
        {
            // Snapshot of the old watch list, taken before the session's list is replaced, so
            // additions and removals can be found further down.
            _previouslyWatched.Clear();
            _previouslyWatched.UnionWith(session.WatchedFriends);

            // The list is emptied before reading. Ids beyond the 500th are left unread in the
            // package, and a zero or negative count leaves the watch list empty.
            int count = pkg.ReadInt();
            session.WatchedFriends.Clear();
            for (int i = 0; i < count && i < MaxWatchedFriends; i++)
                session.WatchedFriends.Add(pkg.ReadLong());

            long viewerId = session.PlayerId;
            _messenger.Send(session, ServerOp.PresenceUpdate, reply =>
            {
                reply.Write(session.WatchedFriends.Count);
                foreach (long friendId in session.WatchedFriends)
                {
                    // A friend counts as online only if it has a session and the presence service
                    // lets this watcher see it. Otherwise Offline is written for that id.
                    bool onlineAndVisible = _sessions.TryGetByPlayer(friendId, out ServerSession friend) && _presence.CanSee(session, friend);
                    PackageCodec.WritePresence(reply, friendId, onlineAndVisible ? _presence.VisiblePresence(friend) : PresenceInfo.Offline);
                }
            });

            // Mutual friends the sender just started watching are told its presence.
            PresenceInfo myPresence = _presence.VisiblePresence(session);
            foreach (long friendId in session.WatchedFriends)
            {
                // Friends that were already watched before this update are skipped; only additions
                // are notified.
                if (_previouslyWatched.Contains(friendId))
                    continue;
                if (_sessions.TryGetByPlayer(friendId, out ServerSession friend) && session.IsMutualFriendOf(friend))
                    _presence.Send(friend, viewerId, myPresence);
            }

            // Anybody the sender stopped watching who still watches the sender but can no longer see it is
            // told the sender is offline.
            foreach (long removedFriendId in _previouslyWatched)
            {
                // Only ids that left the list are handled here.
                if (session.WatchedFriends.Contains(removedFriendId))
                    continue;
                // Example: A drops B from its list while B still watches A. If CanSee(B, A) is now
                // false, B is sent Offline for A. If B can still see A, nothing is sent.
                if (_sessions.TryGetByPlayer(removedFriendId, out ServerSession removedFriend)
                    && removedFriend.WatchedFriends.Contains(viewerId) && !_presence.CanSee(removedFriend, session))
                    _presence.Send(removedFriend, viewerId, PresenceInfo.Offline);
            }
        }

        public void OnRequest(ServerSession requester, ServerSession target)
        {
            long requesterId = requester.PlayerId;
            long targetId = target.PlayerId;
            // Both ids come from the sessions, so a player asking itself is stopped before any
            // request is stored.
            if (requesterId == targetId)
            {
                _messenger.Notice(requester, "socialsystem_msg_cannot_target_self");
                return;
            }

            // They had already invited the requester, which is as good as them asking it themselves.
            if (_requests.Remove((targetId, requesterId)))
            {
                MakeFriends(requester, target);
                return;
            }

            // Add returns false for a repeated request, so the target is told only once. The
            // requester still gets the sent notice every time.
            if (_requests.Add((requesterId, targetId)))
                _messenger.Send(target, ServerOp.FriendRequestReceived, pkg => PackageCodec.WriteCharacter(pkg, requester.Character));
            _messenger.Notice(requester, "socialsystem_msg_friend_request_sent", target.Character.Name);
        }

        public void OnRespond(ServerSession responder, long requesterId, bool accept)
        {
            // The stored request is removed even when the requester has gone offline. The
            // responder then sees the expired notice, and any later answer finds nothing.
            if (!_requests.Remove((requesterId, responder.PlayerId)) || !_sessions.TryGetByPlayer(requesterId, out ServerSession requester))
            {
                _messenger.Notice(responder, "socialsystem_msg_friend_request_expired");
                return;
            }

            if (accept)
                MakeFriends(requester, responder);
            else
                _messenger.Notice(requester, "socialsystem_msg_friend_request_declined", responder.Character.Name);
        }

        public void OnRemove(ServerSession remover, long friendId)
        {
            // Only an online friend is told; for an offline one this method sends nothing.
            if (_sessions.TryGetByPlayer(friendId, out ServerSession friend))
                _messenger.Send(friend, ServerOp.FriendRemoved, pkg => PackageCodec.WriteCharacter(pkg, remover.Character));
        }

        /// <summary>
        /// Drops every request the player made or received, in either direction.
        /// </summary>
        public void ForgetRequestsOf(long playerId) => _requests.RemoveWhere(r => r.requester == playerId || r.target == playerId);

        public void Clear() => _requests.Clear();

        /// <summary>
        /// Sends FriendAdded to each side, carrying the other player's character.
        /// </summary>
        private void MakeFriends(ServerSession a, ServerSession b)
        {
            _messenger.Send(a, ServerOp.FriendAdded, pkg => PackageCodec.WriteCharacter(pkg, b.Character));
            _messenger.Send(b, ServerOp.FriendAdded, pkg => PackageCodec.WriteCharacter(pkg, a.Character));
        }
    }
}
