/*
 * Builds a fixed-size social panel on a wood card and exposes its widgets as properties for other
 * code to wire up. Build creates the root card and then, in order, the summary strip, the tab bar,
 * the friends, guild and conversation pages, the status menu and two dialogs, and finally sets the
 * localized captions. Each builder places its widgets at constant offsets measured downward from
 * the card's top. After building, ShowTab switches between the friends and guild pages, and
 * LayoutFriendsPage restacks the friends page for the number of pending requests.
 * SetConversationDetail lays out the conversation's detail line part by part.
 */
using M2Core.UI;
using SocialSystem.Core;
using SocialSystem.Localization;
using UnityEngine;
using UnityEngine.UI;

namespace SocialSystem.UI
{
    /// <summary>
    /// The whole panel on one wood card: the summary and the tabs stay
    /// visible, and the tabs switch the content between the friends and
    /// guild pages, so the tabs never move.
    /// </summary>
    internal sealed class SocialWindowView : IWindowView
    {
        /// <summary>
        /// The 260 content width leaves a 20-unit Margin on each side of the 300-unit card (20 +
        /// 260 + 20).
        /// </summary>
        public const float Width = 300f;
        public const float Height = 560f;
        public const float ContentWidth = 260f;

        public static readonly Vector2 Size = new Vector2(Width, Height);

        // The only statuses a player may choose, in menu order.
        public static readonly PresenceStatus[] ChoosableStatuses =
        {
            PresenceStatus.Online, PresenceStatus.Away, PresenceStatus.Invisible
        };

        /// <summary>
        /// Negative values below are y offsets measured downward from the top edge of the card.
        /// </summary>
        private const float Margin = 20f;
        private const float HeaderButtonSize = 36f;
        private const float SummaryTop = -56f;
        private const float SummaryHeight = 60f;
        private const float SummaryTextLeft = 62f;
        private const float SummaryTextWidth = 190f;
        private const float PageTop = -128f;
        /// <summary>
        /// ListTop sits 36 below PageTop, which leaves room for the 30-unit tab bar plus a 6-unit
        /// gap when the tabs are shown.
        /// </summary>
        private const float ListTop = -164f;
        /// <summary>
        /// With a card height of 560, ListBottom leaves a 20-unit bottom margin, matching Margin.
        /// </summary>
        private const float ListBottom = -540f;
        private const float HeaderHeight = 28f;
        private const float RequestRowSpace = 50f;
        /// <summary>
        /// Caps the pending list's height at two rows. Further requests do not make the block
        /// taller.
        /// </summary>
        private const float MaxVisibleRequests = 2f;
        private const float SummaryAvatarSize = 44f;
        private const float ConversationTextLeft = 92f;
        private const float ConversationTextRight = 280f;
        private const float ConversationDetailTop = -146f;
        private const float ConversationDetailHeight = 16f;
        private const float HintHeight = 34f;
        private const float InputHeight = 38f;
        private const float SendWidth = 84f;

        /// <summary>
        /// Instances come only from Build, so every property is assigned before any public method
        /// runs.
        /// </summary>
        private SocialWindowView() {}

        public GameObject Root { get; private set; }
        public RectTransform RootRect => (RectTransform)Root.transform;
        public Text Title { get; private set; }
        public Button CloseButton { get; private set; }

        public AvatarView SummaryAvatar { get; private set; }
        public Text SummaryName { get; private set; }
        public DetailLine SummaryDetail { get; private set; }
        public Button StatusButton { get; private set; }
        public GameObject StatusMenu { get; private set; }
        public Button[] StatusOptions { get; private set; }

        public GameObject FriendsPage { get; private set; }
        public Text RequestsHeader { get; private set; }
        public ScrollList RequestsList { get; private set; }
        public Text FriendsHeader { get; private set; }
        public Button AddFriendButton { get; private set; }
        public ScrollList FriendsList { get; private set; }

        /// <summary>The bar over the friends/guild views.</summary>
        public GameObject Tabs { get; private set; }
        /// <summary>
        /// Null when ValheimTabs.Build finds its templates uncaptured. This is why ShowTab and
        /// ApplyStaticLabels reach it through "?.".
        /// </summary>
        public ValheimTabs ViewTabs { get; private set; }

        public GameObject GuildPage { get; private set; }
        public Text GuildHeader { get; private set; }
        public ScrollList GuildList { get; private set; }

