using System;
using UnityEngine;
using UnityEngine.UI;
using SocialSystem.Localization;

namespace SocialSystem.UI
{
    // Поле + две кнопки: Enter подтверждает — листенер вешается здесь и
    // не теряется вместе с заменой OnSubmit следующего открытия формы.
    internal abstract class FieldDialog
    {
        /// <summary>
        /// Listeners are added once here; each opening supplies only a new OnSubmit.
        /// </summary>
        protected FieldDialog(DialogFrame frame, InputField field)
        {
            Frame = frame;
            Field = field;
            Frame.ConfirmButton.onClick.AddListener(Submit);
            Frame.CancelButton.onClick.AddListener(Close);
            Field.onEndEdit.AddListener(_ =>
            {
                // onEndEdit also fires on focus loss; only Return or keypad Enter pressed this
                // frame submits.
                if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) Submit();
            });
        }

        public bool IsOpen => Frame.IsOpen;

        // Поле ввода в фокусе с клавиатуры (не на геймпаде).
        public bool IsInputFocused => IsOpen && Field.isFocused && !ZInput.IsGamepadActive();
        protected DialogFrame Frame { get; }
        protected InputField Field { get; }
        protected Action<string> OnSubmit { get; set; }

        public void Close()
        {
            // A closed dialog keeps no callback from its last opening.
            OnSubmit = null;
            Frame.Hide();
        }

        public void BindGamepad()
        {
            // On a gamepad X confirms and B cancels.
            Gamepad.GamepadHints.Bind(Frame.ConfirmButton, "JoyButtonX");
            Gamepad.GamepadHints.Bind(Frame.CancelButton, null, "JoyButtonB");
        }

        protected abstract void Submit();
    }
}
