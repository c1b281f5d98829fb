/*
 * Builds a Unity UI guild window and then lays it out: a wood panel with a title, a close and a
 * leave button, three tab pages (general, members, election) and three dialogs. The static Build
 * creates every object once, with most panels left at placeholder positions, and keeps references
 * in fields and properties. Callers then fill in texts and call Layout and the LayoutGeneral,
 * LayoutMembers or LayoutElection methods. These stack the visible panels downward from a fixed
 * top by subtracting each panel's height plus Gap from a running `top`. Several layout steps
 * decide visibility from current text lengths or activeSelf flags, so texts and row counts must be
 * set before the matching layout call.
 */
using M2Core.UI;
using SocialSystem.Core.Guilds;
using UnityEngine;
using UnityEngine.UI;

namespace SocialSystem.UI
{
    /// <summary>
    /// One guild window with three tabs.
    /// </summary>
    internal sealed class GuildWindowView : IWindowView
    {
        /// <summary>
        /// A labeled value. `Fact.Bar` exists only when the fact has a bar.
        /// </summary>
        internal sealed class Fact
        {
            /// <summary>
            /// Private, so rows come only from Build, which wires every part before the row is
            /// used.
            /// </summary>
            private Fact(GameObject root, Text label, Text value, RectTransform bar, Image icon) { Root = root; Label = label; Value = value; Bar = bar; Icon = icon; }
            public GameObject Root { get; }
            public Text Label { get; }
            public Text Value { get; }
            public RectTransform Bar { get; }
            public Image Icon { get; }

            /// <summary>
            /// Lays a row out left to right: the label at x = 12, an optional icon just after the
            /// label, and the value right-aligned 12 from the right edge. The label is 140 wide, or
            /// 114 when an icon follows it. Worked example with icon: the icon is offset 12 + 114 +
            /// 4 = 130. Optional parts stay null when their flag is false.
            /// </summary>
            public static Fact Build(Transform panel, string name, bool withBar = false, bool withIcon = false)
            {
                var root = SocialUiFactory.CreatePage(panel, name);
                var labelWidth = withIcon ? IconLabelWidth : FactLabelWidth;
                var label = SocialUiFactory.CreateText(root.transform, "Label", string.Empty, FactFontSize, SocialUiFactory.MutedTextColor, TextAnchor.MiddleLeft,
                    SocialUiFactory.MiddleLeft, new Vector2(FactPadding * 2f, 0f), new Vector2(labelWidth, FactHeight));
                var icon = withIcon
                    ? SocialUiFactory.CreateImage(root.transform, "Icon", SocialUiFactory.MutedTextColor, SocialUiFactory.MiddleLeft,
                        new Vector2(FactPadding * 2f + labelWidth + IconGap, 0f), new Vector2(FactIconSize, FactIconSize), null, raycastTarget: false)
                    : null;
                // An icon row starts with its icon hidden, so the icon shows only once a caller
                // activates it.
                icon?.gameObject.SetActive(false);
                // A bar row has a value only 56 wide, which leaves the middle of the row to the
                // bar; otherwise the value gets FactValueWidth (216).
                var value = SocialUiFactory.CreateText(root.transform, "Value", string.Empty, FactFontSize, Color.white, TextAnchor.MiddleRight,
                    SocialUiFactory.MiddleRight, new Vector2(-FactPadding * 2f, 0f), new Vector2(withBar ? FactBarValueWidth : FactValueWidth, FactHeight));
                // The bar is offset FactBarWidth (152) from the left, which is where a 140-wide
                // label starting at 12 ends.
                var bar = withBar ? SocialUiFactory.CreateBar(root.transform, "Bar", SocialUiFactory.AccentColor, SocialUiFactory.MiddleLeft, new Vector2(FactBarWidth, 0f), new Vector2(FactBarWidth, FactBarHeight)) : null;
                // Both texts shrink to fit, so a long localized label or value stays inside its
                // fixed box.
                SocialUiFactory.ShrinkToFit(label);
                SocialUiFactory.ShrinkToFit(value);
                return new Fact(root, label, value, bar, icon);
            }
        }

        /// <summary>
        /// One election criterion: a check once it is met, a cross while it is
        /// not, so the player can see what is still missing.
        /// </summary>
        internal sealed class Criterion
        {
            /// <summary>
            /// Private; Build is the only way to create a criterion row.
            /// </summary>
            private Criterion(GameObject root, Image mark, Text text) { Root = root; _mark = mark; _text = text; }
            public GameObject Root { get; }
            private readonly Image _mark;
            private readonly Text _text;

            /// <summary>
            /// Creates the row hidden, so ShowCriteria alone decides how many of the MaxCriteria
            /// rows appear. The mark starts as a check sprite until Set runs.
            /// </summary>
            public static Criterion Build(Transform panel, string name)
            {
                var root = SocialUiFactory.CreatePage(panel, name);
                var mark = SocialUiFactory.CreateImage(root.transform, "Mark", Color.white, SocialUiFactory.MiddleLeft,
                    new Vector2(FactPadding * 2f, 0f), new Vector2(CriterionMarkSize, CriterionMarkSize), SocialIcons.Check, raycastTarget: false);
                ReadyIndicator.AddEdge(mark.gameObject);

                var text = SocialUiFactory.CreateText(root.transform, "Text", string.Empty, CriterionFontSize, Color.white, TextAnchor.MiddleLeft,
                    SocialUiFactory.MiddleLeft, new Vector2(CriterionTextLeft, 0f), new Vector2(ContentWidth - 46f, FactHeight));
                SocialUiFactory.ShrinkToFit(text);
                root.SetActive(false);
                return new Criterion(root, mark, text);
            }

