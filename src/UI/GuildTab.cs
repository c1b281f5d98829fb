/*
 * Fills the guild panel of the social window from a SocialClient. The header shows how many of the
 * other members are online out of their total. The list shows online members first, then sorts by
 * name ignoring case. Row clicks and contact menus both open conversations through the supplied
 * callback. Gamepad rows come from the same list content that Refresh renders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using M2Core.UI;
using SocialSystem.Client;
using SocialSystem.Core.Guilds;
using SocialSystem.Localization;
using SocialSystem.UI.Gamepad;
using UnityEngine.UI;

namespace SocialSystem.UI
{
    internal sealed class GuildTab
    {
        private readonly SocialWindowView _view;
        private readonly Action<long> _openConversation;

        public GuildTab(SocialWindowView view, Action<long> openConversation)
        {
            _view = view;
            _openConversation = openConversation;
        }

        public void Refresh(SocialClient client)
        {
            List<GuildMemberView> members = Others(client);
            // Online and total are both counted on the filtered list, so the local player never
            // counts. Example: six members including yourself, with two others online, gives 2 of
            // 5.
            int online = members.Count(member => client.IsOnline(member.PlayerId));
            _view.GuildHeader.text = SocialLocalization.Format("socialsystem_ui_guild_members_header", online, members.Count);
            SocialListRenderer.RenderGuildMembers(_view.GuildList.Content, members, client,
                member => _openConversation(member.PlayerId),
                member => GuildMenus.Contact(member, _openConversation));
        }

        public Selectable CollectNavigation(GamepadNavigation navigation)
        {
            return navigation.AddRows(_view.GuildList.Content);
        }

        private static List<GuildMemberView> Others(SocialClient client)
        {
            // Sorting descending on a bool puts true, meaning online, before false.
            return client.Guild.Guild.Members.Where(member => member.PlayerId != SocialClient.LocalPlayerId)
                .OrderByDescending(member => client.IsOnline(member.PlayerId))
                .ThenBy(member => member.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }
}
