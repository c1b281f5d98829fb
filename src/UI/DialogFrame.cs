/*
 * Builds a reusable modal frame: a full-window semi-transparent dimmer with a centred wooden
 * panel, a title, Cancel and Confirm buttons near the bottom, and its own UIGroupHandler for
 * gamepad navigation. Build creates everything inactive. Show sets the texts, raises the frame
 * above its siblings and activates it; Hide deactivates it. SetHeight resizes the panel and keeps
 * the buttons the same distance from its bottom edge. Each visibility change calls
 * WindowGamepad.Interrupt.
 */
using UnityEngine;
using UnityEngine.UI;
using M2Core.UI;
using SocialSystem.UI.Gamepad;

namespace SocialSystem.UI
{
    // Общие кости диалогов, заменяющих диалоги Valheim: затемнение, панель, заголовок, кнопки и поле.
    internal sealed class DialogFrame
    {
        public const float DefaultWidth = 420f;
        /// <summary>
        /// Buttons are placed at y = -(height - 64) from the panel top, in both Build and
        /// SetHeight.
        /// </summary>
        private const float ButtonsFromBottom = 64f;

        private readonly UIGroupHandler _group;

        private DialogFrame(GameObject root, Transform panel, Text title, Button confirmButton, Button cancelButton, float width, UIGroupHandler group)
        {
            _group = group;
            Root = root;
            Panel = panel;
            Title = title;
            ConfirmButton = confirmButton;
            CancelButton = cancelButton;
            Width = width;
        }

        public GameObject Root { get; }
        public Transform Panel { get; }
        public Text Title { get; }
        public Button ConfirmButton { get; }
        public Button CancelButton { get; }
        public float Width { get; }
        public bool IsOpen => Root != null && Root.activeSelf;

        public static DialogFrame Build(Transform windowRoot, string name, float height, float width = DefaultWidth)
        {
            GameObject root = SocialUiFactory.CreateImage(windowRoot, name, new Color(0f, 0f, 0f, 0.6f),
                SocialUiFactory.Center, Vector2.zero, Vector2.zero).gameObject;
            // Stretched over the whole window, so the dimmer covers everything behind the panel.
            SocialUiFactory.Stretch(root.transform as RectTransform);

            // Деревянная панель по центру затемнения.
            RectTransform panel = UiPanel.CreateWood(root.transform, UiPlacement.Center(new Vector2(width, height)));
            Text title = SocialUiFactory.CreateText(panel, "Title", string.Empty, 22, SocialUiFactory.AccentColor,
                TextAnchor.MiddleCenter, SocialUiFactory.TopCenter, new Vector2(0f, -18f),
                new Vector2(width - 40f, 34f));
            // Example: a panel height of 300 puts the buttons at y -236 from the panel top.
            float buttonY = -(height - ButtonsFromBottom);
            // Width 420 gives min(164, 180) = 164, and width 300 gives 120. Half is the centre
            // offset, buttonWidth/2 + 10, which leaves a 20-unit gap between the two buttons.
            float buttonWidth = UnityEngine.Mathf.Min(164f, (width - 60f) / 2f);
            float half = buttonWidth / 2f + 10f;
            Button cancel = SocialUiFactory.CreateButton(panel, "Cancel", string.Empty, SocialUiFactory.TopCenter,
                new Vector2(-half, buttonY), new Vector2(buttonWidth, 40f));
            Button confirm = SocialUiFactory.CreateButton(panel, "Confirm", string.Empty, SocialUiFactory.TopCenter,
                new Vector2(half, buttonY), new Vector2(buttonWidth, 40f));

            // Своя группа UIGroupHandler: геймпадная навигация Valheim работает внутри диалога.
            UIGroupHandler group = root.AddComponent<UIGroupHandler>();
            group.m_groupPriority = WindowGamepad.DialogGroupPriority;
            // Both the group and the root start inactive. Show activates only the root; the group
            // is turned on only through SetGroupActive.
            group.SetActive(false);
            root.SetActive(false);
            return new DialogFrame(root, panel, title, confirm, cancel, width, group);
        }

        public void Show(string title, string confirmCaption, string cancelCaption)
        {
            Title.text = title;
            SocialUiFactory.SetCaption(ConfirmButton, confirmCaption);
            SocialUiFactory.SetCaption(CancelButton, cancelCaption);
            // При каждом открытии поднимаемся в конец порядка отрисовки — поверх открытого родителя.
            Root.transform.SetAsLastSibling();
            Root.SetActive(true);
            WindowGamepad.Interrupt();
        }

        public void Hide()
        {
            // Calling Hide on a frame that is already hidden or destroyed does nothing, and skips
            // the Interrupt.
            if (Root != null && Root.activeSelf)
            {
                Root.SetActive(false);
                WindowGamepad.Interrupt();
            }
        }

        public void SetHeight(float height)
        {
            ((RectTransform)Panel).SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
            MoveToBottom(ConfirmButton, height);
            MoveToBottom(CancelButton, height);
        }

        public void SetDefaultElement(GameObject element)
        {
            if (_group != null) _group.m_defaultElement = element;
        }

        public void SetGroupActive(bool active)
        {
            if (_group != null) _group.SetActive(active);
        }

        private static void MoveToBottom(Button button, float panelHeight)
        {
            RectTransform rect = (RectTransform)button.transform;
            rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, -(panelHeight - ButtonsFromBottom));
        }
    }
}