            /// <summary>
            /// Met: white text, check sprite and ReadyIndicator.ReadyColor. Unmet: muted text,
            /// cross sprite and UnmetMarkColor. Text and mark change together, so one call fully
            /// updates the row.
            /// </summary>
            public void Set(string text, bool met)
            {
                _text.text = text;
                _text.color = met ? Color.white : SocialUiFactory.MutedTextColor;
                _mark.sprite = met ? SocialIcons.Check : SocialIcons.Cross;
                _mark.color = met ? ReadyIndicator.ReadyColor : UnmetMarkColor;
            }
        }

        /// <summary>
        /// Window size and content width are public so callers can place the window. The tab
        /// indices match the order of the three tab keys passed to ValheimTabs.Build.
        /// </summary>
        public const float Width = 420f;
        public const float Height = 560f;
        public const float ContentWidth = 380f;
        public const int GeneralTab = 0;
        public const int MembersTab = 1;
        public const int ElectionTab = 2;
        public static readonly Vector2 Size = new Vector2(Width, Height);

        private const float Margin = 20f;
        private const float HeaderButtonSize = 36f;
        private const float TabsTop = -56f;
        private const float Gap = 8f;
        private const float PageTop = -94f;
        private const float HeadHeight = 78f;
        private const float CompactHeadHeight = 42f;
        private const float HeadPadding = 12f;
        private const float NameWidth = 230f;
        private const float CrownSize = 26f;
        private const float CrownTop = -8f;
        private const float CrownGap = 6f;
        private const float LevelBarWidth = 230f;
        private const float LevelBarHeight = 16f;
        private const float ContributeWidth = 110f;
        private const float ContributeHeight = 32f;
        private const float FactHeight = 22f;
        private const float FactPadding = 6f;
        private const float FactLabelWidth = 140f;
        /// <summary>
        /// 380 - 140 - 4 * 6 = 216: the room left for a value after the label and padding on both
        /// sides.
        /// </summary>
        private const float FactValueWidth = ContentWidth - FactLabelWidth - FactPadding * 4f;
        private const float IconLabelWidth = 114f;
        private const float IconGap = 4f;
        private const float FactIconSize = 18f;
        private const float MessagePadding = 10f;
        private const float ActionHeight = 34f;
        /// <summary>
        /// Lists and the message box stretch down to this y, 20 above the bottom of the 560-high
        /// window.
        /// </summary>
        private const float ListBottom = -540f;
        private const float InviteSize = 28f;
        private const float HeaderSpace = 30f;
        private const float FactBarValueWidth = 56f;
        private const float FactBarWidth = 152f;
        private const float FactBarHeight = 12f;
        private const int FactFontSize = 14;
        /// <summary>
        /// Scales the red, green and blue of NotReadyColor by 0.75 and keeps its alpha, so an unmet
        /// mark is a dimmer version of that color.
        /// </summary>
        private static readonly Color UnmetMarkColor = ReadyIndicator.NotReadyColor * new Color(0.75f, 0.75f, 0.75f, 1f);
        private static readonly Color MessageColor = new Color(0.96f, 0.92f, 0.84f);

        // Election
        private const int StepCount = 3;
        private const float StepHeight = 26f;
        private const int StepFontSize = 16;
        /// <summary>
        /// (380 - 24) / 3 ≈ 118.67: each of the three step columns, with the arrow space included.
        /// </summary>
        private const float StepColumn = (ContentWidth - FactPadding * 4f) / StepCount;
        private const float StepArrowWidth = 16f;
        private const string StepArrow = "›";
        private const float ElectionLineHeight = 20f;
        private const int ElectionLineFontSize = 14;
        private const int MaxResultRows = 4;
        private const int MaxCriteria = 5;
        private const float CriterionMarkSize = 16f;
        private const float CriterionTextLeft = 34f;
        private const int CriterionFontSize = 13;
        /// <summary>
        /// Page roots that Layout switches on and off; _tabsRoot holds the tab strip.
        /// </summary>
        private GameObject _tabsRoot;
        private GameObject _generalPage;
        private GameObject _membersPage;
        private GameObject _electionPage;

        // General
        private RectTransform _head, _factsPanel;
        /// <summary>
        /// Order matters: PlaceLines stacks the active facts in array order, so Founded, Jarl and
        /// Election appear top to bottom.
        /// </summary>
        private Fact[] _facts;
        private GameObject _messageBox;
        private RectTransform _stepsPanel, _resultPanel, _electionFactsPanel;
        private RectTransform _criteriaPanel;
        private Text[] _steps;
        private Fact[] _electionFacts;
        /// <summary>
        /// Private; instances come only from Build.
        /// </summary>
        private GuildWindowView() { }

