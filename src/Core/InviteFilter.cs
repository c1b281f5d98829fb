namespace SocialSystem.Core
{
    /// <summary>Whose party invites a player accepts.</summary>
    public enum InviteFilter
    {
        Everyone = 0,
        Friends = 1,
        Nobody = 2
    }
}
