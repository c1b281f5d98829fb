/*
 * Fills scroll-list content rects with rows for friend requests, friends, guild invites, guild
 * members, the guild roster, election candidates, direct messages and pickable players. Each
 * Render method first clears the content. Some then add a single muted hint row for an empty list,
 * and the rest build one row per entry. Every row is built by CreateNameRow, which places an
 * avatar and a shrink-to-fit name. CreateCharacterRow adds a plain detail text, and
 * CreatePresenceRow adds a level/place detail line. Caller callbacks are wired to rows through
 * RowActions buttons and RowInteraction handlers, and the layout constants at the top set all
 * positions.
 */
using System;
using System.Collections.Generic;
using M2Core.UI;
using SocialSystem.Client;
using SocialSystem.Core;
using SocialSystem.Core.Guilds;
using SocialSystem.Localization;
using UnityEngine;
using UnityEngine.UI;

namespace SocialSystem.UI;

internal static class SocialListRenderer
{
    public const float RowHeight = 46f;
    private const float AvatarSize = 32f;
    private const float AvatarLeft = 8f;
    private const float TextLeft = 48f;
    private const float TextWidth = 170f;
    private const float NameTop = 9f;
    private const float DetailTop = -11f;
    private const float DetailHeight = 18f;
    private const float BadgeSize = 16f;
    private const float MessageWidth = 230f;
    private const float MarkSize = 18f;
    internal const float RankIconSize = 18f;
    private const float RankIconRight = 14f;
    private const float GuildRowWidth = 360f;
    private const float CoinSize = 16f;
    private const float CoinRight = 42f;
    private const float AmountWidth = 48f;
    private const float AmountGap = 3f;
    private const float TextGap = 4f;
    /// <summary>
    /// Width left for the name on a roster row once the amount and coin sit at the right edge: 360
    /// - 48 - 42 - 16 - 3 - 48 - 4 = 199.
    /// </summary>
    private const float RosterTextWidth = GuildRowWidth - TextLeft - CoinRight - CoinSize - AmountGap - AmountWidth - TextGap;
    private const float VoteRight = 38f;
    private const float VoteMarkRight = VoteRight + 4f;
    /// <summary>
    /// Candidate rows can push the coin further left, to 38 + 34 = 72 from the right, so the vote
    /// button or check mark fits beside it.
    /// </summary>
    private const float VoteCoinRight = VoteRight + 34f;
    /// <summary>
    /// Same sum as RosterTextWidth but with the coin at 72: 360 - 48 - 72 - 16 - 3 - 48 - 4 = 169.
    /// </summary>
    private const float VoteTextWidth = GuildRowWidth - TextLeft - VoteCoinRight - CoinSize - AmountGap - AmountWidth - TextGap;

    public static void RenderRequests(RectTransform content, IEnumerable<CharacterRef> requests, Action<CharacterRef> onAccept, Action<CharacterRef> onDecline)
    {
        SocialUiFactory.ClearChildren(content);

        foreach (CharacterRef request in requests)
        {
            // A request row has no presence data, so the avatar always gets Online status and no
            // appearance, and the detail is a fixed label.
            RectTransform row = CreateCharacterRow(content, "Request_" + request.PlayerId,
                request.Name, PresenceStatus.Online, Color.white,
                SocialLocalization.T("socialsystem_ui_request_detail"),
                Appearance.None,
                textWidth: TextWidth);

            // Each lambda captures its own loop variable, so the buttons of a row act on that
            // row's request.
            RowActions.Create(row, new[]
            {
                new RowAction(SocialIcons.Check, SocialLocalization.T("socialsystem_ui_accept"), () => onAccept(request)),
                new RowAction(SocialIcons.Cross, SocialLocalization.T("socialsystem_ui_decline"), () => onDecline(request)),
            });
        }
    }

