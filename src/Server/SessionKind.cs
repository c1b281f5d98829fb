namespace SocialSystem.Server
{
    /// <summary>Remote: a peer over RPC; Local: the host's own player; Virtual: a test character.</summary>
    public enum SessionKind
    {
        Remote,
        Local,
        Virtual
    }
}
