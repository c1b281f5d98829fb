using SocialSystem.Localization;

namespace SocialSystem.Client
{
    /// <summary>
    /// Короткое уведомление о событии: сообщение на экране и цветная строка в чате.
    /// </summary>
    internal static class Notifications
    {
        private const string ChatColor = "#8ecfff";

        public static void Show(string key, params object[] args)
        {
            var text = SocialLocalization.Format(key, args);
            // The text is formatted once. Each output is skipped on its own if its instance does
            // not exist yet.
            if (MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, text, 0, null, false, true);
            if (Chat.instance != null)
                Chat.instance.AddString($"<color={ChatColor}>{text}</color>");
        }
    }
}
