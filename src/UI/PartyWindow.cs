// PartyWindow.cs - the party window: leader crown, ready indicator, members list,
//            API methods in SocialClient. Content update: PartyListRenderer.
using System.Collections.Generic;
using SocialSystem.Client;
using SocialSystem.Core;
using SocialSystem.Localization;
using SocialSystem.UI.Gamepad;
using UnityEngine;
using UnityEngine.UI;

namespace SocialSystem.UI
{
    /// <summary>
    /// The party window: party member list - avatar with number, nickname, remaining HP,
    /// leader crown, ready indicator - and party management (invite, leave, leader
    /// transfer, kick, ready check).
    /// </summary>
    internal sealed class PartyWindow : WindowController<PartyWindowView>
    {
        /// <summary>
        /// Single shared window; the constructor is private.
        /// </summary>
        public static readonly PartyWindow Instance = new PartyWindow();

        private PartyWindow()
        {
        }

        /// <summary>
        /// Offset equal to the view's full height on the y axis, given to the base controller.
        /// </summary>
        protected override Vector2 FlyOffset
        {
            get { return new Vector2(0f, PartyWindowView.Size.y); }
        }

        /// <summary>
        /// Docked position, set when the view is built and passed by ref to Dock on each open. It
        /// is cleared when the view is destroyed, so a rebuilt view docks afresh.
        /// </summary>
        private Vector2? _dockedPosition;
        /// <summary>
        /// Row views shared with PartyListRenderer: filled in Refresh, updated every Tick, cleared
        /// when the view is destroyed because their widgets go with it.
        /// </summary>
        private readonly List<PartyMemberView> _rows = new List<PartyMemberView>();

        /// <summary>
        /// While open, updates the existing rows in place (health, countdown, ready state) without
        /// rebuilding the list; Refresh does the rebuild.
        /// </summary>
        public override void Tick()
        {
            if (!IsOpen)
            {
                return;
            }
            PartyListRenderer.UpdateRows(_rows, SocialClient.Instance);
        }

        protected override PartyWindowView BuildView(Transform canvas)
        {
            var position = WindowDocking.PartyPosition(PartyWindowView.Size);
            _dockedPosition = position;
            return PartyWindowView.Build(canvas, position);
        }

        protected override void Wire(PartyWindowView view)
        {
            view.CloseButton.onClick.AddListener(Close);
            view.InviteButton.onClick.AddListener(OpenInviteDialog);
            view.LeaveButton.onClick.AddListener(ConfirmLeave);
            // SocialClient.Instance is read when the button is clicked, not when it is wired.
            view.ReadyCheckButton.onClick.AddListener(() => SocialClient.Instance.StartReadyCheck());
        }

        protected override void OnOpening()
        {
            WindowDocking.Dock(View.RootRect, ref _dockedPosition, WindowDocking.PartyPosition(PartyWindowView.Size));
        }

        protected override void OnViewDestroyed()
        {
            _dockedPosition = null;
            _rows.Clear();
        }

        /// <summary>
        /// Navigation lines, top to bottom: the header buttons, the invite button, then the member
        /// rows. The first focus is the members if there are any, else the invite line, else the
        /// header.
        /// </summary>
        protected override Selectable CollectNavigation(GamepadNavigation navigation)
        {
            var headerLine = navigation.AddLine(View.ReadyCheckButton, View.LeaveButton, View.CloseButton);
            var inviteLine = navigation.AddLine(View.InviteButton);
            var members = navigation.AddRows(View.MembersList.Content);
            return members != null ? members : (inviteLine != null ? inviteLine : headerLine);
        }

        private void OpenInviteDialog()
        {
            // IsInOwnParty is passed as the dialog's name check, next to the invite action.
            View.NameDialog.Open(
                Localization.SocialLocalization.T("socialsystem_ui_invite_party_title"),
                name => SocialClient.Instance.InviteToParty(name),
                IsInOwnParty);
        }

