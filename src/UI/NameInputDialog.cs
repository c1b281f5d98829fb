using System;
using System.Collections.Generic;
using System.Linq;
using SocialSystem.Client;
using SocialSystem.Localization;
using SocialSystem.UI.Gamepad;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SocialSystem.UI
{
    // The name dialog, optionally with a list of online players to pick from
    // above the field.
    //
    // Rows are pickable: marked names are submitted together, and the field is
    // submitted too when it holds a name that is not marked.
    //
    // Without the list, a gamepad uses the game's own text input instead.
    internal sealed class NameInputDialog : FieldDialog
    {
        // How many rows are shown before scrolling starts.
        private const int MaxVisibleRows = 4;

        private readonly ScrollList _list;
        private readonly float _listWidth;
        private readonly List<string> _names = new List<string>();
        private readonly HashSet<string> _marked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly GamepadNavigation _navigation = new GamepadNavigation();

        private const float PlainHeight = 210f;
        private const float ListTop = -116f;
        private const float ListSideMargin = 15f;
        private const float BelowList = 74f;   // the field and the buttons

        private NameInputDialog(DialogFrame frame, InputField input, ScrollList list, float listWidth)
            : base(frame, input)
        {
            _list = list;
            _listWidth = listWidth;
        }

        public static NameInputDialog Build(Transform windowRoot, float width = DialogFrame.DefaultWidth)
        {
            DialogFrame frame = DialogFrame.Build(windowRoot, "NameDialog", PlainHeight, width);

            InputField input = SocialUiFactory.CreateInputField(
                frame.Panel, "Name", SocialUiFactory.TopCenter, new Vector2(0f, -66f), new Vector2(width - 60f, 40f));

            float listWidth = width - ListSideMargin * 2f;
            ScrollList list = SocialUiFactory.CreateScrollList(
                frame.Panel, "Players", new Vector2(0f, ListTop), new Vector2(listWidth, ListHeight(1)));
            list.Root.SetActive(false);

            return new NameInputDialog(frame, input, list, listWidth);
        }

        public void Open(string title, Action<string> onSubmit, Func<string, bool> leaveOut)
        {
            bool listing = SocialConfig.ListOnlinePlayers;

            // This path returns before any state is reset. The callback goes to the game's input,
            // and the field and marks stay untouched.
            if (!listing && ValheimTextInput.TryRequestWithGamepad(title, Field.characterLimit, onSubmit))
            {
                return;
            }

            OnSubmit = onSubmit;
            SocialUiFactory.SetPlaceholder(Field, SocialLocalization.T("socialsystem_ui_name_placeholder"));
            Field.text = string.Empty;
            _marked.Clear();
            _names.Clear();

            _list.Root.SetActive(listing);

            if (listing)
            {
                OnlinePlayers.Collect(_names, leaveOut);
                // At least one row even when no one is listed. Worked example: 0 names gives
                // height 58, and 6 names give 4 rows, height 196.
                int rows = Mathf.Clamp(_names.Count, 1, MaxVisibleRows);

                SocialUiFactory.Place(_list.Root, SocialUiFactory.TopCenter, new Vector2(0f, ListTop), new Vector2(_listWidth, ListHeight(rows)));
                SocialListRenderer.RenderPlayers(_list.Content, _names, _listWidth - SocialUiFactory.ListInsetWidth, SetMarked);
                _list.Content.anchoredPosition = Vector2.zero;

                // Tracks the list's number of rows, which is fixed at open.
                Frame.SetHeight(-ListTop + ListHeight(rows) + BelowList);
            }
            else
            {
                Frame.SetHeight(PlainHeight);
            }

            Frame.Show(title, SocialLocalization.T("socialsystem_ui_send"), SocialLocalization.T("socialsystem_ui_cancel"));
            LinkRows(listing);

            // With the list on a gamepad the field is not focused, so the pad starts on the rows.
            if (!listing || !ZInput.IsGamepadActive())
            {
                Field.ActivateInputField();
            }
        }

        // Kept in step with the pad: the selected row becomes the frame's default.
        public void UpdateGamepad(bool active)
        {
            Frame.SetGroupActive(active);

            if (!active || !IsOpen || EventSystem.current == null)
            {
                return;
            }

            GameObject selected = EventSystem.current.currentSelectedGameObject;
            // Only rows of this list become the default, not the field or the buttons.
            if (selected != null && selected.activeInHierarchy && selected.transform.parent == _list.Content)
            {
                Frame.SetDefaultElement(selected);
            }
        }

        /// <summary>
        /// Each row is 46 high, plus 12 of padding.
        /// </summary>
        private static float ListHeight(int rows) => rows * SocialListRenderer.RowHeight + SocialUiFactory.ListInsetHeight;

        // The rows become the gamepad chain; the first one is the default selection.
        private void LinkRows(bool withList)
        {
            _navigation.Clear();

            // Without the list the chain is empty and there is no default element.
            Selectable top = withList ? _navigation.AddRows(_list.Content) : null;

            _navigation.Apply();
            Frame.SetDefaultElement(top != null ? top.gameObject : null);
        }

        private void SetMarked(string name, bool marked)
        {
            if (marked)
            {
                _marked.Add(name);
            }
            else
            {
                _marked.Remove(name);
            }

            // Marking a row takes focus from the field; give it back.
            if (!ZInput.IsGamepadActive())
            {
                Field.ActivateInputField();
            }
        }

        protected override void Submit()
        {
            Action<string> onSubmit = OnSubmit;
            string typed = Field.text;
            List<string> names = new List<string>();
            // Walks _names, not _marked, so the names keep list order and only currently listed
            // names are sent.
            foreach (string name in _names)
            {
                if (_marked.Contains(name))
                {
                    names.Add(name);
                }
            }

            // With nothing marked the field is submitted as it is. A typed name
            // takes part unless it is already marked.
            if (names.Count == 0 || !string.IsNullOrWhiteSpace(typed) && !_marked.Contains(typed.Trim()))
            {
                names.Add(typed);
            }

            // The callback was copied first, and the dialog closes before any callback runs, so a
            // callback may reopen it.
            Close();

            foreach (string name in names)
            {
                onSubmit?.Invoke(name);
            }
        }
    }
}