    public static void RenderFriends(RectTransform content, IReadOnlyList<CharacterRef> friends, SocialClient client, Action<CharacterRef> onOpenConversation, Func<CharacterRef, IReadOnlyList<UiMenuItem>> contextMenu)
    {
        SocialUiFactory.ClearChildren(content);

        if (friends.Count == 0)
        {
            AddEmptyRow(content, SocialLocalization.T("socialsystem_ui_no_friends"), 92f, MessageWidth);
            return;
        }

        foreach (CharacterRef friend in friends)
        {
            PresenceInfo presence = client.GetPresence(friend.PlayerId);
            // Offline friends get a muted name, but they are still listed and keep their context
            // menu and conversation action.
            Color nameColor = presence.IsOnline ? Color.white : SocialUiFactory.MutedTextColor;
            RectTransform row = CreatePresenceRow(content, "Friend_" + friend.PlayerId,
                friend.Name, presence.Status, nameColor,
                PresenceDisplay.LevelOf(presence), PresenceDisplay.BiomeOf(presence), presence.Appearance, presence.Prestige, textWidth: TextWidth);

            // The badge is only drawn when the friend has unread messages.
            AddUnreadBadge(row, client.Messages.UnreadCount(friend.PlayerId));
            // contextMenu is wrapped in a lambda, so the menu items for this friend are built only
            // when the row calls it, not at render time.
            RowInteraction.Attach(row, null,
                () => contextMenu(friend),
                () => onOpenConversation(friend));
        }
    }

    public static void RenderGuildInvites(RectTransform content, IReadOnlyList<GuildInviteView> invites, Action<GuildInviteView> onAccept, Action<GuildInviteView> onDecline)
    {
        SocialUiFactory.ClearChildren(content);

        if (invites.Count == 0)
        {
            AddEmptyRow(content, SocialLocalization.T("socialsystem_ui_guild_none"), 92f, MessageWidth);
            return;
        }

        foreach (GuildInviteView invite in invites)
        {
            // Invite rows are named by guild id, and the detail shows the expiry date instead of
            // presence.
            RectTransform row = CreateCharacterRow(content, "GuildInvite_" + invite.GuildId,
                GuildDisplay.UserText(invite.GuildName), PresenceStatus.Online, Color.white,
                SocialLocalization.Format("socialsystem_ui_until_date", GuildDisplay.Date(invite.ExpiresAt)),
                Appearance.None,
                textWidth: TextWidth);

            RowActions.Create(row, new[]
            {
                new RowAction(SocialIcons.Check, SocialLocalization.T("socialsystem_ui_accept"), () => onAccept(invite)),
                new RowAction(SocialIcons.Cross, SocialLocalization.T("socialsystem_ui_decline"), () => onDecline(invite)),
            });
        }
    }

    public static void RenderGuildMembers(RectTransform content, IReadOnlyList<GuildMemberView> members, SocialClient client, Action<GuildMemberView> onOpenConversation, Func<GuildMemberView, IReadOnlyList<UiMenuItem>> contextMenu)
    {
        SocialUiFactory.ClearChildren(content);

        if (members.Count == 0)
        {
            AddEmptyRow(content, SocialLocalization.T("socialsystem_ui_guild_alone"), 92f, MessageWidth);
            return;
        }

        foreach (GuildMemberView member in members)
        {
            // lastSeenWithLevel is false here, so an offline member shows no level, only the
            // last-seen text.
            RectTransform row = CreateGuildRow(content, member, client, TextWidth, lastSeenWithLevel: false);
            RowInteraction.Attach(row, null,
                () => contextMenu(member),
                () => onOpenConversation(member));
        }
    }

    public static void RenderGuildRoster(RectTransform content, IReadOnlyList<GuildMemberView> members, SocialClient client, Action<GuildMemberView> onOpenConversation, Func<GuildMemberView, IReadOnlyList<UiMenuItem>> contextMenu)
    {
        SocialUiFactory.ClearChildren(content);
        // The viewer's own rank decides, member by member, whether the contribution amount is
        // drawn (see AddContribution).
        GuildRank ownRank = client.Guild.OwnRank;
        foreach (GuildMemberView member in members)
        {
            bool isMe = member.PlayerId == SocialClient.LocalPlayerId;
            RectTransform row = CreateGuildRow(content, member, client, RosterTextWidth, lastSeenWithLevel: true);
            AddRankIcon(row, member.Rank);
            // The coin sits at CoinRight (42) on roster rows, which leaves RosterTextWidth for the
            // name.
            string tooltip = AddContribution(row, member, ownRank, CoinRight);
            RowInteraction.Attach(row, null,
                () => contextMenu(member),
                isMe ? null : (Action)(() => onOpenConversation(member)));
            SocialUiFactory.AddTooltip(row.gameObject, tooltip);
        }
    }

