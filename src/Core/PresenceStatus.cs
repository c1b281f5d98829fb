namespace SocialSystem.Core
{
    /// <summary>A player's presence; the wire and the character data store the number.</summary>
    public enum PresenceStatus
    {
        Offline = 0,
        Online = 1,
        Away = 2,
        Invisible = 3
    }
}
