using System;

namespace SocialSystem.UI
{
    // Requests text through the game's own TextInput overlay, which is the
    // keyboard a controller user gets.
    internal static class ValheimTextInput
    {
        // Whether the overlay is showing a request made from here.
        public static bool IsOpen => WindowInput.IsValheimTextInputOpen && TextInput.instance.m_queuedSign is Receiver;

        // Declines outside gamepad mode, where the caller's normal in-window field
        // is the right path.
        public static bool TryRequestWithGamepad(string title, int characterLimit, Action<string> onSubmit, string initialText = "")
        {
            // Keyboard users get false and keep their normal in-window field.
            if (!ZInput.IsGamepadActive() || TextInput.instance == null)
            {
                return false;
            }

            // A null initial text is passed as empty.
            TextInput.instance.RequestText(new Receiver(initialText ?? string.Empty, onSubmit), title, characterLimit);
            return true;
        }

        // While the overlay is already showing, the request waits for it to close
        // and Tick carries it out.
        public static void Request(string title, int characterLimit, Action<string> onSubmit, string initialText = "")
        {
            if (TextInput.instance == null)
            {
                return;
            }

            if (TextInput.IsVisible())
            {
                // Only one request waits. A second request replaces the first, and only the latest
                // is carried out.
                _waiting = () => TextInput.instance.RequestText(new Receiver(initialText ?? string.Empty, onSubmit), title, characterLimit);
            }
            else
            {
                TextInput.instance.RequestText(new Receiver(initialText ?? string.Empty, onSubmit), title, characterLimit);
            }
        }

        public static void Tick()
        {
            // Tick must run every frame, or a waiting request stays queued.
            if (_waiting == null || TextInput.instance == null || TextInput.IsVisible())
            {
                return;
            }

            Action request = _waiting;
            // Cleared before running, so a request that has to wait again can queue itself anew.
            _waiting = null;
            request();
        }

        private static Action _waiting;

        private sealed class Receiver : TextReceiver
        {
            private readonly string _initialText;
            private readonly Action<string> _onSubmit;

            public Receiver(string initialText, Action<string> onSubmit)
            {
                _initialText = initialText;
                _onSubmit = onSubmit;
            }

            /// <summary>
            /// The overlay opens showing the initial text.
            /// </summary>
            public string GetText() => _initialText;

            public void SetText(string text)
            {
                _onSubmit?.Invoke(text);
            }
        }
    }
}