    public static void RenderCandidates(RectTransform content, IReadOnlyList<GuildMemberView> candidates, SocialClient client, long ownVote, bool canVote, Action<GuildMemberView> onVote)
    {
        SocialUiFactory.ClearChildren(content);
        GuildRank ownRank = client.Guild.OwnRank;
        // The coin and amount move left to VoteCoinRight when the vote button is shown, or when
        // the viewer's vote went to one of these candidates. In both cases something occupies the
        // right edge: the button at VoteRight, or the check mark at CoinRight. Example: canVote
        // false and no vote among them gives coin at 42 and text width 199; a vote for one gives
        // coin at 72 and width 169 on every row.
        bool showContributionText = canVote || VotedForOneOf(candidates, ownVote);
        foreach (GuildMemberView candidate in candidates)
        {
            // Passing place makes CreateGuildRow skip its biome/last-seen text, so candidate rows
            // show the join date instead.
            string since = SocialLocalization.Format("socialsystem_ui_since_date", GuildDisplay.Date(candidate.JoinedAt));
            RectTransform row = CreateGuildRow(content, candidate, client,
                showContributionText ? VoteTextWidth : RosterTextWidth, lastSeenWithLevel: true, place: since);
            AddRankIcon(row, candidate.Rank);
            string tooltip = AddContribution(row, candidate, ownRank, showContributionText ? VoteCoinRight : CoinRight);
            // Only your own pick carries the mark.
            if (candidate.PlayerId == ownVote)
            {
                AddCheckMark(row, CoinRight);
            }

            if (canVote)
            {
                // A pick on the row and the check button both call onVote for the same candidate.
                RowInteraction.AttachPick(row, () => onVote(candidate));
                RowActions.Create(row, new[]
                {
                    new RowAction(SocialIcons.Check, SocialLocalization.T("socialsystem_ui_guild_election_vote_title"), () => onVote(candidate)),
                }, VoteRight);
            }
            else
            {
                // Rows without voting still get RowInteraction attached, only with no handlers.
                RowInteraction.Attach(row, null, null, null);
            }
            SocialUiFactory.AddTooltip(row.gameObject, tooltip);
        }
    }