        public GameObject ConversationPage { get; private set; }
        public Button BackButton { get; private set; }
        /// <summary>
        /// These three parts are private because only SetConversationDetail may set and position
        /// them.
        /// </summary>
        private Text _conversationStatus;
        private Text _conversationLevel;
        private Text _conversationBiome;
        public AvatarView ConversationAvatar { get; private set; }
        public Text ConversationName { get; private set; }
        public ScrollList MessageHistory { get; private set; }
        public Text ConversationHint { get; private set; }
        public InputField MessageInput { get; private set; }
        public Button SendButton { get; private set; }

        public NameInputDialog NameDialog { get; private set; }
        public ConfirmDialog ConfirmDialog { get; private set; }
        public WindowFlyIn FlyIn { get; private set; }

        /// <summary>
        /// Builds the panel bottom-right on the Core's wood card.
        /// </summary>
        public static SocialWindowView Build(Transform parent, Vector2 anchoredPosition)
        {
            SocialWindowView view = new SocialWindowView();
            // The caller's anchoredPosition is applied after the factory placement, so it is the
            // offset that takes effect.
            view.Root = UiPanel.CreateWood(parent,
                UiPlacement.At(SocialUiFactory.BottomRight, Size), true).gameObject;
            view.Root.name = "SocialSystem_Window";
            SocialUiFactory.PlaceWindow(view.Root, SocialUiFactory.BottomRight,
                Vector2.zero, Size);
            view.RootRect.anchoredPosition = anchoredPosition;
            view.FlyIn = view.Root.AddComponent<WindowFlyIn>();

            Transform root = view.Root.transform;
            view.Title = SocialUiFactory.CreateText(root, "Title", string.Empty, 24,
                SocialUiFactory.AccentColor, TextAnchor.MiddleLeft,
                SocialUiFactory.TopLeft, new Vector2(Margin, -14f),
                new Vector2(240f, HeaderButtonSize), SocialUiFactory.HeaderFont);
            view.CloseButton = SocialUiFactory.CreateButton(root, "Close", "X",
                SocialUiFactory.TopRight, new Vector2(-14f, -14f),
                new Vector2(HeaderButtonSize, HeaderButtonSize));

            // Creation order is also sibling order. The status menu and dialogs come after the
            // pages, so Unity UI draws them on top of the pages.
            BuildSummary(view, root);
            BuildTabs(view, root);
            BuildFriendsPage(view, root);
            BuildGuildPage(view, root);
            BuildConversationPage(view, root);
            BuildStatusMenu(view, root);
            view.NameDialog = NameInputDialog.Build(root, ContentWidth);
            view.ConfirmDialog = SocialSystem.UI.ConfirmDialog.Build(root, ContentWidth);
            // Must run after every builder, because it writes captions into widgets created by the
            // summary, friends, conversation and status-menu steps.
            view.ApplyStaticLabels();
            return view;
        }

        private static void BuildSummary(SocialWindowView view, Transform root)
        {
            Transform summary = SocialUiFactory.CreateImage(root, "Summary",
                SocialUiFactory.PanelColor, SocialUiFactory.TopCenter,
                new Vector2(0f, SummaryTop), new Vector2(ContentWidth, SummaryHeight),
                SocialUiFactory.RoundedPanelSprite, false).transform;

            view.SummaryAvatar = AvatarView.Create(summary,
                SocialUiFactory.MiddleLeft, new Vector2(8f, 0f), SummaryAvatarSize);
            view.SummaryName = SocialUiFactory.CreateText(summary, "Name", string.Empty, 18,
                Color.white, TextAnchor.MiddleLeft, SocialUiFactory.MiddleLeft,
                new Vector2(SummaryTextLeft, 10f), new Vector2(SummaryTextWidth, 24f));
            // Line 2: level and biome, shrinking to fit its width.
            view.SummaryDetail = DetailLine.Create(summary,
                new Vector2(SummaryTextLeft, -12f), SummaryTextWidth, Margin, 14);
            // The summary avatar doubles as the button that presumably opens StatusMenu. The menu
            // is placed just under this strip.
            view.StatusButton = view.SummaryAvatar.MakeClickable();
        }

