/*
 * Subscribes handlers to the social client's events and turns each one into feedback for the
 * player. Friend changes become short notifications. Party invites, guild invites and ready checks
 * become queued accept/decline prompts. Party, direct and guild messages, along with guild news,
 * become chat-log lines. Each prompt gets a string key built from the guild id, the inviter's
 * player id or the check id. A later withdrawal or obsolete-answer event rebuilds the same key to
 * cancel the matching prompt.
 */
using SocialSystem.Client;
using SocialSystem.Core;
using SocialSystem.Core.Guilds;
using SocialSystem.Localization;

namespace SocialSystem.UI;

/// <summary>Routes social events into toasts, invites and ready checks into the shared popup queue and chat into the chat window.</summary>
internal static class SocialFeedback
{
    /// <summary>How long a guild invite popup stays open.</summary>
    private const float GuildInvitePromptSeconds = 120f;

    /// <summary>
    /// Reads SocialClient.Instance once, when Register runs, and attaches every handler to that
    /// instance and its Guild.
    /// </summary>
    public static void Register()
    {
        var client = SocialClient.Instance;
        client.FriendRequestReceived += requester => Notifications.Show("socialsystem_msg_friend_request_received", requester.Name);
        client.FriendAdded += friend => Notifications.Show("socialsystem_msg_friend_added", friend.Name);
        client.FriendRemovedBy += former => Notifications.Show("socialsystem_msg_friend_removed_by", former.Name);
        client.FriendCameOnline += friend => Notifications.Show("socialsystem_msg_friend_online", friend.Name);

        client.PartyInviteReceived += OnPartyInviteReceived;
        client.ReadyCheckStarted += OnReadyCheckStarted;
        // Rebuilds the "ready:" key used in OnReadyCheckStarted, so a ready-check answer that is
        // no longer needed removes that prompt.
        client.ReadyCheckAnswerObsolete += checkId => SocialPrompts.Cancel(ReadyCheckPromptKey(checkId));
        client.PartyChatReceived += (sender, text, own) => ChatLog.AppendPartyMessage(sender.Name, text, own);

        client.DirectMessageAdded += (partner, text, outgoing) => ChatLog.AppendDirectMessage(partner.Name, text, outgoing);

        client.Guild.InviteReceived += OnGuildInviteReceived;
        // Cancels through the same "guild-invite:" key that OnGuildInviteReceived enqueued with,
        // so a withdrawn invite closes its popup.
        client.Guild.InviteWithdrawn += guildId => SocialPrompts.Cancel(GuildInvitePromptKey(guildId));
        client.Guild.ChatReceived += (sender, text, own) => ChatLog.AppendGuildMessage(sender.Name, text, own);
        client.Guild.MessageOnLogin += ChatLog.AppendGuildBoard;
        client.Guild.LevelReached += OnGuildLevelReached;
        client.Guild.ElectionStarted += () => ChatLog.AppendGuildNews(SocialLocalization.T("socialsystem_chat_guild_election_started"));
        client.Guild.VotingStarted += () => ChatLog.AppendGuildNews(SocialLocalization.T("socialsystem_chat_guild_election_voting"));
        // The elected name is escaped so any markup in it shows as literal text in the chat log.
        client.Guild.ElectionEnded += jarl => ChatLog.AppendGuildNews(SocialLocalization.Format("socialsystem_chat_guild_election_ended", RichText.Escape(jarl)));
        client.Guild.ElectionRunningOnLogin += election => ChatLog.AppendGuildNews(SocialLocalization.Format("socialsystem_chat_guild_election_running", GuildDisplay.ElectionStatus(election)));
    }

    /// <summary>A crossed <paramref name="level"/> lands in the board at once; only real milestones earn the banner and the fanfare.</summary>
    private static void OnGuildLevelReached(int level, bool milestone)
    {
        ChatLog.AppendGuildLevel(level);
        // Every crossed level is logged to the board, but only a milestone goes on to the banner
        // and the sound.
        if (!milestone)
        {
            return;
        }

        // Reads the guild name at the moment the event fires, from the client's current guild, and
        // passes it through GuildDisplay.UserText before showing it.
        string guild = GuildDisplay.UserText(SocialClient.Instance.Guild.Guild.Name);
        MilestoneBanner.Show(SocialIcons.GuildCrown, SocialLocalization.Format("socialsystem_msg_guild_milestone", level), guild);
        LevelUpSound.Play();
    }

    private static void OnGuildInviteReceived(GuildInviteView invite)
    {
        // The guild name passes through the client's user-text filter once, and that result is
        // used in both the notification and the popup text.
        string guild = SocialClient.FilterUserText(invite.GuildName, 0L);
        Notifications.Show("socialsystem_msg_guild_invite_received", invite.Inviter.Name, guild);
        // The decline callback is null, so only accepting calls Respond. The prompt stays open for
        // GuildInvitePromptSeconds, which is 120 seconds.
        SocialPrompts.Enqueue(new Prompt(
            GuildInvitePromptKey(invite.GuildId),
            SocialLocalization.T("socialsystem_popup_guild_invite_title"),
            SocialLocalization.Format("socialsystem_popup_guild_invite_text", invite.Inviter.Name, guild),
            () => SocialClient.Instance.Guild.Respond(invite.GuildId, true),
            null,
            GuildInvitePromptSeconds));
    }

    private static string GuildInvitePromptKey(int guildId) => "guild-invite:" + guildId;

    private static void OnPartyInviteReceived(CharacterRef inviter, float timeoutSeconds)
    {
        Notifications.Show("socialsystem_msg_party_invite_received", inviter.Name);
        var client = SocialClient.Instance;
        // The key is "invite:" plus the inviter's player id. Both buttons answer the invite, and
        // the timeout comes from the event rather than a constant.
        var prompt = new Prompt(
            "invite:" + inviter.PlayerId,
            SocialLocalization.T("socialsystem_popup_party_invite_title"),
            SocialLocalization.Format("socialsystem_popup_party_invite_text", inviter.Name),
            () => client.RespondPartyInvite(inviter.PlayerId, true),
            () => client.RespondPartyInvite(inviter.PlayerId, false),
            timeoutSeconds);
        SocialPrompts.Enqueue(prompt);
    }

    private static void OnReadyCheckStarted(ReadyCheckSnapshot check, CharacterRef initiator, float secondsLeft)
    {
        long local = SocialClient.LocalPlayerId;
        // Everyone except the initiator gets the started notification, even when no prompt
        // follows.
        if (initiator.PlayerId != local)
        {
            Notifications.Show("socialsystem_msg_ready_check_started", initiator.Name);
        }

        // The initiator is already Ready and a check you've answered no longer needs your ack.
        if (!check.TryGetState(local, out var state) || state != ReadyState.Pending)
        {
            // No prompt is made when the local player is missing from the snapshot or is no longer
            // Pending.
            return;
        }

        var client = SocialClient.Instance;
        // The id is copied into a local so the key and both callbacks refer to this check's id.
        int checkId = check.Id;
        var prompt = new Prompt(
            ReadyCheckPromptKey(checkId),
            SocialLocalization.T("socialsystem_popup_ready_check_title"),
            SocialLocalization.Format("socialsystem_popup_ready_check_text", initiator.Name),
            () => client.RespondReadyCheck(checkId, true),
            () => client.RespondReadyCheck(checkId, false),
            secondsLeft);
        SocialPrompts.Enqueue(prompt);
    }

    private static string ReadyCheckPromptKey(int checkId) => "ready:" + checkId;
}
