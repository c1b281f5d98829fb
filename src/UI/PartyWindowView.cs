// PartyWindowView.cs - UI construction of the party window: header with title and icon buttons,
// members header with the invite button, members list and dialogs.
using M2Core.UI;
using SocialSystem.Core;
using SocialSystem.Localization;
using UnityEngine;
using UnityEngine.UI;

namespace SocialSystem.UI
{
    /// <summary>
    /// Widgets and references of the party window. Building only - widgets come from SocialUiFactory.
    /// </summary>
    internal sealed class PartyWindowView : IWindowView
    {
        /// <summary>
        /// Window size from the constants below: 300 by 492.
        /// </summary>
        public static readonly Vector2 Size = new Vector2(Width, Height);

        private const float Margin = 20f;
        public const float Width = 300f;
        /// <summary>
        /// 300 - 2 * 20 = 260, the width shared by the members header, list and dialogs.
        /// </summary>
        public const float ContentWidth = Width - 2f * Margin;
        private const float HeaderButtonSize = 36f;
        private const float MembersHeaderTop = -62f;
        private const float MembersHeaderHeight = 28f;
        /// <summary>
        /// Top of the list: -62 - 28 - 2 = -92, a 2-unit gap below the members header.
        /// </summary>
        private const float MembersTop = MembersHeaderTop - MembersHeaderHeight - 2f;
        private const float MembersHeight = 380f;
        /// <summary>
        /// 92 + 380 + 20 = 492: space above the list, the list itself, and a bottom margin.
        /// </summary>
        private const float Height = -MembersTop + MembersHeight + 20f;

        /// <summary>
        /// Instances come only from Build.
        /// </summary>
        private PartyWindowView()
        {
        }

        public GameObject Root { get; private set; }

        /// <summary>
        /// Root's transform cast to RectTransform, for docking and positioning.
        /// </summary>
        public RectTransform RootRect
        {
            get { return (RectTransform)Root.transform; }
        }

        public Text Title { get; private set; }

        public Button CloseButton { get; private set; }

        public Button LeaveButton { get; private set; }

        public Button ReadyCheckButton { get; private set; }

        public Text MembersHeader { get; private set; }

        public Button InviteButton { get; private set; }

        public ScrollList MembersList { get; private set; }

        public NameInputDialog NameDialog { get; private set; }

        public ConfirmDialog ConfirmDialog { get; private set; }

        public WindowFlyIn FlyIn { get; private set; }

        /// <summary>
        /// Builds the root panel first, then its children, and applies labels last, since
        /// ApplyStaticLabels uses Title, MembersHeader and the buttons.
        /// </summary>
        public static PartyWindowView Build(Transform parent, Vector2 anchoredPosition)
        {
            var view = new PartyWindowView();
            view.Root = UiPanel.CreateWood(
                parent,
                UiPlacement.At(
                    SocialUiFactory.BottomRight,
                    Size,
                    Vector2.zero,
                    null),
                true).gameObject;
            view.Root.name = "SocialSystem_PartyWindow";
            // Anchors the window at the bottom right before moving it to the docked position.
            SocialUiFactory.PlaceWindow(view.Root, SocialUiFactory.BottomRight, Vector2.zero, Size);
            // Replaces the zero offset from PlaceWindow with the docked position.
            view.RootRect.anchoredPosition = anchoredPosition;
            // Fly-in component on the root panel.
            view.FlyIn = view.Root.AddComponent<WindowFlyIn>();

            var root = view.Root.transform;

            view.Title = SocialUiFactory.CreateText(
                root,
                "Title",
                string.Empty,
                24,
                SocialUiFactory.AccentColor,
                TextAnchor.MiddleLeft,
                SocialUiFactory.TopLeft,
                new Vector2(Margin, -14f),
                new Vector2(200f, HeaderButtonSize),
                SocialUiFactory.HeaderFont);
            view.CloseButton = SocialUiFactory.CreateButton(
                root,
                "Close",
                "X",
                SocialUiFactory.TopRight,
                new Vector2(-14f, -14f),
                new Vector2(HeaderButtonSize, HeaderButtonSize));

            // Leave and ready check are header icon buttons at indexes 1 and 2, with the same
            // margin and size.
            view.LeaveButton = SocialUiFactory.CreateHeaderIconButton(
                root, "Leave", SocialIcons.Leave, 1, Margin, HeaderButtonSize);
            view.ReadyCheckButton = SocialUiFactory.CreateHeaderIconButton(
                root, "ReadyCheck", SocialIcons.Check, 2, Margin, HeaderButtonSize);

            view.MembersHeader = SocialUiFactory.CreateText(
                root,
                "MembersHeader",
                string.Empty,
                18,
                SocialUiFactory.AccentColor,
                TextAnchor.MiddleLeft,
                SocialUiFactory.TopCenter,
                new Vector2(0f, MembersHeaderTop),
                new Vector2(ContentWidth, MembersHeaderHeight));
            // x = 260 / 2 - 28 / 2 = 116 from top-centre: half the content width minus half the
            // button size, on the members header's line.
            view.InviteButton = SocialUiFactory.CreateIconButton(
                root, "Invite", SocialIcons.Plus,
                SocialUiFactory.TopCenter, new Vector2(ContentWidth / 2f - MembersHeaderHeight / 2f, MembersHeaderTop),
                MembersHeaderHeight);

            // List below the members header, 260 wide and 380 high.
            view.MembersList = SocialUiFactory.CreateScrollList(
                root,
                "Members",
                new Vector2(0f, MembersTop),
                new Vector2(ContentWidth, MembersHeight));

            // Dialogs are built last under root, at content width.
            view.NameDialog = NameInputDialog.Build(root, ContentWidth);
            view.ConfirmDialog = SocialSystem.UI.ConfirmDialog.Build(root, ContentWidth);

            view.ApplyStaticLabels();
            return view;
        }

        /// <summary>
        /// Sets the localized title, the members header, and the tooltips of the invite, leave and
        /// ready check buttons.
        /// </summary>
        public void ApplyStaticLabels()
        {
            Title.text = SocialLocalization.T("socialsystem_ui_party_title");
            MembersHeader.text = SocialLocalization.T("socialsystem_ui_party_members_header");
            SocialUiFactory.AddTooltip(InviteButton.gameObject, SocialLocalization.T("socialsystem_ui_invite_party_title"));
            SocialUiFactory.AddTooltip(LeaveButton.gameObject, SocialLocalization.T("socialsystem_ui_leave_party"));
            SocialUiFactory.AddTooltip(ReadyCheckButton.gameObject, SocialLocalization.T("socialsystem_ui_ready_check"));
        }
    }
}