        private static void BuildFriendsPage(SocialWindowView view, Transform root)
        {
            view.FriendsPage = SocialUiFactory.CreatePage(root, "FriendsPage");
            Transform page = view.FriendsPage.transform;
            // Requests render only while there is one pending - LayoutFriendsPage
            // moves the friends block up to where they normally start.
            view.RequestsHeader = CreateHeader(page, "RequestsHeader");
            // The requests list and friends list are created with placeholder positions and sizes.
            // LayoutFriendsPage gives them their real place.
            view.RequestsList = SocialUiFactory.CreateScrollList(page, "Requests",
                Vector2.zero, new Vector2(ContentWidth, RequestRowSpace));
            view.FriendsHeader = CreateHeader(page, "FriendsHeader");
            view.AddFriendButton = SocialUiFactory.CreateIconButton(page, "AddFriend",
                SocialIcons.Plus, SocialUiFactory.TopCenter, Vector2.zero, HeaderHeight);
            view.FriendsList = SocialUiFactory.CreateScrollList(page, "Friends",
                Vector2.zero, new Vector2(ContentWidth, 100f));
        }

        private static void BuildTabs(SocialWindowView view, Transform root)
        {
            // The tab bar lives in its own object, beside the friends and guild pages, so it stays
            // visible while ShowTab toggles those pages.
            view.Tabs = SocialUiFactory.CreatePage(root, "Tabs");
            // The vanilla crafting tabs, stretched over the content width.
            view.ViewTabs = ValheimTabs.Build(view.Tabs.transform,
                new Vector2(Margin, PageTop), ContentWidth,
                "socialsystem_ui_tab_friends", "socialsystem_ui_tab_guild");
        }

        private static void BuildGuildPage(SocialWindowView view, Transform root)
        {
            view.GuildPage = SocialUiFactory.CreatePage(root, "GuildPage");
            Transform page = view.GuildPage.transform;
            view.GuildHeader = CreateHeader(page, "GuildHeader");
            // The guild page always starts at ListTop, assuming the tab bar above it. With
            // guildTop at -194, the list is 346 tall (-194 minus -540).
            PlaceHeader(view.GuildHeader, null, ListTop);
            const float guildTop = ListTop - 30f;
            view.GuildList = SocialUiFactory.CreateScrollList(page, "GuildList",
                new Vector2(0f, guildTop), new Vector2(ContentWidth, guildTop - ListBottom));
        }

        public void ShowTab(bool guild)
        {
            // Uses the non-notifying Select, so ViewTabs does not raise Changed when code switches
            // tabs.
            FriendsPage.SetActive(!guild);
            GuildPage.SetActive(guild);
            ViewTabs?.Select(guild ? 1 : 0);
        }

        private static void BuildConversationPage(SocialWindowView view, Transform root)
        {
            view.ConversationPage = SocialUiFactory.CreatePage(root, "ConversationPage");
            Transform page = view.ConversationPage.transform;
            // With these constants, the back button lands at x 16, y -132, 28 square. The avatar
            // lands at x 50, y -128, 34 square.
            view.BackButton = SocialUiFactory.CreateIconButton(page, "Back", SocialIcons.Back,
                SocialUiFactory.TopLeft, new Vector2(ConversationDetailHeight, -132f), HeaderHeight);
            view.ConversationAvatar = AvatarView.Create(page,
                SocialUiFactory.TopLeft, new Vector2(RequestRowSpace, PageTop), HintHeight);
            view.ConversationName = SocialUiFactory.CreateText(page, "Name", string.Empty, 18,
                SocialUiFactory.AccentColor, TextAnchor.MiddleLeft,
                SocialUiFactory.TopLeft, new Vector2(ConversationTextLeft, -126f),
                new Vector2(188f, 20f));
            // Three parts of one line, independently colored; each is shown
            // only while it has text.
            view._conversationStatus = CreateConversationPart(page, "Status");
            view._conversationLevel = CreateConversationPart(page, "Level");
            view._conversationBiome = CreateConversationPart(page, "Biome");
            // Overflow keeps status and level on one line, so their preferredWidth is the full
            // text width used to place the next part. Only the biome shrinks.
            view._conversationStatus.horizontalOverflow = HorizontalWrapMode.Overflow;
            view._conversationLevel.horizontalOverflow = HorizontalWrapMode.Overflow;
            SocialUiFactory.ShrinkToFit(view._conversationBiome);

            // The input row anchors at the bottom and the hint above it; the
            // messages list fills the rest.
            const float inputBottom = -502f;
            // hintTop is -502 + 34 + 4 = -464, so the hint fills the band just above the input
            // row.
            float hintTop = inputBottom + HintHeight + 4f;
            const float historyTop = -172f;
            // History height is -172 minus -464 minus 4, which is 288 units between the name row
            // and the hint.
            view.MessageHistory = SocialUiFactory.CreateScrollList(page, "History",
                new Vector2(0f, historyTop), new Vector2(ContentWidth, historyTop - hintTop - 4f));
            view.ConversationHint = SocialUiFactory.CreateText(page, "Hint",
                string.Empty, 13, SocialUiFactory.MutedTextColor, TextAnchor.MiddleLeft,
                SocialUiFactory.TopCenter, new Vector2(0f, hintTop),
                new Vector2(ContentWidth, HintHeight));
            // The input is 260 - 84 - 8 = 168 wide, leaving an 8-unit gap before the
            // right-anchored Send button.
            view.MessageInput = SocialUiFactory.CreateInputField(page,
                "MessageInput", SocialUiFactory.TopLeft, new Vector2(Margin, inputBottom),
                new Vector2(ContentWidth - SendWidth - 8f, InputHeight));
            view.MessageInput.characterLimit = 200;
            view.SendButton = SocialUiFactory.CreateButton(page, "Send", string.Empty,
                SocialUiFactory.TopRight, new Vector2(-Margin, inputBottom), new Vector2(SendWidth, InputHeight));
        }