        /// <summary>Whether the character is already in the local party (case-insensitive).</summary>
        private static bool IsInOwnParty(string name)
        {
            // Linear scan of the members; an empty party returns false.
            foreach (var member in SocialClient.Instance.Party.Members)
            {
                if (string.Equals(member.Character.Name, name, System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Leaving the party always asks for confirmation - the action cannot be undone.</summary>
        private void ConfirmLeave()
        {
            View.ConfirmDialog.Open(
                Localization.SocialLocalization.T("socialsystem_ui_leave_party"),
                Localization.SocialLocalization.T("socialsystem_ui_leave_party_text"),
                SocialClient.Instance.LeaveParty);
        }

        /// <summary>
        /// The lambda captures member, so the confirmed action uses the PlayerId of the member
        /// named in the text.
        /// </summary>
        private void ConfirmPromote(CharacterRef member)
        {
            View.ConfirmDialog.Open(
                Localization.SocialLocalization.T("socialsystem_ui_promote_title"),
                Localization.SocialLocalization.Format("socialsystem_ui_promote_text", member.Name),
                () => SocialClient.Instance.PromoteInParty(member.PlayerId));
        }

        private void ConfirmKick(CharacterRef member)
        {
            View.ConfirmDialog.Open(
                Localization.SocialLocalization.T("socialsystem_ui_kick_title"),
                Localization.SocialLocalization.Format("socialsystem_ui_kick_text", member.Name),
                () => SocialClient.Instance.KickFromParty(member.PlayerId));
        }

        /// <summary>Right-click menu of a party member row, filtered to the available party actions.</summary>
        private IReadOnlyList<M2Core.UI.UiMenuItem> MemberMenu(CharacterRef member)
        {
            // Builds the items on each call from current party, friend and guild state.
            var client = SocialClient.Instance;
            var party = client.Party;
            var items = new List<M2Core.UI.UiMenuItem>();
            var isSelf = member.PlayerId == SocialClient.LocalPlayerId;
            // On the local player's own row, the only item is leave, and only while in a party.
            if (isSelf)
            {
                if (party.IsInParty)
                {
                    items.Add(new M2Core.UI.UiMenuItem(
                        Localization.SocialLocalization.T("socialsystem_ui_leave_party"), ConfirmLeave));
                }
            }
            else
            {
                // Promotion is offered only for a member who is connected.
                if (party.IsLeader(SocialClient.LocalPlayerId) && party.IsConnected(member.PlayerId))
                {
                    items.Add(new M2Core.UI.UiMenuItem(
                        Localization.SocialLocalization.T("socialsystem_ui_promote"), () => ConfirmPromote(member)));
                }
                // Kick does not check connection, so a leader sees kick for a disconnected member
                // even though promote is hidden.
                if (party.IsLeader(SocialClient.LocalPlayerId))
                {
                    items.Add(new M2Core.UI.UiMenuItem(
                        Localization.SocialLocalization.T("socialsystem_ui_kick"), () => ConfirmKick(member)));
                }
                items.Add(new M2Core.UI.UiMenuItem(
                    Localization.SocialLocalization.T("socialsystem_ui_message"),
                    () => SocialWindow.Instance.OpenConversationWith(member.PlayerId)));
                if (!client.Friends.Contains(member.PlayerId))
                {
                    items.Add(new M2Core.UI.UiMenuItem(
                        Localization.SocialLocalization.T("socialsystem_ui_add_friend_title"),
                        () => client.SendFriendRequest(member.Name)));
                }
                if (client.Guild.CanInvite(member.PlayerId))
                {
                    items.Add(new M2Core.UI.UiMenuItem(
                        Localization.SocialLocalization.T("socialsystem_ui_guild_invite"),
                        () => client.Guild.Invite(member.PlayerId)));
                }
            }
            return items;
        }

        protected override void Refresh()
        {
            // Refresh can run before the view exists or after its root is gone; it does nothing
            // then.
            if (View == null || View.Root == null)
            {
                return;
            }

            var client = SocialClient.Instance;
            var party = client.Party;
            var self = SocialClient.LocalPlayerId;
            // Outside a party, the local player alone counts as 1. Invite is enabled when not in a
            // party, or for the leader, while the count is below MaxPartySize. With a maximum of 5
            // and 5 members it is disabled.
            var memberCount = party.IsInParty ? party.Members.Count : 1;
            View.InviteButton.interactable =
                (!party.IsInParty || party.IsLeader(self)) &&
                memberCount < SocialConfig.MaxPartySize;
            View.LeaveButton.interactable = party.IsInParty;
            // Only the party leader can start a check, and not while one is already active.
            View.ReadyCheckButton.interactable =
                party.IsInParty && party.IsLeader(self) && !client.ReadyCheck.IsActive;

            // RenderMembers syncs the rows with the party, wiring the promote, kick and menu
            // callbacks. UpdateRows then fills live data at once instead of waiting for the next
            // Tick. Navigation is rebuilt because rows may have been added or removed.
            PartyListRenderer.RenderMembers(
                View.MembersList.Content,
                party,
                _rows,
                SocialConfig.MaxPartySize,
                ConfirmPromote,
                ConfirmKick,
                MemberMenu);
            PartyListRenderer.UpdateRows(_rows, client);
            InvalidateNavigation();
        }
    }
}
