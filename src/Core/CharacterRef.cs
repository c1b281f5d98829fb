#nullable enable
using System;

namespace SocialSystem.Core;

/// <summary>
/// A character as seen from the book. <see cref="PlayerId"/> is the durable identity the service
/// keys everything on; names travel only so the book can be read without resolving ids.
/// Equality is by id, because two people under one name are still two people.
/// </summary>
public readonly struct CharacterRef : IEquatable<CharacterRef>
{
    public readonly long PlayerId;
    public readonly string Name;

    public CharacterRef(long playerId, string name)
    {
        this.PlayerId = playerId;
        // Name is never null after construction.
        this.Name = name ?? string.Empty;
    }

    /// <summary>
    /// Id 0 means no character. FriendList refuses it both when adding and when reading back.
    /// </summary>
    public bool IsValid => PlayerId != 0;

    public bool Equals(CharacterRef other) => PlayerId == other.PlayerId;
    public override bool Equals(object? obj) => obj is CharacterRef r && Equals(r);
    /// <summary>
    /// Hashed by id alone to agree with Equals.
    /// </summary>
    public override int GetHashCode() => PlayerId.GetHashCode();
    public override string ToString() => $"{Name} ({PlayerId})";
}
