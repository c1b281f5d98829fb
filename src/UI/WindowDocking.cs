using UnityEngine;

namespace SocialSystem.UI
{
    // Where each social window sits on screen, and how a window is docked there
    // without overriding a position the player dragged it to.
    internal static class WindowDocking
    {
        public static readonly Vector2 CornerOffset = new Vector2(-40, 140);

        public static readonly Vector2 PartyOffset = new Vector2(-380, 454);
        public static readonly Vector2 GuildOffset = new Vector2(40, 140);

        public static Vector2 CornerPosition(Vector2 size) =>
            SocialUiFactory.CenteredWindowPosition(SocialUiFactory.BottomRight, CornerOffset, size);

        public static Vector2 PartyPosition(Vector2 size) =>
            SocialUiFactory.CenteredWindowPosition(SocialUiFactory.BottomRight, PartyOffset, size);

        public static Vector2 GuildPosition(Vector2 size) =>
            SocialUiFactory.CenteredWindowPosition(SocialUiFactory.BottomLeft, GuildOffset, size);

        // Moves the window to `target` unless it has been moved away from where it
        // was last docked; `dockedPosition` remembers that place.
        public static void Dock(RectTransform window, ref Vector2? dockedPosition, Vector2 target)
        {
            // For example, docked at (100,200) and dragged to (100,200.5) gives a squared distance
            // of 0.25, below 1, so the window is re-docked. Dragged to (100,202) gives 4, and the
            // window stays where the player put it.
            if (dockedPosition.HasValue && (window.anchoredPosition - dockedPosition.Value).sqrMagnitude >= 1f)
            {
                return;
            }

            window.anchoredPosition = target;
            // Remembering the target is what lets later calls tell a player's drag apart from our
            // own placement.
            dockedPosition = target;
        }
    }
}