        public GameObject Root { get; private set; }
        public RectTransform RootRect => (RectTransform)Root.transform;
        public Text Title { get; private set; }
        public Button CloseButton { get; private set; }
        public Button LeaveButton { get; private set; }
        public ValheimTabs ViewTabs { get; private set; }

        // General
        public Text GuildName { get; private set; }
        public Image Crown { get; private set; }
        public Text LevelText { get; private set; }
        public RectTransform LevelBar { get; private set; }
        public Text LevelProgress { get; private set; }
        public Text MembersText { get; private set; }
        public Button ContributeButton { get; private set; }
        public Fact Founded { get; private set; }
        public Fact Jarl { get; private set; }
        public Fact Election { get; private set; }
        public Text MessageHeader { get; private set; }
        public Text MessageText { get; private set; }
        public Button MessageButton { get; private set; }

        // Members
        public Text ListHeader { get; private set; }
        public Button InviteButton { get; private set; }
        public ScrollList List { get; private set; }
        public Button ActionButton { get; private set; }

        // Election
        public Text ElectionTime { get; private set; }
        public Fact[] ResultRows { get; private set; }
        public Text ResultTurnout { get; private set; }
        public Text ResultUnopposed { get; private set; }
        public Fact ElectionJarl { get; private set; }
        public Fact ElectionVoters { get; private set; }
        public Fact ElectionTally { get; private set; }
        public Text ElectionHint { get; private set; }
        public Text CriteriaHead { get; private set; }
        public Criterion[] Criteria { get; private set; }
        public Button ElectionButton { get; private set; }
        public Text CandidatesHeader { get; private set; }
        public ScrollList CandidateList { get; private set; }

        public NameInputDialog NameDialog { get; private set; }
        public ConfirmDialog ConfirmDialog { get; private set; }
        public TextInputDialog TextDialog { get; private set; }
        public WindowFlyIn FlyIn { get; private set; }

        /// <summary>
        /// Builds the whole window in one pass. The pages are built before the dialogs, so the
        /// dialogs are later siblings and Unity UI draws them over the pages. ApplyStaticLabels
        /// runs last because it writes into objects that all the Build steps create.
        /// </summary>
        public static GuildWindowView Build(Transform parent, Vector2 anchoredPosition)
        {
            var view = new GuildWindowView();
            view.Root = UiPanel.CreateWood(parent, UiPlacement.At(SocialUiFactory.BottomLeft, Size), true).gameObject;
            view.Root.name = "SocialSystem_GuildWindow";
            // PlaceWindow puts the window at zero offset from the bottom-left anchor; the next
            // line then moves it to the caller's position.
            SocialUiFactory.PlaceWindow(view.Root, SocialUiFactory.BottomLeft, Vector2.zero, Size);
            view.RootRect.anchoredPosition = anchoredPosition;
            view.FlyIn = view.Root.AddComponent<WindowFlyIn>();

            var root = view.Root.transform;
            view.Title = SocialUiFactory.CreateText(root, "Title", string.Empty, 24, SocialUiFactory.AccentColor, TextAnchor.MiddleLeft,
                SocialUiFactory.TopLeft, new Vector2(Margin, -14f), new Vector2(ContentWidth - HeaderButtonSize, HeaderButtonSize), SocialUiFactory.HeaderFont);
            view.CloseButton = SocialUiFactory.CreateButton(root, "Close", "X", SocialUiFactory.TopRight, new Vector2(-14f, -14f), new Vector2(HeaderButtonSize, HeaderButtonSize));
            view.LeaveButton = SocialUiFactory.CreateHeaderIconButton(root, "Leave", SocialIcons.Leave, 1, 20f, HeaderButtonSize);

            BuildTabs(view, root);
            BuildGeneral(view, root);
            BuildMembers(view, root);
            BuildElection(view, root);

            view.NameDialog = NameInputDialog.Build(root, ContentWidth);
            view.TextDialog = TextInputDialog.Build(root, ContentWidth);
            view.ConfirmDialog = SocialSystem.UI.ConfirmDialog.Build(root, ContentWidth);
            view.ApplyStaticLabels();
            return view;
        }

        private static void BuildTabs(GuildWindowView view, Transform root)
        {
            view._tabsRoot = SocialUiFactory.CreatePage(root, "Tabs");
            // Tab order fixes the indices: general 0, members 1, election 2, matching GeneralTab,
            // MembersTab and ElectionTab.
            view.ViewTabs = ValheimTabs.Build(view._tabsRoot.transform, new Vector2(Margin, TabsTop), ContentWidth,
                "socialsystem_ui_guild_tab_general", "socialsystem_ui_guild_tab_members", "socialsystem_ui_guild_tab_election");
        }

