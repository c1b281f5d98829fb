using System.Collections.Generic;
using System.Linq;
using M2Core.UI;
using SocialSystem.Client;
using SocialSystem.Core;
using SocialSystem.Localization;
using SocialSystem.UI.Gamepad;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static SocialSystem.Localization.SocialLocalization;

namespace SocialSystem.UI
{
    // Friend list, conversations and the own status. The open conversation
    // and the status menu are state of the one window, so they close with it
    // (see OnOpening and CloseExtraOverlays).
    internal sealed class SocialWindow : WindowController<SocialWindowView>
    {
        /// <summary>
        /// The single window instance; the constructor is private, so every caller shares this
        /// state.
        /// </summary>
        public static readonly SocialWindow Instance = new SocialWindow();

        private const float StickDeadzone = 0.1f;
        // Full deflection scrolls 600 px/s. Deltas, never accumulated.
        private const float StickScrollSpeed = 600f;
        /// <summary>
        /// Zero means no conversation is open and the friend or guild list is shown.
        /// </summary>
        private long _openConversationId = 0L;

        // The view flip is tab state, so unlike the open conversation it
        // survives closing and reopening the window; it resets whenever the
        // tabs are not available.
        private bool _guildTabShown = false;
        private GuildTab _guildTab;

        // Last rendered summary state. Tick compares against it while the
        // window is open and repaints only on a change.
        private int _shownBiomeId = -1;
        private PresenceStatus _shownStatus = PresenceStatus.Offline;
        private Appearance _shownAppearance = Appearance.None;

        // Last rendered conversation; messages are repainted only when this
        // changes.
        private long _renderedConversationId = -1L;
        private int _renderedConversationVersion = -1;

        private SocialWindow() { }

        // Keyboard input is taken by the name dialog or the message field.
        public override bool IsInputFocused
        {
            get { return IsOpen && (View.NameDialog.IsInputFocused || View.MessageInput.isFocused); }
        }

        protected override Vector2 FlyOffset
        {
            get { return new Vector2(300f, 0f); }
        }

        // Back first backs out in the window's own order: a status menu or a
        // conversation returns to the friend list, which backs out at its
        // root like every other window's only page does.
        protected override bool BackClosesWindow
        {
            get { return _openConversationId == 0L && !View.StatusMenu.activeSelf; }
        }

        // The own summary can change without anything calling Refresh, so
        // compare what is shown with what is current.
        public override void Tick()
        {
            if (IsOpen && (SocialClient.LocalBiomeId != _shownBiomeId
                           || SocialClient.Instance.EffectiveStatus != _shownStatus
                           || !SocialClient.LocalAppearance.Equals(_shownAppearance)))
            {
                RefreshSummary();
            }
        }

        // Opens the window if needed (or focuses it on a gamepad) and switches
        // to the conversation with the friend.
        public void OpenConversationWith(long friendId)
        {
            // If Open leaves the window closed, the check below skips opening the conversation.
            if (!IsOpen) { Open(); }
            else if (ZInput.IsGamepadActive()) { Focus(); }

            if (IsOpen) { OpenConversation(friendId); }
        }

        protected override SocialWindowView BuildView(Transform canvas)
        {
            // A freshly built view has an empty message history, so forget what was rendered. The
            // -1 sentinels then differ from any real id or version and force the first render.
            _renderedConversationId = -1L;
            _renderedConversationVersion = -1;
            return SocialWindowView.Build(canvas, WindowDocking.CornerPosition(SocialWindowView.Size));
        }