        private static Text CreateConversationPart(Transform page, string name) =>
            SocialUiFactory.CreateText(page, name, string.Empty, SocialUiFactory.DetailFontSize,
                SocialUiFactory.MutedTextColor, TextAnchor.MiddleLeft, SocialUiFactory.TopLeft,
                new Vector2(ConversationTextLeft, ConversationDetailTop),
                new Vector2(ConversationTextRight - ConversationTextLeft, ConversationDetailHeight));

        /// <summary>Places the conversation parts left to right: empty parts
        /// hide, the colored level sits flush after the status, and the
        /// biome fills whatever is left of the line, shrinking to fit.</summary>
        public void SetConversationDetail(string status, string level, string biome)
        {
            // Example: a status 40.3 wide takes 41 units, moving the cursor from 92 to 141. An
            // empty level leaves the cursor at 141. The biome then starts at 141 with 139 of
            // width. The arguments must not be null, because each one's Length is read.
            float cursor = PlaceConversationPart(_conversationStatus, status, ConversationTextLeft);
            cursor = PlaceConversationPart(_conversationLevel, level, cursor);
            _conversationBiome.text = biome;
            _conversationBiome.gameObject.SetActive(biome.Length > 0);
            // Mathf.Max keeps the biome's width at zero, never negative, when the status and level
            // run past the right edge at 280.
            SocialUiFactory.Place(_conversationBiome.gameObject,
                SocialUiFactory.TopLeft, new Vector2(cursor, ConversationDetailTop),
                new Vector2(Mathf.Max(0f, ConversationTextRight - cursor), ConversationDetailHeight));
        }

        /// <summary>Sets one part and sizes it to its content so the next
        /// part can sit flush after it; returns the next free left.</summary>
        private static float PlaceConversationPart(Text part, string text, float left)
        {
            part.text = text;
            // An empty part is hidden and returns left unchanged, so the next part takes its place
            // with no extra gap.
            bool shown = text.Length > 0;
            part.gameObject.SetActive(shown);
            if (!shown)
            {
                return left;
            }
            // Rounded up to whole units so the measured text fits inside its box. The 8 added on
            // return is the gap before the next part.
            float width = Mathf.Ceil(part.preferredWidth);
            SocialUiFactory.Place(part.gameObject, SocialUiFactory.TopLeft,
                new Vector2(left, ConversationDetailTop), new Vector2(width, ConversationDetailHeight));
            return left + width + 8f;
        }