        private static void BuildGeneral(GuildWindowView view, Transform root)
        {
            view._generalPage = SocialUiFactory.CreatePage(root, "GeneralPage");
            var page = view._generalPage.transform;
            BuildHead(view, page);

            // The facts panel starts at FactHeight; LayoutGeneral resizes it to the facts that are
            // active.
            view._factsPanel = CreatePanel(page, "Facts").rectTransform;
            view.Founded = Fact.Build(view._factsPanel, "Founded");
            view.Jarl = Fact.Build(view._factsPanel, "Jarl");
            view.Election = Fact.Build(view._factsPanel, "Election");
            view._facts = new[] { view.Founded, view.Jarl, view.Election };

            // The header, box and text start at zero offsets or sizes; LayoutGeneral places them
            // and sizes the box.
            view.MessageHeader = SocialUiFactory.CreateListHeader(page, "MessageHeader", ContentWidth);
            // The only panel created with raycastTarget true, because it also serves as the
            // message button's target graphic.
            var messageBox = CreatePanel(page, "Message", true);
            view._messageBox = messageBox.gameObject;
            view.MessageText = SocialUiFactory.CreateText(messageBox.transform, "Text", string.Empty, StepFontSize, MessageColor, TextAnchor.UpperLeft,
                SocialUiFactory.TopLeft, Vector2.zero, Vector2.zero);
            var textRect = view.MessageText.rectTransform;
            // Stretches the text over the whole box with a 10-pixel inset on every side, so it
            // follows the box's size instead of a fixed size.
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = new Vector2(MessagePadding, MessagePadding);
            textRect.offsetMax = new Vector2(-MessagePadding, -MessagePadding);
            SocialUiFactory.ShrinkToFit(view.MessageText);
            // Makes the whole message box clickable.
            view.MessageButton = messageBox.gameObject.AddComponent<Button>();
            view.MessageButton.targetGraphic = messageBox;
            var colors = view.MessageButton.colors;
            // A disabled message button keeps its normal tint instead of greying out the box.
            colors.disabledColor = colors.normalColor;
            view.MessageButton.colors = colors;
        }

        private static void BuildHead(GuildWindowView view, Transform page)
        {
            view._head = CreatePanel(page, "Head").rectTransform;
            var head = view._head.transform;
            // Name and crown share the same offset here; PlaceCrown moves the crown to just after
            // the name's rendered width.
            view.GuildName = SocialUiFactory.CreateText(head, "Name", string.Empty, 20, Color.white, TextAnchor.MiddleLeft,
                SocialUiFactory.TopLeft, new Vector2(HeadPadding, -8f), new Vector2(NameWidth, 26f));
            view.Crown = SocialUiFactory.CreateImage(head, "Crown", Color.white, SocialUiFactory.TopLeft,
                new Vector2(HeadPadding, -8f), new Vector2(CrownSize, CrownSize), SocialIcons.GuildCrown, raycastTarget: true);

            view.LevelText = SocialUiFactory.CreateText(head, "Level", string.Empty, ElectionLineFontSize, SocialUiFactory.MutedTextColor, TextAnchor.MiddleLeft,
                SocialUiFactory.TopLeft, new Vector2(HeadPadding, -36f), new Vector2(NameWidth, 18f));
            view.LevelBar = SocialUiFactory.CreateBar(head, "LevelBar", SocialUiFactory.AccentColor, SocialUiFactory.TopLeft,
                new Vector2(HeadPadding, -55f), new Vector2(LevelBarWidth, LevelBarHeight));
            // Parented to the bar's parent instead of the bar, so the text sits over the bar and
            // is hidden with it when LayoutGeneral deactivates that parent.
            view.LevelProgress = SocialUiFactory.CreateText(view.LevelBar.parent, "Progress", string.Empty, 12, Color.white, TextAnchor.MiddleCenter,
                SocialUiFactory.Center, Vector2.zero, new Vector2(LevelBarWidth, LevelBarHeight));

            view.MembersText = SocialUiFactory.CreateText(head, "Members", string.Empty, 13, SocialUiFactory.MutedTextColor, TextAnchor.MiddleRight,
                SocialUiFactory.TopRight, new Vector2(-HeadPadding, -10f), new Vector2(ContributeWidth + 20f, 20f));
            view.ContributeButton = SocialUiFactory.CreateButton(head, "Contribute", string.Empty, SocialUiFactory.TopRight,
                new Vector2(-10f, -36f), new Vector2(ContributeWidth, ContributeHeight));
        }

        private static void BuildMembers(GuildWindowView view, Transform root)
        {
            view._membersPage = SocialUiFactory.CreatePage(root, "MembersPage");
            var page = view._membersPage.transform;
            view.ListHeader = SocialUiFactory.CreateListHeader(page, "ListHeader", ContentWidth);
            // Created at zero offset; LayoutMembers positions the list header and passes this
            // button only when it is active.
            view.InviteButton = SocialUiFactory.CreateIconButton(page, "Invite", SocialIcons.Plus,
                SocialUiFactory.TopCenter, Vector2.zero, InviteSize);
            view.List = SocialUiFactory.CreateScrollList(page, "List", Vector2.zero, new Vector2(ContentWidth, 100f));
            // Top at -540 + 34 = -506 with height 34, so the button ends at ListBottom.
            // LayoutMembers shortens the list to make room for it.
            view.ActionButton = SocialUiFactory.CreateButton(page, "Action", string.Empty, SocialUiFactory.TopCenter,
                new Vector2(0f, ListBottom + ActionHeight), new Vector2(ContentWidth, ActionHeight));
        }