        protected override void Wire(SocialWindowView view)
        {
            SocialClient client = SocialClient.Instance;

            view.CloseButton.onClick.AddListener(Close);
            view.StatusButton.onClick.AddListener(ToggleStatusMenu);
            for (int i = 0; i < SocialWindowView.ChoosableStatuses.Length; i++)
            {
                PresenceStatus status = SocialWindowView.ChoosableStatuses[i];
                // Each iteration copies its own status, so each listener keeps its own option
                // rather than a shared loop index.
                view.StatusOptions[i].onClick.AddListener(() => ChooseStatus(status));
            }
            view.AddFriendButton.onClick.AddListener(() =>
                view.NameDialog.Open(T("socialsystem_ui_add_friend_title"),
                    client.SendFriendRequest, IsFriendOrRequesting));
            if (view.ViewTabs != null)
            {
                // Tab index 1 is the guild tab; any other index shows the friends.
                view.ViewTabs.Changed += index => ShowTab(index == 1);
            }

            _guildTab = new GuildTab(view, OpenConversation);

            view.BackButton.onClick.AddListener(ShowFriendList);
            view.SendButton.onClick.AddListener(SendMessage);
            view.MessageInput.onEndEdit.AddListener(text =>
            {
                // onEndEdit also fires when the field loses focus, so only Enter or keypad Enter
                // sends.
                if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) { SendMessage(); }
            });
        }

        protected override void OnOpening()
        {
            // A fresh opening shows the friend list.
            _openConversationId = 0L;
        }

        // A status menu does not outlive the opening it was shown in.
        protected override void CloseExtraOverlays() => SetStatusMenuOpen(false);

        protected override bool TryCloseExtraOverlay()
        {
            // A first Back press only closes the status menu and leaves the page below as it was.
            if (!View.StatusMenu.activeSelf) { return false; }

            SetStatusMenuOpen(false);
            return true;
        }

        protected override bool TryGoBack()
        {
            // At the list root this returns false, so the caller decides what Back does.
            if (_openConversationId == 0L) { return false; }

            ShowFriendList();
            return true;
        }

        protected override void BindGamepadHints() =>
            GamepadHints.Bind(View.BackButton, null, "JoyButtonB", KeyCode.None);

        protected override void UpdateGamepadHints(bool shown)
        {
            // Tab hints only show on the friend/guild lists.
            View.ViewTabs?.ShowHints(shown && _openConversationId == 0L
                                          && ShowsTabs && !View.StatusMenu.activeSelf);
        }

        protected override void TickController()
        {
            // Tabs only co-exist with the friend/guild lists.
            if (_openConversationId == 0L && ShowsTabs && !HasOpenDialog && View.ViewTabs.StepWithTriggers())
            {
                // A trigger that stepped the tab uses up this frame's controller input.
                return;
            }

            // Right stick Y scrolls the conversation: positive moves down.
            // Deadzoned against stick drift; deltas, never accumulated, so it
            // stops with the stick.
            float scroll = ZInput.GetJoyRightStickY();
            // Stick values strictly between -0.1 and 0.1 are ignored. Outside a conversation the
            // stick does nothing here.
            if (_openConversationId == 0L || (scroll > -StickDeadzone && scroll < StickDeadzone))
            {
                return;
            }

            ScrollRect history = View.MessageHistory.Scroll;
            // The scroll step is pixels over the scrollable extent. For example, full deflection
            // for 0.016 s moves 9.6 px, and with 960 px of overflow that is 0.01 of the range.
            float overflow = history.content.rect.height - history.viewport.rect.height;
            // Content that fits the viewport has nothing to scroll, and this check also avoids
            // dividing by zero.
            if (overflow > 0f)
            {
                // Subtracting makes a positive stick lower the position, which moves toward the
                // bottom. Clamp01 keeps it inside 0..1.
                history.verticalNormalizedPosition = Mathf.Clamp01(
                    history.verticalNormalizedPosition - scroll * StickScrollSpeed * Time.unscaledDeltaTime / overflow);
            }
        }