        private static void BuildStatusMenu(SocialWindowView view, Transform root)
        {
            // For three statuses this is 3 * 40 + 4 = 124 units tall.
            float menuHeight = ChoosableStatuses.Length * 40f + 4f;
            // The menu's top is at -56 - 60 - 2 = -118, two units below the summary strip, aligned
            // to the left margin.
            Image menu = SocialUiFactory.CreateImage(root, "StatusMenu",
                SocialUiFactory.MenuColor, SocialUiFactory.TopLeft,
                new Vector2(Margin, SummaryTop - SummaryHeight - 2f),
                new Vector2(170f, menuHeight), SocialUiFactory.RoundedPanelSprite, true);
            view.StatusOptions = new Button[ChoosableStatuses.Length];
            for (int i = 0; i < ChoosableStatuses.Length; i++)
            {
                // Options stack at y -4, -44, -84, each 36 tall with 4 units between. The button's
                // name carries the status it stands for.
                Button option = SocialUiFactory.CreateButton(menu.transform, "Status_" + ChoosableStatuses[i],
                    string.Empty, SocialUiFactory.TopCenter,
                    new Vector2(0f, -4f - i * 40f), new Vector2(162f, HeaderButtonSize));
                SocialUiFactory.CreateImage(option.transform, "Dot", PresenceDisplay.ColorOf(ChoosableStatuses[i]),
                    SocialUiFactory.MiddleLeft, new Vector2(12f, 0f), new Vector2(12f, 12f), SocialIcons.Circle, false);
                // StatusOptions keeps the index order of ChoosableStatuses, which
                // ApplyStaticLabels relies on to caption each button.
                view.StatusOptions[i] = option;
            }
            view.StatusMenu = menu.gameObject;
            // Starts hidden. Other code shows the menu.
            view.StatusMenu.SetActive(false);
        }

        /// <summary>
        /// Lays out the friends page's blocks under the tabs - a "Pending" list
        /// (own header) only while there is a request, then the friends list.
        /// </summary>
        public void LayoutFriendsPage(int requestCount, bool withTabs)
        {
            // Example with tabs and 3 requests: the header sits at -164, and the list at -194 is
            // min(3, 2) * 50 + 8 = 108 tall. The friends header is then at -310 and its list at
            // -340, 200 tall. With no requests and no tabs, the friends list starts at -158 and is
            // 382 tall. A count of zero or less hides the pending block.
            bool hasRequests = requestCount > 0;
            RequestsHeader.gameObject.SetActive(hasRequests);
            RequestsList.Root.SetActive(hasRequests);
            // Without tabs the blocks start at PageTop, taking the space the tab bar would use.
            float cursor = withTabs ? ListTop : PageTop;
            if (hasRequests)
            {
                PlaceHeader(RequestsHeader, null, cursor);
                cursor -= 30f;
                float requestsHeight = Mathf.Min(requestCount, MaxVisibleRequests) * RequestRowSpace + 8f;
                SocialUiFactory.Place(RequestsList.Root, SocialUiFactory.TopCenter,
                    new Vector2(0f, cursor), new Vector2(ContentWidth, requestsHeight));
                cursor -= requestsHeight + 8f;
            }
            PlaceHeader(FriendsHeader, AddFriendButton, cursor);
            cursor -= 30f;
            // The friends list always stretches down to ListBottom, taking whatever height the
            // blocks above leave.
            SocialUiFactory.Place(FriendsList.Root, SocialUiFactory.TopCenter,
                new Vector2(0f, cursor), new Vector2(ContentWidth, cursor - ListBottom));
        }

        public void ApplyStaticLabels()
        {
            // This is public so the captions can be set again after construction, for example
            // after a language change.
            Title.text = SocialLocalization.T("socialsystem_ui_title");
            SocialUiFactory.SetCaption(SendButton, SocialLocalization.T("socialsystem_ui_send"));
            SocialUiFactory.SetPlaceholder(MessageInput, SocialLocalization.T("socialsystem_ui_message_placeholder"));
            SocialUiFactory.AddTooltip(AddFriendButton.gameObject, SocialLocalization.T("socialsystem_ui_add_friend_title"));
            ViewTabs?.ApplyLabels();
            SocialUiFactory.AddTooltip(BackButton.gameObject, SocialLocalization.T("socialsystem_ui_back"));
            for (int i = 0; i < ChoosableStatuses.Length; i++)
            {
                // Each status button's caption comes from the same PresenceDisplay that colors its
                // dot.
                SocialUiFactory.SetCaption(StatusOptions[i], PresenceDisplay.Label(ChoosableStatuses[i]));
            }
        }

        private static Text CreateHeader(Transform page, string name) =>
            SocialUiFactory.CreateListHeader(page, name, ContentWidth);

        /// <summary>
        /// A null plusButton places a header with no add button, as the requests and guild headers
        /// use it.
        /// </summary>
        private static void PlaceHeader(Text header, Button plusButton, float top) =>
            SocialUiFactory.PlaceListHeader(header, plusButton, top, ContentWidth);
    }
}
