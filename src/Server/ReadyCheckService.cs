/*
 * Runs at most one ready check per party, keyed by the Party object in _checks, and keeps each
 * party's cooldown end time in _cooldowns. Start, Respond and RemoveMember each change a check and
 * pass it to UpdateOrFinish. That method either broadcasts the still-active state to the party or
 * finishes the check. ExpireDue finishes checks whose deadline has passed, so the caller must
 * invoke it repeatedly. Finish removes the check, starts the cooldown, broadcasts the final state
 * and posts one party notice. All times are Unity's Time.time in seconds.
 */
using System;
using System.Collections.Generic;
using SocialSystem.Core;
using SocialSystem.Networking;
using UnityEngine;

namespace SocialSystem.Server;

/// <summary>
/// Party ready checks: the leader starts one, connected members answer, and it finishes once everyone
/// has answered or the time runs out, followed by a short cooldown.
/// </summary>
internal sealed class ReadyCheckService
{
    private const float CheckSeconds = 120f;
    private const float CooldownSeconds = 10f;

    private readonly SessionRegistry _sessions;
    private readonly ServerMessenger _messenger;
    private readonly Dictionary<Party, ReadyCheck> _checks = new();
    private readonly Dictionary<Party, float> _cooldowns = new();
    private readonly List<Party> _dueBuffer = new();
    private int _nextId = 1;

    public ReadyCheckService(SessionRegistry sessions, ServerMessenger messenger)
    {
        _sessions = sessions;
        _messenger = messenger;
    }

    public void Start(ServerSession session, Party party)
    {
        var initiatorId = session.PlayerId;
        if (party == null)
        {
            _messenger.Notice(session, "socialsystem_msg_not_in_party");
            return;
        }
        if (!party.IsLeader(initiatorId))
        {
            _messenger.Notice(session, "socialsystem_msg_only_leader");
            return;
        }
        if (_checks.ContainsKey(party))
        {
            _messenger.Notice(session, "socialsystem_msg_ready_check_running");
            return;
        }
        // The cooldown only blocks while Time.time is before the stored end, and a stale entry is
        // simply ignored. For example, a check finished at 50 stores 60, so a Start at 55 is
        // refused and a Start at 60 is allowed.
        if (_cooldowns.TryGetValue(party, out var cooldownEnd) && Time.time < cooldownEnd)
        {
            _messenger.Notice(session, "socialsystem_msg_ready_check_cooldown");
            return;
        }

        // Ids increase from 1, so Respond can reject an answer that carries an older check's id. A
        // check started at time 30 gets a deadline of 150.
        var check = new ReadyCheck(_nextId++, initiatorId, Time.time + CheckSeconds);
        foreach (var member in party.Members)
        {
            // Only members connected at this moment get a state, so members who are offline are
            // never waited on. The initiator counts as Ready at once.
            if (_sessions.IsConnected(member.PlayerId))
                check.Add(member.PlayerId, member.PlayerId == initiatorId ? ReadyState.Ready : ReadyState.Pending);
        }
        _checks[party] = check;
        // This is called immediately, so a check that is already complete when it is created
        // finishes without ever being broadcast as active.
        UpdateOrFinish(party, check);
    }

    public void Respond(ServerSession session, Party party, int checkId, bool ready)
    {
        // The answer is dropped when there is no party, no running check, a different check id, or
        // when Answer returns false.
        if (party != null && _checks.TryGetValue(party, out var check) && check.Id == checkId && check.Answer(session.PlayerId, ready))
            UpdateOrFinish(party, check);
    }

    /// <summary>A member left the party; the check may now be complete.</summary>
    public void RemoveMember(Party party, long playerId)
    {
        if (_checks.TryGetValue(party, out var check) && check.Remove(playerId))
            UpdateOrFinish(party, check);
    }

    /// <summary>Finishes every check whose deadline has passed; allocation-free while no check is running.</summary>
    public void ExpireDue()
    {
        if (_checks.Count == 0)
            return;

        // Due parties are collected first because Finish removes entries from _checks, and a
        // Dictionary cannot be modified while it is being enumerated.
        _dueBuffer.Clear();
        foreach (var pair in _checks)
        {
            if (Time.time >= pair.Value.Deadline)
                _dueBuffer.Add(pair.Key);
        }
        foreach (var party in _dueBuffer)
            Finish(party, _checks[party]);
    }

    /// <summary>
    /// Drops both the running check and the cooldown without sending any broadcast or notice.
    /// </summary>
    public void Forget(Party party)
    {
        _checks.Remove(party);
        _cooldowns.Remove(party);
    }

    public void Clear()
    {
        _checks.Clear();
        _cooldowns.Clear();
    }

    private void UpdateOrFinish(Party party, ReadyCheck check)
    {
        if (check.IsComplete)
            Finish(party, check);
        else
            Broadcast(party, check, true);
    }

    private void Finish(Party party, ReadyCheck check)
    {
        // ExpirePending runs before the final broadcast and before the not-ready list is built, so
        // both reflect its result.
        check.ExpirePending();
        _checks.Remove(party);
        // The cooldown is counted from when the check finishes, not from when it started.
        _cooldowns[party] = Time.time + CooldownSeconds;
        Broadcast(party, check, false);

        var notReady = new List<string>();
        foreach (var pair in check.States)
        {
            // Any state other than Ready counts as not ready. Players who are no longer party
            // members are left out of the names.
            if (pair.Value != ReadyState.Ready && party.TryGetMember(pair.Key, out var member))
                notReady.Add(member.Name);
        }
        if (notReady.Count == 0)
            _messenger.NoticeParty(party, "socialsystem_msg_ready_check_all_ready");
        else
            _messenger.NoticeParty(party, "socialsystem_msg_ready_check_not_ready", string.Join(", ", notReady));
    }

    private void Broadcast(Party party, ReadyCheck check, bool active)
    {
        party.TryGetMember(check.InitiatorId, out var initiator);

        // The frame layout is the op code, check id, initiator, active flag, seconds remaining,
        // entry count, and then one player id and int state per entry.
        var pkg = ServerMessenger.NewPackage(ServerOp.ReadyCheckState);
        pkg.Write(check.Id);
        PackageCodec.WriteCharacter(pkg, initiator);
        pkg.Write(active);
        // Clamped at zero, so a deadline of 150 read at time 155 is sent as 0.
        pkg.Write(Mathf.Max(0f, check.Deadline - Time.time));
        pkg.Write(check.States.Count);
        foreach (var pair in check.States)
        {
            pkg.Write(pair.Key);
            pkg.Write((int)pair.Value);
        }
        _messenger.SendToParty(party, pkg);
    }
}