        // The status menu is a modal over the page below: while it is up it
        // claims the navigation instead of the rows behind it.
        protected override Selectable CollectNavigation(GamepadNavigation navigation)
        {
            if (View.StatusMenu.activeSelf)
            {
                Selectable first = null;
                foreach (Button option in View.StatusOptions)
                {
                    Selectable placed = navigation.AddLine(option);
                    // The first option that AddLine accepts becomes the default. Options it
                    // returns null for do not count.
                    if (first == null) { first = placed; }
                }
                return first;
            }

            navigation.AddLine(View.CloseButton);
            navigation.AddLine(View.StatusButton);
            if (_openConversationId != 0L)
            {
                Selectable backLine = navigation.AddLine(View.BackButton);
                Selectable typeLine = navigation.AddLine(View.SendButton);

                // Defaults onto Send, so typing is one press away.
                return typeLine != null ? typeLine : backLine;
            }

            if (_guildTabShown) { return _guildTab.CollectNavigation(navigation); }

            // Request rows come before the add button and the friends in navigation order. The
            // default is still the first friend row, or the add button when there are no friends.
            navigation.AddRows(View.RequestsList.Content);
            Selectable addLine = navigation.AddLine(View.AddFriendButton);
            Selectable firstRow = navigation.AddRows(View.FriendsList.Content);

            return firstRow != null ? firstRow : addLine;
        }

        private void OpenConversation(long friendId)
        {
            _openConversationId = friendId;
            Refresh();

            // The field is only focused for typing when no gamepad is in use.
            if (SocialClient.Instance.CanMessage(friendId) && !ZInput.IsGamepadActive())
            {
                // The field is focused only if the friend can be messaged.
                View.MessageInput.ActivateInputField();
            }
        }

        private void ShowFriendList()
        {
            // Typing ends before the conversation page is hidden.
            SocialUiFactory.EndTyping(View.MessageInput);
            _openConversationId = 0L;
            Refresh();
        }

        private void ToggleStatusMenu() => SetStatusMenuOpen(!View.StatusMenu.activeSelf);

        private void ChooseStatus(PresenceStatus status)
        {
            SetStatusMenuOpen(false);
            SocialClient.Instance.SetChosenStatus(status);
        }

        private void SetStatusMenuOpen(bool open)
        {
            // Setting the menu to the state it already has neither rebuilds navigation nor moves
            // the cursor.
            if (View.StatusMenu.activeSelf == open) { return; }

            View.StatusMenu.SetActive(open);
            // Opening or closing the modal changes what navigation covers.
            InvalidateNavigation();

            // On closing, the cursor returns to the button that opens the menu.
            MoveCursor(open ? null : View.StatusButton);
        }

        private IReadOnlyList<UiMenuItem> FriendMenu(CharacterRef friend)
        {
            SocialClient client = SocialClient.Instance;
            // Party invite is always listed but disabled when not allowed. Guild invite appears
            // only when allowed. Remove comes last.
            var items = new List<UiMenuItem>
            {
                new UiMenuItem(T("socialsystem_ui_message"), () => OpenConversation(friend.PlayerId)),
                new UiMenuItem(T("socialsystem_ui_invite_party_title"),
                    () => client.InviteToParty(friend.PlayerId), client.CanInvite(friend.PlayerId))
            };

            if (client.Guild.CanInvite(friend.PlayerId))
            {
                items.Add(new UiMenuItem(T("socialsystem_ui_guild_invite"),
                    () => client.Guild.Invite(friend.PlayerId)));
            }

            items.Add(new UiMenuItem(T("socialsystem_ui_remove_friend_title"),
                () => ConfirmRemoveFriend(friend)));

            return items;
        }

        private void ShowTab(bool guild)
        {
            _guildTabShown = guild;
            Refresh();
        }

        // Adding someone who is already a friend or who already asked us is
        // refused.
        private static bool IsFriendOrRequesting(string name)
        {
            SocialClient client = SocialClient.Instance;
            // Both checks ignore case for the name.
            return client.Friends.ContainsName(name)
                || client.IncomingFriendRequests.Any(request =>
                    string.Equals(request.Name, name, System.StringComparison.OrdinalIgnoreCase));
        }

