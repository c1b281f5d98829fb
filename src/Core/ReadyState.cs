namespace SocialSystem.Core
{
    /// <summary>A member's answer to a ready check.</summary>
    public enum ReadyState
    {
        Pending = 0,
        Ready = 1,
        NotReady = 2
    }
}