        /// <summary>
        /// Builds every election element once, with fixed pool sizes: 3 steps, 4 result rows and 5
        /// criteria. LayoutElection later places only what is visible.
        /// </summary>
        private static void BuildElection(GuildWindowView view, Transform root)
        {
            view._electionPage = SocialUiFactory.CreatePage(root, "ElectionPage");
            var page = view._electionPage.transform;

            // One strip of the cycle; `ShowStep` brightens the step in progress.
            view._stepsPanel = CreatePanel(page, "Steps").rectTransform;
            view._steps = new Text[StepCount];
            for (int i = 0; i < view._steps.Length; i++)
            {
                // Steps and arrows share one strip, so the columns stay clear of each other.
                var x = FactPadding * 2f + i * StepColumn;
                view._steps[i] = SocialUiFactory.CreateText(view._stepsPanel, "Step" + i, string.Empty, StepFontSize, SocialUiFactory.MutedTextColor, TextAnchor.MiddleCenter,
                    SocialUiFactory.TopLeft, new Vector2(x + StepArrowWidth / 2f, -(FactPadding)), new Vector2(StepColumn - StepArrowWidth, StepHeight));
                SocialUiFactory.ShrinkToFit(view._steps[i]);
                // No arrow before the first step.
                if (i > 0)
                {
                    SocialUiFactory.CreateText(view._stepsPanel, "Arrow" + i, StepArrow, StepFontSize, SocialUiFactory.MutedTextColor, TextAnchor.MiddleCenter,
                        SocialUiFactory.TopLeft, new Vector2(x - StepArrowWidth / 2f, -FactPadding), new Vector2(StepArrowWidth, StepHeight));
                }
            }
            // Sits one step row below the strip top, at -6 - 26 = -32. LayoutElection shows it
            // only when its text is not empty.
            view.ElectionTime = SocialUiFactory.CreateText(view._stepsPanel, "Time", string.Empty, ElectionLineFontSize, SocialUiFactory.MutedTextColor, TextAnchor.MiddleCenter,
                SocialUiFactory.TopCenter, new Vector2(0f, -FactPadding - StepHeight), new Vector2(ContentWidth - FactPadding * 4f, ElectionLineHeight));

            // Result rows with the turnout line, or the unopposed note.
            view._resultPanel = CreatePanel(page, "Result").rectTransform;
            // Result rows carry both a bar and an icon, and their labels are white instead of
            // muted so candidate names stand out.
            view.ResultRows = new Fact[MaxResultRows];
            for (int i = 0; i < view.ResultRows.Length; i++)
            {
                view.ResultRows[i] = Fact.Build(view._resultPanel, "Candidate" + i, withBar: true, withIcon: true);
                view.ResultRows[i].Label.color = Color.white;
            }
            // Turnout and the unopposed note start at zero offset; PlaceResult decides which one
            // shows and where.
            view.ResultTurnout = SocialUiFactory.CreateText(view._resultPanel, "Turnout", string.Empty, ElectionLineFontSize, SocialUiFactory.MutedTextColor, TextAnchor.MiddleLeft,
                SocialUiFactory.TopLeft, Vector2.zero, new Vector2(ContentWidth - FactPadding * 4f, FactHeight));
            SocialUiFactory.ShrinkToFit(view.ResultTurnout);
            view.ResultUnopposed = SocialUiFactory.CreateText(view._resultPanel, "Unopposed", string.Empty, ElectionLineFontSize, Color.white, TextAnchor.MiddleLeft,
                SocialUiFactory.TopLeft, Vector2.zero, new Vector2(ContentWidth - FactPadding * 4f, FactHeight));

            view._electionFactsPanel = CreatePanel(page, "ElectionFacts").rectTransform;
            view.ElectionJarl = Fact.Build(view._electionFactsPanel, "Jarl");
            view.ElectionVoters = Fact.Build(view._electionFactsPanel, "Voters");
            // Only the tally row has a bar.
            view.ElectionTally = Fact.Build(view._electionFactsPanel, "Tally", withBar: true);
            view._electionFacts = new[] { view.ElectionJarl, view.ElectionVoters, view.ElectionTally };

            view._criteriaPanel = CreatePanel(page, "Criteria").rectTransform;
            // The head takes row 0 of the criteria panel; PlaceCriteria starts the criterion rows
            // at row 1.
            view.CriteriaHead = SocialUiFactory.CreateText(view._criteriaPanel, "Head", string.Empty, CriterionFontSize, SocialUiFactory.MutedTextColor, TextAnchor.MiddleLeft,
                SocialUiFactory.TopLeft, new Vector2(FactPadding * 2f, -FactPadding), new Vector2(ContentWidth - FactPadding * 4f, FactHeight));
            SocialUiFactory.ShrinkToFit(view.CriteriaHead);
            view.Criteria = new Criterion[MaxCriteria];
            for (int i = 0; i < view.Criteria.Length; i++)
            {
                view.Criteria[i] = Criterion.Build(view._criteriaPanel, "Criterion" + i);
            }

            // The hint, button, header and list are placed by LayoutElection, which also hides
            // them when they are empty or unused.
            view.ElectionHint = SocialUiFactory.CreateText(page, "Hint", string.Empty, ElectionLineFontSize, SocialUiFactory.MutedTextColor, TextAnchor.MiddleLeft,
                SocialUiFactory.TopCenter, Vector2.zero, new Vector2(ContentWidth, ElectionLineHeight));
            view.ElectionButton = SocialUiFactory.CreateButton(page, "ElectionAction", string.Empty, SocialUiFactory.TopCenter,
                Vector2.zero, new Vector2(ContentWidth, ActionHeight));
            view.CandidatesHeader = SocialUiFactory.CreateListHeader(page, "CandidatesHeader", ContentWidth);
            view.CandidateList = SocialUiFactory.CreateScrollList(page, "Candidates", Vector2.zero, new Vector2(ContentWidth, 100f));
        }

