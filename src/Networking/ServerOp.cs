namespace SocialSystem.Networking
{
    /// <summary>Events the server sends to a client; the package starts with the number.</summary>
    public enum ServerOp
    {
        Notice,
        FriendRequestReceived,
        FriendAdded,
        FriendRemoved,
        PresenceUpdate,
        PartyInviteReceived,
        PartyState,
        PartyPositions,
        DirectMessageReceived,
        DirectMessageSent,
        PartyVitals,
        PartyChatReceived,
        ReadyCheckState,
        GuildState,
        GuildDirectory,
        GuildInvites,
        GuildChatReceived,
        GuildPaymentResult,
        GuildElection
    }
}