        private void ConfirmRemoveFriend(CharacterRef friend)
        {
            View.ConfirmDialog.Open(T("socialsystem_ui_remove_friend_title"),
                Format("socialsystem_ui_remove_friend_text", friend.Name),
                () => SocialClient.Instance.RemoveFriend(friend.PlayerId));
        }

        private void SendMessage()
        {
            string text = View.MessageInput.text;
            // The text is read before this check, but it is only used with an open conversation.
            if (_openConversationId == 0L) { return; }
            // An empty or whitespace-only field sends nothing. Send then falls back to the game's
            // text input.
            if (string.IsNullOrWhiteSpace(text)) { RequestMessageWithController(); return; }

            SocialClient.Instance.SendDirectMessage(_openConversationId, text);
            View.MessageInput.text = string.Empty;
            SocialUiFactory.EndTyping(View.MessageInput);
        }

        // Controller path: the game's text input for the message. The friend
        // is captured by value so opening another conversation cannot redirect
        // a request in flight, and an empty message is dropped.
        private void RequestMessageWithController()
        {
            long friendId = _openConversationId;
            SocialClient client = SocialClient.Instance;
            // Nothing is requested unless the friend can be messaged and is a known contact.
            if (!client.CanMessage(friendId) || !client.TryGetContact(friendId, out CharacterRef contact)) { return; }

            ValheimTextInput.TryRequestWithGamepad(Format("socialsystem_ui_message_to", contact.Name), 200, message =>
            {
                if (!string.IsNullOrWhiteSpace(message)) { client.SendDirectMessage(friendId, message); }
            });
        }

        // Guild tabs show only while the guild is available and joined.
        private bool ShowsTabs => View?.ViewTabs != null && SocialClient.Instance.Guild.Available
                                                         && SocialClient.Instance.Guild.InGuild;

        // --- Rendering -------------------------------------------------

        protected override void Refresh()
        {
            // Before a view exists, Refresh does nothing.
            if (View?.Root == null) { return; }

            SocialClient client = SocialClient.Instance;

            // A conversation whose contact is gone falls back to the list.
            if (_openConversationId != 0L && !client.TryGetContact(_openConversationId, out _))
            {
                _openConversationId = 0L;
            }

            bool conversing = _openConversationId != 0L;
            // Every refresh of an open conversation marks its messages as read.
            if (conversing) { client.Messages.MarkRead(_openConversationId); }

            RefreshSummary();

            bool tabs = ShowsTabs;
            // Without tabs, the guild view cannot stay selected, so the next time tabs appear the
            // friend list shows first.
            if (!tabs) { _guildTabShown = false; }
            View.Tabs.SetActive(!conversing && tabs);
            View.ConversationPage.SetActive(conversing);

            if (conversing)
            {
                View.FriendsPage.SetActive(false);
                View.GuildPage.SetActive(false);
                RefreshConversationPage(client);
            }
            else
            {
                View.ShowTab(_guildTabShown);
                if (_guildTabShown) { _guildTab.Refresh(client); }
                else { RefreshFriendsPage(client); }
            }

            // Rows changed; rebuild the gamepad navigation.
            InvalidateNavigation();
        }

        private void RefreshSummary()
        {
            SocialClient client = SocialClient.Instance;
            PresenceStatus status = client.EffectiveStatus;
            int biome = SocialClient.LocalBiomeId;
            string name = SocialClient.LocalPlayerName;
            Appearance appearance = SocialClient.LocalAppearance;

            View.SummaryAvatar.Set(name, status, SocialClient.LocalPrestige, appearance);
            View.SummaryName.text = name;

            // The status button's tooltip names the current status.
            View.SummaryDetail.Set(PresenceDisplay.LevelLabel(SocialClient.LocalLevel), PresenceDisplay.BiomeName(biome));
            SocialUiFactory.AddTooltip(View.StatusButton.gameObject,
                Format("socialsystem_ui_status_tooltip", PresenceDisplay.Label(status)));

            for (int i = 0; i < SocialWindowView.ChoosableStatuses.Length; i++)
            {
                // This compares against the chosen status, not the effective one. The chosen
                // option is disabled even when the effective status differs.
                View.StatusOptions[i].interactable = SocialWindowView.ChoosableStatuses[i] != client.ChosenStatus;
            }

            // Option interactability changed; rebuild the gamepad navigation.
            InvalidateNavigation();

            // Recorded after rendering, so Tick stops repainting until one of these changes.
            _shownBiomeId = biome;
            _shownStatus = status;
            _shownAppearance = appearance;
        }

