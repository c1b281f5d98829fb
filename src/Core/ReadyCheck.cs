/*
 * Tracks one ready check among players. Each added player gets a state, can answer once while
 * Pending, and any still pending can be forced to NotReady by ExpirePending. ReadyCheckSnapshot is
 * a read-only view over a given states dictionary, plus the id, initiator and whether the check is
 * active.
 */
using System.Collections.Generic;

namespace SocialSystem.Core;

public sealed class ReadyCheck
{
    private readonly Dictionary<long, ReadyState> _states = new Dictionary<long, ReadyState>();
    /// <summary>
    /// Reused by ExpirePending so each call does not allocate a new list.
    /// </summary>
    private readonly List<long> _keyBuffer = new List<long>();

    public ReadyCheck(int id, long initiatorId, float deadline)
    {
        Id = id;
        InitiatorId = initiatorId;
        Deadline = deadline;
    }

    public int Id { get; }

    public long InitiatorId { get; }

    public float Deadline { get; }

    public IReadOnlyDictionary<long, ReadyState> States => _states;

    /// <summary>
    /// True when no one is Pending, including when nobody has been added.
    /// </summary>
    public bool IsComplete
    {
        get
        {
            foreach (ReadyState state in _states.Values)
            {
                if (state == ReadyState.Pending)
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Overwrites any existing state, so adding a player again resets them.
    /// </summary>
    public void Add(long playerId, ReadyState state) => _states[playerId] = state;

    public bool Remove(long playerId) => _states.Remove(playerId);

    public bool Answer(long playerId, bool ready)
    {
        // Players not in the check, or who already answered, are refused, so an answer cannot be
        // changed.
        if (!_states.TryGetValue(playerId, out ReadyState current) || current != ReadyState.Pending)
        {
            return false;
        }
        _states[playerId] = ready ? ReadyState.Ready : ReadyState.NotReady;
        return true;
    }

    public void ExpirePending()
    {
        _keyBuffer.Clear();
        // Keys are collected first so the dictionary is not written to while it is being
        // enumerated.
        foreach (KeyValuePair<long, ReadyState> pair in _states)
        {
            if (pair.Value == ReadyState.Pending)
            {
                _keyBuffer.Add(pair.Key);
            }
        }
        foreach (long key in _keyBuffer)
        {
            _states[key] = ReadyState.NotReady;
        }
    }
}

public sealed class ReadyCheckSnapshot
{
    private readonly Dictionary<long, ReadyState> _states;

    public ReadyCheckSnapshot(int id, long initiatorId, bool isActive, Dictionary<long, ReadyState> states)
    {
        Id = id;
        InitiatorId = initiatorId;
        IsActive = isActive;
        _states = states;
    }

    /// <summary>
    /// Shared empty value: id 0, inactive, no states.
    /// </summary>
    public static readonly ReadyCheckSnapshot None = new ReadyCheckSnapshot(0, 0, false, new Dictionary<long, ReadyState>());

    public int Id { get; }

    public long InitiatorId { get; }

    public bool IsActive { get; }

    /// <summary>
    /// False for any player not in the snapshot.
    /// </summary>
    public bool TryGetState(long playerId, out ReadyState state) => _states.TryGetValue(playerId, out state);
}
