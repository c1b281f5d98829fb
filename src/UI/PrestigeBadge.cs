// PrestigeBadge.cs - medal widget with the prestige number. Star sprite and image style
//                are copied from the level medal of the game's crafting panel.
using UnityEngine;
using UnityEngine.UI;

namespace SocialSystem.UI
{
    /// <summary>
    /// Prestige medal - the star sprite the game's crafting panel uses for its level medal,
    /// with the prestige number over it.
    /// </summary>
    internal sealed class PrestigeBadge
    {
        // Frames to wait between attempts to find the game's star sprite.
        private const int ResolveRetryFrames = 120;

        /// <summary>
        /// The star style is cached statically and shared by every badge, so the crafting panel is
        /// searched only until it is found once.
        /// </summary>
        private static Sprite _starSprite;
        private static Image.Type _starType;
        private static float _starPixelsPerUnit;
        private static bool _starPreserveAspect;
        private static Material _starMaterial;
        private static int _nextResolveFrame;
        private readonly GameObject _root;
        private readonly Image _star;
        private readonly Text _rank;
        private bool _hasStarStyle;

        private PrestigeBadge(GameObject root, Image star, Text rank)
        {
            _root = root;
            _star = star;
            _rank = rank;
        }

        /// <summary>
        /// Builds a badge anchored at a corner; <paramref name="position"/> is the centre of
        /// the medal, measured from that corner toward the canvas middle.
        /// </summary>
        public static PrestigeBadge Create(Transform parent, Vector2 anchor, Vector2 position, float size)
        {
            // Starts as an accent-coloured circle; the star replaces it once it can be found.
            var star = SocialUiFactory.CreateImage(
                parent,
                "Prestige",
                SocialUiFactory.AccentColor,
                anchor,
                position,
                new Vector2(size, size),
                SocialIcons.Circle);
            var rank = SocialUiFactory.CreateText(
                star.transform,
                "Rank",
                string.Empty,
                Mathf.Max(9, Mathf.RoundToInt(size * 0.55f)),
                Color.white,
                TextAnchor.MiddleCenter,
                SocialUiFactory.Center,
                Vector2.zero,
                new Vector2(size + 8f, size));
            var badge = new PrestigeBadge(star.gameObject, star, rank);
            star.gameObject.SetActive(false);
            return badge;
        }

        public void Set(int prestige)
        {
            // Zero or negative prestige hides the badge.
            var visible = prestige > 0;
            if (visible)
            {
                // Each badge retries on every Set until the shared lookup succeeds.
                if (!_hasStarStyle)
                {
                    TryApplyStarStyle();
                }
                var text = prestige.ToString();
                // Assigned only on change, so an unchanged number does not rebuild the text.
                if (_rank.text != text)
                {
                    _rank.text = text;
                }
            }
            if (_root.activeSelf != visible)
            {
                _root.SetActive(visible);
            }
        }

        /// <summary>
        /// Copies the star medal of the crafting panel's level - sprite, image type,
        /// pixels per unit, aspect and material. Retried every few frames until
        /// the game's own widgets exist.
        /// </summary>
        private void TryApplyStarStyle()
        {
            if (!TryResolveStar())
            {
                return;
            }
            _star.sprite = _starSprite;
            _star.type = _starType;
            _star.pixelsPerUnitMultiplier = _starPixelsPerUnit;
            _star.preserveAspect = _starPreserveAspect;
            _star.material = _starMaterial;
            // White replaces the accent tint so the sprite shows its own colours.
            _star.color = Color.white;
            _hasStarStyle = true;
        }

        private static bool TryResolveStar()
        {
            if (_starSprite != null)
            {
                return true;
            }
            if (Time.frameCount < _nextResolveFrame)
            {
                return false;
            }
            // Set before the lookup, so a failed attempt waits 120 frames (about 2 s at 60 fps)
            // before the next.
            _nextResolveFrame = Time.frameCount + ResolveRetryFrames;
            var crafting = InventoryGui.instance != null ? InventoryGui.instance.m_crafting : null;
            if (crafting == null)
            {
                return false;
            }
            // Direct child first, then a search through all children, inactive ones included.
            var level = crafting.Find("Level");
            if (level == null)
            {
                foreach (var child in crafting.GetComponentsInChildren<Transform>(true))
                {
                    if (child.name == "Level")
                    {
                        level = child;
                        break;
                    }
                }
            }
            var medal = level != null ? level.GetComponent<Image>() : null;
            // A Level object without an Image or sprite counts as not found and is retried later.
            if (medal == null || medal.sprite == null)
            {
                return false;
            }
            _starSprite = medal.sprite;
            _starType = medal.type;
            _starPixelsPerUnit = medal.pixelsPerUnitMultiplier;
            _starPreserveAspect = medal.preserveAspect;
            _starMaterial = medal.material;
            return true;
        }
    }
}
