// Prompt.cs - one Yes / No question awaiting a response or expiry.
using System;

namespace SocialSystem.UI
{
    /// <summary>
    /// One Yes / No question awaiting a response until it expires.
    /// </summary>
    internal sealed class Prompt
    {
        public Prompt(string key, string title, string text, Action onYes, Action onNo, float timeoutSeconds)
        {
            Key = key;
            Title = title;
            Text = text;
            OnYes = onYes;
            OnNo = onNo;
            // Uses unscaled time, so time scaling does not stretch the timeout; a timeout of 0 or
            // less is expired at once.
            ExpiresAt = UnityEngine.Time.unscaledTime + timeoutSeconds;
        }

        /// <summary>
        /// Identifies what the prompt belongs to.
        /// </summary>
        public string Key { get; }
        public string Title { get; }
        public string Text { get; }
        public Action OnYes { get; }
        public Action OnNo { get; }
        public float ExpiresAt { get; }
        public bool IsExpired
        {
            // Counts as expired at exactly ExpiresAt, not only after it.
            get { return UnityEngine.Time.unscaledTime >= ExpiresAt; }
        }
    }
}
