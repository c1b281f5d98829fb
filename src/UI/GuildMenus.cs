/*
 * Builds context-menu entries for a guild member. Member returns a single leave-or-disband entry
 * for the local player. For anyone else it starts from Contact's entries and appends promote,
 * demote, transfer and kick, each only when the matching GuildClient check allows it. Transfer and
 * kick open the confirm dialog and act only through its confirm callback.
 */
using System;
using System.Collections.Generic;
using SocialSystem.Client;
using SocialSystem.Core.Guilds;
using SocialSystem.Localization;
using M2Core.UI;

namespace SocialSystem.UI
{
    // Меню действий по участнику гильдии.
    internal static class GuildMenus
    {
        // Контактные действия с участником: сообщение, приглашение в группу, заявка в друзья.
        public static List<UiMenuItem> Contact(GuildMemberView member, Action<long> openConversation)
        {
            SocialClient client = SocialClient.Instance;
            // The lambdas capture this id. The party-invite enabled flag is evaluated once, when
            // the list is built.
            long id = member.PlayerId;
            List<UiMenuItem> items = new List<UiMenuItem>
            {
                new UiMenuItem(SocialLocalization.T("socialsystem_ui_message"), () => openConversation(id), true),
                new UiMenuItem(SocialLocalization.T("socialsystem_ui_invite_party_title"), () => client.InviteToParty(id), client.CanInvite(id))
            };
            // A friend request is offered only to players not already in the friend list, and it
            // is sent by name rather than by id.
            if (!client.Friends.Contains(id))
                items.Add(new UiMenuItem(SocialLocalization.T("socialsystem_ui_add_friend_title"),
                    () => client.SendFriendRequest(member.Name), true));
            return items;
        }

        public static List<UiMenuItem> Member(GuildMemberView member, Action<long> openConversation,
            ConfirmDialog confirm, Action leaveOrDissolve)
        {
            GuildClient guild = SocialClient.Instance.Guild;
            if (member.PlayerId == SocialClient.LocalPlayerId)
                return new List<UiMenuItem>
                {
                    new UiMenuItem(SocialLocalization.T(guild.CanDisband ? "socialsystem_ui_guild_disband" : "socialsystem_ui_guild_leave"), leaveOrDissolve, true)
                };

            List<UiMenuItem> items = Contact(member, openConversation);
            long id = member.PlayerId;
            if (guild.CanPromote(id))
                items.Add(new UiMenuItem(SocialLocalization.T("socialsystem_ui_guild_promote"), () => guild.SetRank(id, member.Rank + 1), true));
            if (guild.CanDemote(id))
                items.Add(new UiMenuItem(SocialLocalization.T("socialsystem_ui_guild_demote"), () => guild.SetRank(id, member.Rank - 1), true));
            if (guild.CanTransfer(id))
                items.Add(new UiMenuItem(SocialLocalization.T("socialsystem_ui_guild_transfer"), () => confirm.Open(
                    SocialLocalization.T("socialsystem_ui_guild_transfer"),
                    SocialLocalization.Format("socialsystem_ui_guild_transfer_text", member.Name),
                    () => guild.Transfer(id)), true));
            if (guild.CanKick(id))
                items.Add(new UiMenuItem(SocialLocalization.T("socialsystem_ui_guild_kick"), () => confirm.Open(
                    SocialLocalization.T("socialsystem_ui_guild_kick"),
                    SocialLocalization.Format("socialsystem_ui_guild_kick_text", member.Name),
                    () => guild.Kick(id)), true));
            return items;
        }
    }
}