    /// <summary>
    /// True only when ownVote matches a candidate's id and is nonzero, so a zero vote never counts
    /// even if a candidate has id 0.
    /// </summary>
    private static bool VotedForOneOf(IReadOnlyList<GuildMemberView> candidates, long ownVote)
    {
        foreach (GuildMemberView candidate in candidates)
        {
            if (candidate.PlayerId == ownVote)
            {
                return ownVote != 0;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the row tooltip. If GuildRules.ShowsLastSeen rejects this rank pair, no amount or
    /// coin is drawn and the tooltip is just the rank name. Otherwise the amount's right edge sits
    /// AmountGap left of the coin: with coinRight 42 that is -(42 + 16 + 3) = -61.
    /// </summary>
    private static string AddContribution(RectTransform row, GuildMemberView member, GuildRank ownRank, float coinRight)
    {
        string rank = GuildDisplay.RankName(member.Rank);
        if (!GuildRules.ShowsLastSeen(ownRank, member.Rank))
        {
            return rank;
        }

        Text text = SocialUiFactory.CreateText(row, "Contributed", GuildDisplay.ShortAmount(member.Contributed), 14,
            SocialUiFactory.MutedTextColor, TextAnchor.MiddleRight, SocialUiFactory.MiddleRight, new Vector2(-(coinRight + CoinSize + AmountGap), 0f),
            new Vector2(AmountWidth, 20f));
        SocialUiFactory.ShrinkToFit(text);
        SocialUiFactory.CreateImage(row, "Coin", Color.white, SocialUiFactory.MiddleRight,
            new Vector2(-coinRight, 0f), new Vector2(CoinSize, CoinSize), GuildDisplay.CoinIcon);
        // The tooltip shows the full amount with group separators, while the row shows
        // GuildDisplay's short form.
        return SocialLocalization.Format("socialsystem_ui_guild_row_tooltip", rank, member.Contributed.ToString("N0"));
    }

    private static void AddRankIcon(RectTransform row, GuildRank rank)
    {
        Sprite icon = GuildDisplay.RankIcon(rank);
        // Ranks without a sprite get no icon, and the row is otherwise unchanged.
        if (icon != null)
        {
            SocialUiFactory.CreateImage(row, "Rank", SocialUiFactory.MutedTextColor, SocialUiFactory.MiddleRight,
                new Vector2(-RankIconRight, 0f), new Vector2(RankIconSize, RankIconSize), icon);
        }
    }

    /// <summary>
    /// Returns the mark's GameObject so RenderPlayers can show and hide it. Candidate rows ignore
    /// the return value.
    /// </summary>
    private static GameObject AddCheckMark(RectTransform row, float right)
    {
        GameObject mark = SocialUiFactory.CreateImage(row, "Mark", ReadyIndicator.ReadyColor, SocialUiFactory.MiddleRight,
            new Vector2(-right, 0f), new Vector2(MarkSize, MarkSize), SocialIcons.Check).gameObject;
        ReadyIndicator.AddEdge(mark);
        return mark;
    }

    private static RectTransform CreateGuildRow(RectTransform content, GuildMemberView member, SocialClient client, float textWidth, bool lastSeenWithLevel, string place = null)
    {
        bool isMe = member.PlayerId == SocialClient.LocalPlayerId;
        PresenceInfo presence = client.GetMemberPresence(member.PlayerId);
        // Presence is hidden only for members the guild hides who are also offline; an online
        // member always shows.
        bool hidden = client.Guild.HidesPresenceOf(member.PlayerId) && !presence.IsOnline;
        // The viewer's own row counts as online even if the presence lookup says otherwise.
        bool online = presence.IsOnline || isMe;
        // Hidden gives an empty level. Online gives the live level from presence. Offline gives
        // the stored member level only for lastSeenWithLevel, else empty.
        string line = hidden ? string.Empty : online ? PresenceDisplay.LevelOf(presence)
            : lastSeenWithLevel ? PresenceDisplay.LevelLabel(member.Level) : string.Empty;
        // ??= keeps a caller-given place, such as the candidates' join date, and only computes
        // biome or last-seen text when none was passed.
        place ??= hidden ? string.Empty : online ? PresenceDisplay.BiomeOf(presence) : GuildDisplay.LastSeen(member.LastSeen);
        // The own name color wins over online/offline coloring.
        Color nameColor = isMe ? SocialUiFactory.OwnNameColor : presence.IsOnline ? Color.white : SocialUiFactory.MutedTextColor;
        return CreatePresenceRow(content, "GuildMember_" + member.PlayerId,
            member.Name, presence.Status, nameColor, line, place, presence.Appearance, presence.Prestige, textWidth: textWidth);
    }

    public static void RenderMessages(RectTransform content, Conversation conversation, string partnerName)
    {
        SocialUiFactory.ClearChildren(content);

        // A null conversation is treated the same as one without messages.
        if (conversation == null || conversation.Messages.Count == 0)
        {
            AddEmptyRow(content, SocialLocalization.T("socialsystem_ui_conversation_empty"), 40f, MessageWidth);
            return;
        }

        // The accent color is turned into a "#RRGGBB" string for the rich-text color tag of
        // outgoing lines.
        string ownColor = "#" + ColorUtility.ToHtmlStringRGB(SocialUiFactory.AccentColor);
        foreach (DirectMessage message in conversation.Messages)
        {
            string speaker = message.Outgoing ? SocialLocalization.T("socialsystem_ui_speaker_you") : partnerName;
            string speakerColor = message.Outgoing ? ownColor : "#8ecfff";
            // Speaker and message text are escaped before they enter the rich-text string, so tags
            // typed by players are not applied. The time shows as HH:mm in grey.
            string lineText = string.Format("<color=#9a9a9a>{0:HH:mm}</color>  <color={1}>{2}</color>: {3}",
                message.Time, speakerColor, RichText.Escape(speaker), RichText.Escape(message.Text));
            Text line = SocialUiFactory.CreateText(content, "Message", lineText, 15, Color.white, TextAnchor.UpperLeft,
                SocialUiFactory.TopCenter, Vector2.zero, new Vector2(MessageWidth, 20f));
            line.supportRichText = true;
            // Overflow lets a wrapped message grow past the 20-unit height it was created with.
            line.verticalOverflow = VerticalWrapMode.Overflow;
        }
    }

    public static void RenderPlayers(RectTransform content, IReadOnlyList<string> names, float rowWidth, Action<string, bool> onMark)
    {
        SocialUiFactory.ClearChildren(content);

        if (names.Count == 0)
        {
            // The empty hint is 16 narrower than the row, and its separator is removed.
            AddEmptyRow(content, SocialLocalization.T("socialsystem_ui_nobody_online"), RowHeight, rowWidth - 16f);
            SocialUiFactory.RemoveLastRowSeparator(content);
            return;
        }

        for (int i = 0; i < names.Count; i++)
        {
            string name = names[i];
            // Rows are named by index, not by player name.
            RectTransform row = CreateCharacterRow(content, "Player_" + i, name, PresenceStatus.Online, Color.white,
                null, Appearance.None,
                textWidth: rowWidth - TextLeft - MarkSize - 16f);
            // The mark sits AvatarLeft from the right edge and starts hidden.
            GameObject mark = AddCheckMark(row, AvatarLeft);
            mark.SetActive(false);
            // The selection lives only in the mark's active flag, so rendering again clears every
            // mark. Each pick flips it and reports the name with the new state.
            RowInteraction.AttachPick(row, () =>
            {
                bool select = !mark.activeSelf;
                mark.SetActive(select);
                onMark(name, select);
            });
        }
    }

    /// <summary>
    /// Height and width are chosen by the caller, and the text is centred in a box of exactly that
    /// size.
    /// </summary>
    public static void AddEmptyRow(RectTransform content, string text, float height, float width = MessageWidth)
    {
        RectTransform row = SocialUiFactory.CreateRow(content, "Empty", height);
        SocialUiFactory.CreateText(row, "Hint", text, 14, SocialUiFactory.MutedTextColor, TextAnchor.MiddleCenter,
            SocialUiFactory.Center, Vector2.zero, new Vector2(width, height));
    }

    private static void AddUnreadBadge(RectTransform row, int unread)
    {
        // Zero or negative counts draw nothing.
        if (unread <= 0)
        {
            return;
        }

        Image dot = SocialUiFactory.CreateImage(row, "Unread", SocialUiFactory.AccentColor, SocialUiFactory.MiddleLeft,
            new Vector2(30f, 8f), new Vector2(BadgeSize, BadgeSize), SocialIcons.Circle);
        // Counts above 9 read "9+". The text box is 6 wider than the dot so that label fits.
        SocialUiFactory.CreateText(dot.transform, "Count", unread > 9 ? "9+" : unread.ToString(), 11, Color.white,
            TextAnchor.MiddleCenter, SocialUiFactory.Center, Vector2.zero, new Vector2(BadgeSize + 6f, BadgeSize), null);
    }

    private static RectTransform CreateCharacterRow(RectTransform content, string rowName, string name, PresenceStatus status, Color nameColor, string detail, Appearance appearance, float textWidth = TextWidth)
    {
        // A null or empty detail leaves the name centred vertically, with no detail text.
        bool hasDetail = !string.IsNullOrEmpty(detail);
        RectTransform row = CreateNameRow(content, rowName, name, status, nameColor, hasDetail, appearance, 0, textWidth);
        if (hasDetail)
        {
            SocialUiFactory.CreateText(row, "Detail", detail, SocialUiFactory.DetailFontSize, SocialUiFactory.MutedTextColor, TextAnchor.MiddleLeft,
                SocialUiFactory.MiddleLeft, new Vector2(TextLeft, DetailTop), new Vector2(textWidth, DetailHeight));
        }
        return row;
    }

    private static RectTransform CreatePresenceRow(RectTransform content, string rowName, string name,
        PresenceStatus status, Color nameColor, string level, string place, Appearance appearance, int prestige, float textWidth = TextWidth)
    {
        // level and place are read through Length, so callers pass empty strings, not null, for
        // missing parts.
        bool hasDetail = level.Length > 0 || place.Length > 0;
        RectTransform row = CreateNameRow(content, rowName, name, status, nameColor, hasDetail, appearance, prestige, textWidth);
        if (hasDetail)
        {
            DetailLine.Create(row, new Vector2(TextLeft, DetailTop), textWidth, DetailHeight, SocialUiFactory.DetailFontSize).Set(level, place);
        }
        return row;
    }

    /// <summary>
    /// With a detail the name moves up to NameTop (9) above the detail at -11; without one it sits
    /// on the row's centre line. Character rows pass prestige 0.
    /// </summary>
    private static RectTransform CreateNameRow(RectTransform content, string rowName, string name,
        PresenceStatus status, Color nameColor, bool withDetail, Appearance appearance, int prestige, float textWidth)
    {
        RectTransform row = SocialUiFactory.CreateRow(content, rowName, RowHeight);
        AvatarView avatar = AvatarView.Create(row, SocialUiFactory.MiddleLeft, new Vector2(AvatarLeft, 0f), AvatarSize);
        avatar.Set(name, status, prestige, appearance);

        Text nameText = SocialUiFactory.CreateText(row, "Name", name, 16, nameColor, TextAnchor.MiddleLeft,
            SocialUiFactory.MiddleLeft, new Vector2(TextLeft, withDetail ? NameTop : 0f), new Vector2(textWidth, 22f));
        SocialUiFactory.ShrinkToFit(nameText);

        return row;
    }
}