        /// <summary>
        /// Panels default to content width and one fact height; the layout methods resize them. By
        /// default they do not catch raycasts, so they don't block clicks on what lies behind.
        /// </summary>
        private static Image CreatePanel(Transform page, string name, bool raycastTarget = false) =>
            SocialUiFactory.CreateImage(page, name, SocialUiFactory.PanelColor, SocialUiFactory.TopCenter,
                Vector2.zero, new Vector2(ContentWidth, FactHeight), SocialUiFactory.RoundedPanelSprite, raycastTarget);

        /// <summary>Either shows the guild's pages or asks the player to found one.</summary>
        public void Layout(bool inGuild, int tab)
        {
            // Outside a guild, the tabs, the leave button and the general and election pages hide,
            // and the members page shows whatever tab is passed. ViewTabs.Select still receives
            // the tab.
            _tabsRoot.SetActive(inGuild);
            LeaveButton.gameObject.SetActive(inGuild);
            _generalPage.SetActive(inGuild && tab == GeneralTab);
            _membersPage.SetActive(!inGuild || tab == MembersTab);
            _electionPage.SetActive(inGuild && tab == ElectionTab);
            ViewTabs.Select(tab);
        }

        /// <summary>
        /// Places the roster header and list; outside a guild the list starts under
        /// the title and leaves room for the action button.
        /// </summary>
        public void LayoutMembers(bool inGuild, bool showInvite)
        {
            // The action button shows only outside a guild; invite needs both membership and
            // showInvite.
            ActionButton.gameObject.SetActive(!inGuild);
            InviteButton.gameObject.SetActive(inGuild && showInvite);
            // Outside a guild the tab strip is hidden, so the header moves up to the tabs' y (-56)
            // instead of -94.
            var top = inGuild ? PageTop : TabsTop;
            // Reads InviteButton.activeSelf, just set above, to decide whether the header reserves
            // room for the button.
            SocialUiFactory.PlaceListHeader(ListHeader, InviteButton.gameObject.activeSelf ? InviteButton : null, top, ContentWidth);
            top -= HeaderSpace;
            // Worked example: in a guild top = -124 and bottom = -540, so the list height is 416.
            // Outside a guild, top = -86 and bottom = -540 + 34 + 8 = -498, so the height is 412.
            var bottom = inGuild ? ListBottom : ListBottom + ActionHeight + Gap;
            SocialUiFactory.Place(List.Root, SocialUiFactory.TopCenter, new Vector2(0f, top), new Vector2(ContentWidth, top - bottom));
        }

        /// <summary>
        /// Shows the first `count` rows and hides the rest. A count of zero or less hides all; a
        /// count above the pool size shows all.
        /// </summary>
        public void ShowCriteria(int count)
        {
            for (int i = 0; i < Criteria.Length; i++) Criteria[i].Root.SetActive(i < count);
        }

        /// <summary>
        /// Same rule as ShowCriteria, for the result rows. PlaceResult hides them all in the
        /// unopposed case, so callers must show rows again afterwards.
        /// </summary>
        public void ShowResultRows(int count)
        {
            for (int i = 0; i < ResultRows.Length; i++) ResultRows[i].Root.SetActive(i < count);
        }

        /// <summary>Lays out the election page as its facts allow, just as the General card is laid out.</summary>
        public void LayoutElection(bool jarlShown, bool votersShown, bool tallyShown, bool buttonShown, bool running)
        {
            // Visibility follows the text, so ElectionTime.text must be set before this call.
            var shownTime = ElectionTime.text.Length > 0;
            ElectionTime.gameObject.SetActive(shownTime);
            // 12 + 26 + 20 = 58 with the time line, 38 without it; the first following panel then
            // starts at -94 - 58 - 8 = -160.
            var stepsHeight = FactPadding * 2f + StepHeight + (shownTime ? ElectionLineHeight : 0f);
            SocialUiFactory.Place(_stepsPanel.gameObject, SocialUiFactory.TopCenter, new Vector2(0f, PageTop), new Vector2(ContentWidth, stepsHeight));
            var top = PageTop - stepsHeight - Gap;
            // Each Place step returns the height it used plus Gap, or 0 when nothing shows, so
            // hidden panels leave no space.
            top -= PlaceResult(top);
            // Set before PlaceFacts, because PlaceLines skips rows whose activeSelf is false.
            ElectionJarl.Root.SetActive(jarlShown);
            ElectionVoters.Root.SetActive(votersShown);
            ElectionTally.Root.SetActive(tallyShown);
            top -= PlaceFacts(_electionFactsPanel, _electionFacts, top);

            // The criteria row counts come from the last ShowCriteria call.
            top -= PlaceCriteria(top);

            ElectionButton.gameObject.SetActive(buttonShown);
            if (buttonShown)
            {
                SocialUiFactory.Place(ElectionButton.gameObject, SocialUiFactory.TopCenter, new Vector2(0f, top), new Vector2(ContentWidth, ActionHeight));
                top -= ActionHeight + Gap;
            }

            var shownHint = ElectionHint.text.Length > 0;
            ElectionHint.gameObject.SetActive(shownHint);
            if (shownHint)
            {
                // At least one line high, rounded up to whole pixels, so a wrapped hint pushes the
                // candidate list down.
                var hintHeight = Mathf.Max(ElectionLineHeight, Mathf.Ceil(ElectionHint.preferredHeight));
                SocialUiFactory.Place(ElectionHint.gameObject, SocialUiFactory.TopCenter, new Vector2(0f, top), new Vector2(ContentWidth, hintHeight));
                top -= hintHeight + Gap;
            }

            CandidatesHeader.gameObject.SetActive(running);
            CandidateList.Root.SetActive(running);
            if (running)
            {
                SocialUiFactory.PlaceListHeader(CandidatesHeader, null, top, ContentWidth);
                top -= HeaderSpace;
                // The candidate list fills the space from its header down to ListBottom.
                SocialUiFactory.Place(CandidateList.Root, SocialUiFactory.TopCenter, new Vector2(0f, top), new Vector2(ContentWidth, top - ListBottom));
            }
        }

