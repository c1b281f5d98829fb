/*
 * Builds and updates a one-row pair of left-aligned, shrink-to-fit texts: a fixed-width level
 * column and a place text. Create puts both under a new child of the parent, and Set fills them
 * and decides, from PresenceDisplay.LevelsKnown, whether the level shows and where the place text
 * starts.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SocialSystem.UI
{
    // Строка деталей: уровень — своя колонка слева, место — справа от неё
    // (или на всю ширину, когда уровень скрыт).
    internal sealed class DetailLine
    {
        /// <summary>
        /// Width of the level column. When levels are shown, Set shifts the place text right by
        /// this value plus Gap.
        /// </summary>
        public const float LevelWidth = 54f;

        public const float Gap = 8f;

        private readonly Text _level;
        private readonly Text _place;
        /// <summary>
        /// Full line width; the place text's right edge is kept at this value.
        /// </summary>
        private readonly float _width;

        private DetailLine(Text level, Text place, float width)
        {
            _level = level;
            _place = place;
            _width = width;
        }

        public static DetailLine Create(Transform parent, Vector2 position, float width, float height, int fontSize)
        {
            GameObject root = new GameObject("Detail", typeof(RectTransform));
            root.transform.SetParent(parent, false);
            SocialUiFactory.Place(root, SocialUiFactory.MiddleLeft, position, new Vector2(width, height));
            Text level = CreatePart(root.transform, "Level", fontSize, new Vector2(LevelWidth, height));
            // The place text starts full width; Set resizes it on every call.
            Text place = CreatePart(root.transform, "Place", fontSize, new Vector2(width, height));
            return new DetailLine(level, place, width);
        }

        public void Set(string level, string place)
        {
            _level.text = level;
            _place.text = place;
            bool known = PresenceDisplay.LevelsKnown;
            _level.gameObject.SetActive(known);
            // Уровень показан — место сдвинуто за его колонку; нет — занимает всю ширину.
            float placeLeft = known ? LevelWidth + Gap : 0f;
            // Example: with width 300 and levels known, the place text starts at 62 and is 238
            // wide; with levels hidden it starts at 0 and is 300 wide.
            RectTransform placeRect = _place.rectTransform;
            placeRect.anchoredPosition = new Vector2(placeLeft, 0f);
            // Правая кромка колонки остаётся той же.
            placeRect.sizeDelta = new Vector2(_width - placeLeft, placeRect.sizeDelta.y);
        }

        private static Text CreatePart(Transform root, string name, int fontSize, Vector2 size)
        {
            Text text = SocialUiFactory.CreateText(root, name, string.Empty, fontSize, SocialUiFactory.MutedTextColor,
                TextAnchor.MiddleLeft, SocialUiFactory.MiddleLeft, Vector2.zero, size);
            SocialUiFactory.ShrinkToFit(text);
            return text;
        }
    }
}