        private void RefreshFriendsPage(SocialClient client)
        {
            int requestCount = client.IncomingFriendRequestCount;
            // The page layout depends on the number of requests and on whether tabs are shown.
            View.LayoutFriendsPage(requestCount, ShowsTabs);

            // With no requests, the request list is not rendered.
            if (requestCount > 0)
            {
                View.RequestsHeader.text = Format("socialsystem_ui_requests_header", requestCount);
                SocialListRenderer.RenderRequests(View.RequestsList.Content, client.IncomingFriendRequests,
                    request => client.RespondFriendRequest(request.PlayerId, true),
                    request => client.RespondFriendRequest(request.PlayerId, false));
            }

            List<CharacterRef> friends = SortFriends(client);
            int online = friends.Count(f => client.IsOnline(f.PlayerId));
            View.FriendsHeader.text = Format("socialsystem_ui_friends_header", online, friends.Count);
            SocialListRenderer.RenderFriends(View.FriendsList.Content, friends, client,
                friend => OpenConversation(friend.PlayerId), FriendMenu);

            // Forgetting the rendered conversation makes the next conversation page repaint and
            // scroll to the bottom, even for the same friend and version.
            _renderedConversationId = -1L;
        }

        private void RefreshConversationPage(SocialClient client)
        {
            // Refresh has just dropped conversations whose contact is gone, so this lookup finds
            // the friend.
            client.TryGetContact(_openConversationId, out CharacterRef friend);
            PresenceInfo presence = client.GetPresence(friend.PlayerId);
            bool canMessage = client.CanMessage(friend.PlayerId);

            View.ConversationAvatar.Set(friend.Name, presence.Status, presence.Prestige, presence.Appearance);
            View.ConversationName.text = friend.Name;
            View.SetConversationDetail(PresenceDisplay.Label(presence.Status),
                                       PresenceDisplay.LevelOf(presence), PresenceDisplay.BiomeOf(presence));
            View.ConversationHint.text = canMessage ? string.Empty : Format("socialsystem_ui_conversation_offline", friend.Name);
            View.MessageInput.interactable = canMessage;
            View.SendButton.interactable = canMessage;

            client.Messages.TryGet(_openConversationId, out Conversation conversation);
            // A friend with no stored conversation counts as version 0.
            int version = conversation?.Version ?? 0;
            if (_openConversationId != _renderedConversationId || version != _renderedConversationVersion)
            {
                SocialListRenderer.RenderMessages(View.MessageHistory.Content, conversation, friend.Name);
                // Scrolling to the bottom happens only on a repaint, so a refresh without a new
                // version keeps the reader's position.
                SocialUiFactory.ScrollToBottom(View.MessageHistory);
                _renderedConversationId = _openConversationId;
                _renderedConversationVersion = version;
            }
        }

        /// <summary>
        /// Friends with unread messages come first, then online friends, then names ignoring case.
        /// An offline friend with unread messages sorts above an online one without.
        /// </summary>
        private static List<CharacterRef> SortFriends(SocialClient client) =>
            client.Friends.All
                .OrderByDescending(f => client.Messages.UnreadCount(f.PlayerId) > 0)
                .ThenByDescending(f => client.IsOnline(f.PlayerId))
                .ThenBy(f => f.Name, System.StringComparer.OrdinalIgnoreCase)
                .ToList();
    }
}
