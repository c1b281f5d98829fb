namespace SocialSystem.UI
{
    // Everything that asks "is one of the social windows open" asks it of all
    // of them; the list is the membership.
    internal static class SocialWindows
    {
        /// <summary>
        /// Order matters: registering, ticking and closing all follow this order.
        /// </summary>
        public static readonly ISocialWindow[] All =
        {
            SocialWindow.Instance,
            PartyWindow.Instance,
            GuildWindow.Instance
        };

        public static bool AnyOpen
        {
            get
            {
                // Stops at the first open window; no windows means false.
                foreach (ISocialWindow window in All) { if (window.IsOpen) { return true; } }
                return false;
            }
        }

        // True while any of the windows takes keyboard input.
        public static bool AnyTyping
        {
            get
            {
                // Stops at the first window taking input.
                foreach (ISocialWindow window in All) { if (window.IsInputFocused) { return true; } }
                return false;
            }
        }

        public static void RegisterAll()
        {
            foreach (ISocialWindow window in All) { window.Register(); }
        }

        public static void TickAll()
        {
            foreach (ISocialWindow window in All) { window.Tick(); }
        }

        public static void CloseAllImmediately()
        {
            // Closes every window, including ones already closed; each one handles that itself.
            foreach (ISocialWindow window in All) { window.CloseImmediately(); }
        }
    }
}
