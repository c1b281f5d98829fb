#nullable enable
namespace SocialSystem.Core;

/// <summary>
/// One roster row: who the member is, whether they are in session, and any seat held for them.
/// </summary>
public readonly struct PartyMemberInfo
{
    public readonly CharacterRef Character;
    /// <summary>0 when the member is away and no longer counted as joined.</summary>
    public readonly long SessionId;
    /// <summary>
    /// IsConnected is a separate field from SessionId.
    /// </summary>
    public readonly bool IsConnected;
    /// <summary>Non-zero while an invite holds this character's seat — shown on the roster.</summary>
    public readonly float ReservedUntil;

    public PartyMemberInfo(CharacterRef character, long sessionId, bool isConnected, float reservedUntil)
    {
        this.Character = character;
        this.SessionId = sessionId;
        this.IsConnected = isConnected;
        this.ReservedUntil = reservedUntil;
    }
}
