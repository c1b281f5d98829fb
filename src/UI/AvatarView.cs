/*
 * Builds and updates a round avatar widget made of a presence-colored ring, a darker face circle
 * that shows the initial, and a prestige badge. Once a rendered portrait is available, it replaces
 * the face circle and the initial. Set may be called repeatedly with the current character data.
 * Portrait lookups go through PortraitStudio, whose callback makes the view look the portrait up
 * again for the latest appearance.
 */
using SocialSystem.Core;
using SocialSystem.UI.Portraits;
using UnityEngine;
using UnityEngine.UI;

namespace SocialSystem.UI
{
    /// <summary>
    /// Round avatar: a ring in the presence color around a circle with the character's initial, the portrait
    /// inside once the (possibly slow) render finished.
    /// </summary>
    internal sealed class AvatarView
    {
        /// <summary>
        /// Tint of the face when no portrait is shown. A portrait is drawn with white, so its
        /// colors stay unchanged.
        /// </summary>
        internal static readonly Color FaceColor = new Color(0.16f, 0.13f, 0.1f, 1f);

        private readonly GameObject _root;
        private readonly Image _ring;
        private readonly Image _face;
        private readonly Text _initial;
        private readonly PrestigeBadge _prestige;
        private string _name;
        private bool _showsPortrait;
        private Appearance _appearance = Appearance.None;

        private AvatarView(GameObject root, Image ring, Image face, Text initial, PrestigeBadge prestige)
        {
            _root = root;
            _ring = ring;
            _face = face;
            _initial = initial;
            _prestige = prestige;
        }

        public static AvatarView Create(Transform parent, Vector2 anchor, Vector2 position, float size)
        {
            var root = new GameObject("Avatar", typeof(RectTransform));
            root.transform.SetParent(parent, false);
            SocialUiFactory.Place(root, anchor, position, new Vector2(size, size));

            var circle = SocialIcons.Circle;
            var ring = SocialUiFactory.CreateImage(root.transform, "Ring", Color.white,
                SocialUiFactory.Center, Vector2.zero, new Vector2(size, size), circle);
            // The face is 6 units smaller than the ring, leaving a 3-unit ring edge. For size 40,
            // the face is 34 and the initial's font size is 18 (40 × 0.45 rounded).
            var face = SocialUiFactory.CreateImage(root.transform, "Face", FaceColor,
                SocialUiFactory.Center, Vector2.zero, new Vector2(size - 6f, size - 6f), circle);
            var initial = SocialUiFactory.CreateText(root.transform, "Initial", string.Empty,
                Mathf.RoundToInt(size * 0.45f), Color.white, TextAnchor.MiddleCenter,
                SocialUiFactory.Center, Vector2.zero, new Vector2(size, size));
            // Bottom-right, away from the portrait's center
            var prestige = PrestigeBadge.Create(root.transform, SocialUiFactory.BottomRight,
                new Vector2(size * 0.18f, -size * 0.12f), Mathf.Round(size * 0.52f));
            return new AvatarView(root, ring, face, initial, prestige);
        }

        public void Set(string name, PresenceStatus status, int prestige, Appearance appearance)
        {
            _initial.text = string.IsNullOrEmpty(name) ? "?" : name.Substring(0, 1).ToUpperInvariant();
            _ring.color = PresenceDisplay.ColorOf(status);
            _prestige.Set(prestige);

            // Compared before _name is overwritten. The appearance is stored even if the method
            // returns early, so a later OnPortraitReady looks up the newest appearance, not the
            // one that was pending.
            var sameCharacter = name == _name;
            _name = name;
            _appearance = appearance;

            var portrait = PortraitStudio.Get(appearance, OnPortraitReady);
            // The old portrait is kept only if all four hold: no sprite yet, a known appearance,
            // the same name, and a portrait on screen. Otherwise ShowFace(null) falls back to the
            // circle with the initial.
            if (portrait == null && appearance.IsKnown && sameCharacter && _showsPortrait)
            {
                // Same character, new portrait still rendering: keep the one shown rather than
                // falling back to the circle while we wait
                return;
            }

            ShowFace(portrait);
        }

        private void OnPortraitReady()
        {
            // Unity's overloaded null check also catches a destroyed root, so a callback that
            // arrives after the widget is gone does nothing.
            if (_root != null)
            {
                // If the portrait is gone by now, the circle shows again
                ShowFace(PortraitStudio.Get(_appearance, null));
            }
        }

        private void ShowFace(Sprite portrait)
        {
            var hasPortrait = portrait != null;
            _showsPortrait = hasPortrait;
            _face.sprite = hasPortrait ? portrait : SocialIcons.Circle;
            _face.color = hasPortrait ? Color.white : FaceColor;
            _initial.enabled = !hasPortrait;
        }

        public Button MakeClickable()
        {
            _ring.raycastTarget = true;
            // The ring is the button's target graphic and, with raycastTarget on, the area that
            // receives clicks.
            var button = _root.AddComponent<Button>();
            button.targetGraphic = _ring;
            return button;
        }
    }
}