        /// <summary>
        /// rows starts at 1 because row 0 belongs to CriteriaHead. This method does not change the
        /// panel's active state. Worked example: with 3 active criteria, rows ends at 4, so the
        /// panel is 88 + 12 = 100 high and the method returns 108.
        /// </summary>
        private float PlaceCriteria(float top)
        {
            var rows = 1;
            foreach (var row in Criteria)
            {
                if (!row.Root.activeSelf) continue;
                SocialUiFactory.Place(row.Root, SocialUiFactory.TopLeft, new Vector2(0f, -FactPadding - rows * FactHeight), new Vector2(ContentWidth, FactHeight));
                rows++;
            }
            return PlacePanel(_criteriaPanel, rows * FactHeight, top);
        }

        /// <summary>
        /// Step i corresponds to ElectionPhase i. While resting, all steps are muted; otherwise
        /// earlier steps are white, the current one uses the accent color and later ones are muted.
        /// Example: current = 1 gives white, accent, muted. A phase value above 2 leaves all three
        /// white.
        /// </summary>
        public void ShowStep(ElectionPhase current, bool resting)
        {
            for (int i = 0; i < _steps.Length; i++)
            {
                _steps[i].color = resting ? SocialUiFactory.MutedTextColor
                    : i < (int)current ? Color.white
                    : i == (int)current ? SocialUiFactory.AccentColor : SocialUiFactory.MutedTextColor;
            }
        }

        /// <summary>Lays out the General page: the head, the facts and the message box below them.</summary>
        public void LayoutGeneral(bool levelsShown, bool canContribute, bool electionShown)
        {
            // The level text and the bar's parent (bar plus progress text) hide together.
            // Contribute also needs levelsShown, so it never shows without the level bar.
            LevelText.gameObject.SetActive(levelsShown);
            LevelBar.parent.gameObject.SetActive(levelsShown);
            ContributeButton.gameObject.SetActive(levelsShown && canContribute);
            Election.Root.SetActive(electionShown);
            // Worked example: with levels shown, the head is 78 high, so facts start at -94 - 78 -
            // 8 = -180. Three facts give a panel 66 + 12 = 78 high and top becomes -266. The
            // header takes 30, so the message box starts at -296 and is 244 high.
            var headHeight = levelsShown ? HeadHeight : CompactHeadHeight;
            SocialUiFactory.Place(_head.gameObject, SocialUiFactory.TopCenter, new Vector2(0f, PageTop), new Vector2(ContentWidth, headHeight));
            var top = PageTop - headHeight - Gap;
            top -= PlaceFacts(_factsPanel, _facts, top);
            SocialUiFactory.PlaceListHeader(MessageHeader, null, top, ContentWidth);
            top -= HeaderSpace;
            SocialUiFactory.Place(_messageBox, SocialUiFactory.TopCenter, new Vector2(0f, top), new Vector2(ContentWidth, top - ListBottom));
        }

        /// <summary>
        /// Hides the panel and returns 0 when no fact is active, so no empty panel or gap is left
        /// behind.
        /// </summary>
        private static float PlaceFacts(RectTransform panel, Fact[] facts, float top)
        {
            var lines = PlaceLines(facts);
            panel.gameObject.SetActive(lines > 0);
            return lines > 0 ? PlacePanel(panel, lines * FactHeight, top) : 0f;
        }

        /// <summary>
        /// Packs the active rows with no holes: the first is at -6, the next at -28, and so on. It
        /// checks activeSelf, the row's own flag, so it works while the page itself is inactive.
        /// </summary>
        private static int PlaceLines(Fact[] facts)
        {
            var lines = 0;
            foreach (var fact in facts)
            {
                if (!fact.Root.activeSelf) continue;
                SocialUiFactory.Place(fact.Root, SocialUiFactory.TopLeft, new Vector2(0f, -FactPadding - lines * FactHeight), new Vector2(ContentWidth, FactHeight));
                lines++;
            }
            return lines;
        }

