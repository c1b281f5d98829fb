/*
 * Sends each party's connected members the positions and vitals of their party's members who are
 * not invisible. Both sync methods walk PartyService.Parties and refill the shared _members list
 * for each party, so one party's work must finish before the next starts. Positions go out whole
 * on every call; vitals go out only for members whose reading changed or whose VitalsDirty flag
 * was set by PartyService, and a member's own vitals are not sent back to them.
 */
using System.Collections.Generic;
using SocialSystem.Core;
using SocialSystem.Networking;

namespace SocialSystem.Server
{
    /// <summary>
    /// Server-side party sync: positions on every call, vitals when they change.
    /// </summary>
    internal sealed class PartySyncService
    {
        private readonly SessionRegistry _sessions;
        private readonly ServerMessenger _messenger;
        private readonly PartyService _parties;
        /// <summary>
        /// Connected members of the party being processed; refilled for each party.
        /// </summary>
        private readonly List<ServerSession> _members = new List<ServerSession>();
        private readonly List<(ServerSession Session, MemberVitals Vitals)> _changedVitals = new List<(ServerSession, MemberVitals)>();

        public PartySyncService(SessionRegistry sessions, ServerMessenger messenger, PartyService parties)
        {
            _sessions = sessions;
            _messenger = messenger;
            _parties = parties;
        }

        /// <summary>
        /// One packet per party goes to every connected member, invisible ones included, and lists
        /// each visible member's position, the recipient's own among them.
        /// </summary>
        public void SyncPositions()
        {
            IReadOnlyList<Party> parties = _parties.Parties;
            for (int i = 0; i < parties.Count; i++)
            {
                CollectConnectedMembers(parties[i]);

                // Counted before the loop, so the count written matches the entries that follow.
                int forwarded = 0;
                foreach (ServerSession session in _members)
                {
                    if (session.Status != PresenceStatus.Invisible)
                    {
                        forwarded++;
                    }
                }

                ZPackage packet = ServerMessenger.NewPackage(ServerOp.PartyPositions);
                packet.Write(forwarded);

                foreach (ServerSession session in _members)
                {
                    if (session.Status == PresenceStatus.Invisible)
                    {
                        continue;
                    }

                    packet.Write(session.SessionId);
                    packet.Write(session.GetPosition());
                }

                // Invisible members still receive the others' positions; only their own entry is
                // left out.
                foreach (ServerSession session in _members)
                {
                    _messenger.Send(session, packet);
                }
            }
        }

        /// <summary>
        /// CollectChangedVitals marks readings as published as it goes, so each change is reported
        /// once even if no member ends up receiving it.
        /// </summary>
        public void SyncVitals()
        {
            IReadOnlyList<Party> parties = _parties.Parties;
            for (int partyIndex = 0; partyIndex < parties.Count; partyIndex++)
            {
                CollectConnectedMembers(parties[partyIndex]);
                CollectChangedVitals();
                if (_changedVitals.Count == 0)
                {
                    continue;
                }

                foreach (ServerSession session in _members)
                {
                    SendChangedVitals(session);
                }
            }
        }

        private void CollectConnectedMembers(Party party)
        {
            _members.Clear();
            foreach (CharacterRef member in party.Members)
            {
                if (_sessions.TryGetByPlayer(member.PlayerId, out ServerSession session))
                {
                    _members.Add(session);
                }
            }
        }

        private void CollectChangedVitals()
        {
            _changedVitals.Clear();
            foreach (ServerSession session in _members)
            {
                // Invisible members, and members whose vitals cannot be read, are skipped and
                // their published reading is left as it was.
                if (session.Status == PresenceStatus.Invisible
                    || session.ReadVitals() is not MemberVitals vitals)
                {
                    continue;
                }

                // A reading is sent when the member is flagged dirty, when nothing was published
                // yet, or when LooksLike finds it differs from the last one sent.
                if (!session.VitalsDirty
                    && session.PublishedVitals is MemberVitals published
                    && vitals.LooksLike(published))
                {
                    continue;
                }

                _changedVitals.Add((session, vitals));
                session.PublishedVitals = vitals;
                session.VitalsDirty = false;
            }
        }

        /// <summary>
        /// The count is taken first so it matches the entries written; a recipient whose only
        /// change is their own gets no packet.
        /// </summary>
        private void SendChangedVitals(ServerSession recipient)
        {
            int count = 0;
            foreach ((ServerSession session, _) in _changedVitals)
            {
                if (session != recipient)
                {
                    count++;
                }
            }

            if (count == 0)
            {
                return;
            }

            _messenger.Send(recipient, ServerOp.PartyVitals, pkg =>
            {
                pkg.Write(count);
                foreach ((ServerSession session, MemberVitals vitals) in _changedVitals)
                {
                    if (session == recipient)
                    {
                        continue;
                    }

                    pkg.Write(session.PlayerId);
                    PackageCodec.WriteVitals(pkg, vitals);
                }
            });
        }
    }
}
