/*
 * A yes/no popup that shows a title and a message and calls one of two callbacks. Open stores the
 * callbacks and shows the frame. The button listeners, added once in the constructor, route to
 * Confirm or Cancel. Each of those closes the dialog, which clears the callbacks, and then invokes
 * the chosen one.
 */
using System;
using SocialSystem.UI.Gamepad;
using SocialSystem.UI.Portraits;
using UnityEngine;
using UnityEngine.UI;

namespace SocialSystem.UI
{
    /// <summary>
    /// Small confirmation popup inside a window panel. The listeners are added once at build time so the
    /// buttons may be reused.
    /// </summary>
    internal sealed class ConfirmDialog
    {
        private readonly DialogFrame _frame;
        private readonly Text _message;
        private Action _onConfirm;
        private Action _onCancel;

        private ConfirmDialog(DialogFrame frame, Text message)
        {
            _frame = frame;
            _message = message;
            _frame.ConfirmButton.onClick.AddListener(Confirm);
            _frame.CancelButton.onClick.AddListener(Cancel);
        }

        public bool IsOpen => _frame.IsOpen;

        public static ConfirmDialog Build(Transform windowRoot, float width = DialogFrame.DefaultWidth)
        {
            var frame = DialogFrame.Build(windowRoot, "ConfirmDialog", 230f, width);
            var message = SocialUiFactory.CreateText(frame.Panel, "Message", string.Empty, 18, Color.white,
                TextAnchor.MiddleCenter, SocialUiFactory.TopCenter, new Vector2(0f, -58f),
                new Vector2(width - 50f, 96f));
            return new ConfirmDialog(frame, message);
        }

        /// <summary>
        /// Opening again while the dialog is open replaces both callbacks, and the previous ones
        /// are never called.
        /// </summary>
        public void Open(string title, string message, Action onConfirm, Action onCancel = null)
        {
            _onConfirm = onConfirm;
            _onCancel = onCancel;
            _message.text = message;

            var loc = global::Localization.instance;
            _frame.Show(title, loc.Localize("$menu_yes"), loc.Localize("$menu_no"));
        }

        public void BindGamepad()
        {
            // A confirms, B backs out
            GamepadHints.Bind(_frame.ConfirmButton, "JoyButtonA");
            GamepadHints.Bind(_frame.CancelButton, null, "JoyButtonB");
        }

        public void SetGroupActive(bool active) => _frame.SetGroupActive(active);

        public void Cancel()
        {
            // Same order as Confirm. Invoking after Close lets the callback reopen the dialog
            // without its new callbacks being wiped.
            var onCancel = _onCancel;
            Close();
            onCancel?.Invoke();
        }

        /// <summary>
        /// Calling Close directly invokes neither callback.
        /// </summary>
        public void Close()
        {
            _onConfirm = null;
            _onCancel = null;
            _frame.Hide();
        }

        // Take the callback before closing; Close clears it
        private void Confirm()
        {
            var action = _onConfirm;
            Close();
            action?.Invoke();
        }
    }
}