        /// <summary>Places a panel around its content and returns the space it takes, gap included.</summary>
        private static float PlacePanel(RectTransform panel, float contentHeight, float top)
        {
            // Example: two lines are 44 high, the panel is 56 and the method returns 64.
            var height = contentHeight + FactPadding * 2f;
            SocialUiFactory.Place(panel.gameObject, SocialUiFactory.TopCenter, new Vector2(0f, top), new Vector2(ContentWidth, height));
            return height + Gap;
        }

        private float PlaceResult(float top)
        {
            // A non-empty unopposed note takes priority. Turnout shows only when there is no note
            // and its own text is not empty.
            var unopposed = ResultUnopposed.text.Length > 0;
            ResultUnopposed.gameObject.SetActive(unopposed);
            var turnout = !unopposed && ResultTurnout.text.Length > 0;
            ResultTurnout.gameObject.SetActive(turnout);
            if (unopposed)
            {
                // Hides every result row, so callers must call ShowResultRows again after the note
                // is cleared.
                ShowResultRows(0);
                // At least one fact line high, more when the note wraps.
                var height = Mathf.Max(FactHeight, Mathf.Ceil(ResultUnopposed.preferredHeight));
                SocialUiFactory.Place(ResultUnopposed.gameObject, SocialUiFactory.TopLeft, new Vector2(FactPadding * 2f, -FactPadding), new Vector2(ContentWidth - FactPadding * 4f, height));
                _resultPanel.gameObject.SetActive(true);
                return PlacePanel(_resultPanel, height, top);
            }

            // Rows come from ShowResultRows; turnout goes on the line after the last active row.
            // Example: 2 rows plus turnout gives 3 lines, a panel 78 high and a return value of
            // 86.
            var lines = PlaceLines(ResultRows);
            if (turnout)
            {
                SocialUiFactory.Place(ResultTurnout.gameObject, SocialUiFactory.TopLeft, new Vector2(FactPadding * 2f, -FactPadding - lines * FactHeight), new Vector2(ContentWidth - FactPadding * 4f, FactHeight));
                lines++;
            }
            _resultPanel.gameObject.SetActive(lines > 0);
            return lines > 0 ? PlacePanel(_resultPanel, lines * FactHeight, top) : 0f;
        }

        /// <summary>
        /// Placeholder text uses the muted color so it reads differently from a real message.
        /// </summary>
        public void SetMessage(string text, bool placeholder)
        {
            MessageText.text = text;
            MessageText.color = placeholder ? SocialUiFactory.MutedTextColor : MessageColor;
        }

        /// <summary>
        /// Uses GuildName.preferredWidth, so the name text must be set first. The width is capped
        /// at NameWidth. Example: a 150-wide name puts the crown at 12 + 150 + 6 = 168.
        /// </summary>
        public void PlaceCrown(bool shown)
        {
            Crown.gameObject.SetActive(shown);
            if (!shown) return;
            var nameWidth = Mathf.Min(GuildName.preferredWidth, NameWidth);
            Crown.rectTransform.anchoredPosition = new Vector2(HeadPadding + nameWidth + CrownGap, CrownTop);
        }

        /// <summary>
        /// Writes every fixed localized string. It reads the localization lookup on each call, so
        /// calling it again rewrites all of them.
        /// </summary>
        public void ApplyStaticLabels()
        {
            Title.text = SocialSystem.Localization.SocialLocalization.T("socialsystem_ui_guild_title");
            ViewTabs.ApplyLabels();
            SocialUiFactory.SetCaption(ContributeButton, SocialSystem.Localization.SocialLocalization.T("socialsystem_ui_guild_contribute"));
            SocialUiFactory.AddTooltip(InviteButton.gameObject, SocialSystem.Localization.SocialLocalization.T("socialsystem_ui_guild_invite"));
            SocialUiFactory.AddTooltip(Crown.gameObject, SocialSystem.Localization.SocialLocalization.T("socialsystem_ui_guild_crown_tooltip"));

            Founded.Label.text = SocialSystem.Localization.SocialLocalization.T("socialsystem_ui_guild_founded");
            // The Jarl label comes from the rank name, not a localization key. ElectionJarl copies
            // it below, so this line must run first.
            Jarl.Label.text = GuildDisplay.RankName(GuildRank.Jarl);
            Election.Label.text = SocialSystem.Localization.SocialLocalization.T("socialsystem_ui_guild_election_fact");
            MessageHeader.text = SocialSystem.Localization.SocialLocalization.T("socialsystem_ui_guild_message_title");

            // Labels step i with the name of ElectionPhase i, the same mapping ShowStep uses for
            // coloring.
            for (int i = 0; i < _steps.Length; i++) _steps[i].text = GuildDisplay.StepName((ElectionPhase)i);
            ElectionJarl.Label.text = Jarl.Label.text;
            ElectionVoters.Label.text = SocialSystem.Localization.SocialLocalization.T("socialsystem_ui_guild_election_voters");
            CandidatesHeader.text = SocialSystem.Localization.SocialLocalization.T("socialsystem_ui_guild_election_candidates");
        }
    }
}
