using UnityEngine;
using UnityEngine.UI;

namespace SocialSystem.UI
{
    /// <summary>
    /// In-window modal text editor - a parchment card over the panel (blocking
    /// raycasts) with an InputField and Confirm/Cancel. One instance serves both
    /// the note and the message: Open sets the field's height per mode, so a
    /// multiline note grows taller than a single-line message.
    /// </summary>
    internal sealed class TextInputDialog : FieldDialog
    {
        // Card geometry per mode: the single-line message fits its row;
        // the multiline note grows taller.
        private const float SingleLineHeight = 210f;
        private const float MultiLineHeight = 290f;
        private const float FieldTop = -66f;
        private const float SingleLineFieldHeight = 40f;
        private const float MultiLineFieldHeight = 120f;

        private readonly float _fieldWidth;

        private TextInputDialog(DialogFrame frame, InputField input, float fieldWidth)
            : base(frame, input)
        {
            _fieldWidth = fieldWidth;
        }

        public static TextInputDialog Build(Transform windowRoot, float width = DialogFrame.DefaultWidth)
        {
            DialogFrame frame = DialogFrame.Build(windowRoot, "TextDialog", SingleLineHeight, width);
            // 30 on each side: the default 420 gives a 360-wide field.
            float fieldWidth = width - 60f;
            InputField input = SocialUiFactory.CreateInputField(frame.Panel, "Text",
                SocialUiFactory.TopCenter, new Vector2(0f, FieldTop), new Vector2(fieldWidth, SingleLineFieldHeight));
            return new TextInputDialog(frame, input, fieldWidth);
        }

        /// <summary>Opens the dialog; multiline resizes the field and the card for
        /// the note.</summary>
        public void Open(string title, string text, int maxLength, bool multiLine,
            string confirmCaption, string placeholder, System.Action<string> onSubmit)
        {
            // The gamepad has no keyboard, so the native input takes the field.
            if (ValheimTextInput.TryRequestWithGamepad(title, maxLength, onSubmit, text))
            {
                // Here the native input gets onSubmit; the card stays closed and OnSubmit is not
                // set.
                return;
            }
            OnSubmit = onSubmit;
            Field.characterLimit = maxLength;
            // MultiLineSubmit wraps lines, but Enter still submits.
            Field.lineType = multiLine ? InputField.LineType.MultiLineSubmit : InputField.LineType.SingleLine;
            // A multiline note starts its text top-left in a taller field on a
            // taller card; a single line reads left, centered vertically.
            Field.textComponent.alignment = multiLine ? TextAnchor.UpperLeft : TextAnchor.MiddleLeft;
            float fieldHeight = multiLine ? MultiLineFieldHeight : SingleLineFieldHeight;
            SocialUiFactory.Place(Field.gameObject, SocialUiFactory.TopCenter,
                new Vector2(0f, FieldTop), new Vector2(_fieldWidth, fieldHeight));
            Frame.SetHeight(multiLine ? MultiLineHeight : SingleLineHeight);
            SocialUiFactory.SetPlaceholder(Field, placeholder ?? string.Empty);
            // Null text opens as empty.
            Field.text = text ?? string.Empty;
            Frame.Show(title, confirmCaption, SocialSystem.Localization.SocialLocalization.T("socialsystem_ui_cancel"));
            Field.ActivateInputField();
            // After focusing, the caret goes after the existing text without selecting it.
            Field.MoveTextEnd(false);
        }

        public void SetGroupActive(bool active) => Frame.SetGroupActive(active);

        protected override void Submit()
        {
            // Handler and text are read before Close, and the callback runs after it, so the
            // callback sees the dialog closed and may open it again.
            System.Action<string> onSubmit = OnSubmit;
            string result = Field.text;
            Close();
            onSubmit?.Invoke(result);
        }
    }
}
