/*
 * Builds and positions the uGUI objects of a social window: placement helpers, shared colours,
 * text, buttons, icon buttons, input fields, bars, tooltips and vertical scroll lists with striped
 * rows. Most creators make a GameObject with a RectTransform and parent it with SetParent(parent,
 * false), which keeps its local layout values, then call Place to pin anchors and pivot to one
 * point. A list is made by CreateScrollList, filled through CreateRow on its content in display
 * order, finished with RemoveLastRowSeparator and emptied with ClearChildren. Bars come from
 * CreateBar and are updated through SetBarFill.
 */
using M2Core.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SocialSystem.UI
{
    /// <summary>
    /// Small factory around Unity's uGUI objects.
    ///
    /// Keeping this module self-contained lets the rest of the mod read as plain logic:
    /// UiTheme owns every token, UiText/UiButton/UiInput/UiScroll own the pieces, and
    /// this file only wires them into the social window's specific UI shape.
    /// </summary>
    internal static class SocialUiFactory
    {
        /// <summary>
        /// Anchor presets in normalized parent space, from (0,0) bottom-left to (1,1) top-right;
        /// Place uses the same point as both anchor and pivot.
        /// </summary>
        public static readonly Vector2 TopLeft      = new Vector2(0f, 1f);
        public static readonly Vector2 TopCenter    = new Vector2(0.5f, 1f);
        public static readonly Vector2 TopRight     = new Vector2(1f, 1f);
        public static readonly Vector2 MiddleLeft   = new Vector2(0f, 0.5f);
        public static readonly Vector2 MiddleRight  = new Vector2(1f, 0.5f);
        public static readonly Vector2 Center       = new Vector2(0.5f, 0.5f);
        public static readonly Vector2 BottomRight  = new Vector2(1f, 0f);
        public static readonly Vector2 BottomLeft   = new Vector2(0f, 0f);

        // ----- Shared visual language ----- //
        public static Font Font => UiTheme.Fonts.Body;
        public static Font HeaderFont => UiTheme.Fonts.Norse;
        public static Sprite RoundedPanelSprite => UiSprites.Get("text_field");
        public static Color AccentColor => UiTheme.Colors.Orange;
        /// <summary>
        /// Colours are RGBA in the 0..1 range; the ones with alpha below 1 let the window behind
        /// show through.
        /// </summary>
        public static readonly Color MutedTextColor = new Color(0.78f, 0.78f, 0.78f);
        public static readonly Color PanelColor = new Color(0f, 0f, 0f, 0.35f);
        public static readonly Color ListBackgroundColor = new Color(0f, 0f, 0f, 0.6f);
        public static readonly Color ListBorderColor = new Color(0.04f, 0.03f, 0.02f, 0.95f);
        public static readonly Color HealthColor = new Color(0.82f, 0.17f, 0.12f);
        public static readonly Color BarBackgroundColor = new Color(0f, 0f, 0f, 0.6f);
        public static readonly Color MenuColor = new Color(0.08f, 0.06f, 0.04f, 0.96f);
        /// <summary>
        /// Static fields initialize in textual order, so MenuColor is already set when
        /// HoverColor(MenuColor) runs here; placing MenuStyle above MenuColor would feed it the
        /// default colour instead.
        /// </summary>
        public static readonly UiMenuStyle MenuStyle = new UiMenuStyle
        {
            BackgroundColor = MenuColor,
            HighlightColor = HoverColor(MenuColor)
        };

        // Alternating row surfaces.
        private static readonly Color RowColorEven = new Color(0.42f, 0.33f, 0.23f, 0.55f);
        /// <summary>
        /// Both stripes share the same RGB and differ only in alpha, so the alternation in
        /// CreateRow changes opacity only.
        /// </summary>
        private static readonly Color RowColorOdd = new Color(0.42f, 0.33f, 0.23f, 0.28f);

        private static readonly Color RowSeparatorColor = new Color(0f, 0f, 0f, 0.7f);
        private static readonly Color RowHighlightColor = new Color(1f, 0.9f, 0.75f, 0.1f);

        /// <summary>
        /// ScrollbarWidth is also added to the content's right padding in CreateScrollList so rows
        /// stop short of the handle; ListPadding pads all four sides.
        /// </summary>
        private const float ScrollbarWidth = 8f;
        private const int ListPadding = 6;
        public const float ListInsetWidth = 20f;
        public const float ListInsetHeight = 12f;

        /// <summary>
        /// Hover shade of a surface. Warms it towards the accent and keeps at least
        /// enough alpha to read against the translucent window behind the list.
        /// </summary>
        private const float HoverBlend = 0.45f;
        private const float MinHoverAlpha = 0.65f;
        /// <summary>
        /// Lerp moves every channel, alpha included, 45% of the way towards the accent; alpha is
        /// then replaced by the larger of the base alpha and 0.65. MenuColor's alpha of 0.96 stays
        /// 0.96, while a base alpha of 0.35 is raised to 0.65.
        /// </summary>
        public static Color HoverColor(Color baseColor)
        {
            Color blended = Color.Lerp(baseColor, AccentColor, HoverBlend);
            blended.a = Mathf.Max(baseColor.a, MinHoverAlpha);
            return blended;
        }

        public static Color OwnNameColor => UiTheme.Colors.Yellow;
        public const int DetailFontSize = 13;

        /// <summary>
        /// Anchors and pivot all sit on one point, so position is the offset of that point of the
        /// object from the same point of the parent, and sizeDelta is the absolute size. TopRight
        /// with position (-10,-5) puts the top-right corner 10 left and 5 down from the parent's.
        /// The cast throws if the object has no RectTransform.
        /// </summary>
        public static void Place(GameObject go, Vector2 anchor, Vector2 position, Vector2 size)
        {
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = anchor;
            rt.anchorMax = anchor;
            rt.pivot = anchor;
            rt.anchoredPosition = position;
            rt.sizeDelta = size;
        }

        /// <summary>
        /// Anchors a window on one spot of its parent while keeping it centred around
        /// it. <paramref name="edgeOffset"/> shifts the spot by size-proportional
        /// fractions, so a corner anchor can still sit neatly against its screen edge.
        /// </summary>
        public static void PlaceWindow(GameObject go, Vector2 anchor, Vector2 edgeOffset, Vector2 size)
        {
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = anchor;
            rt.anchorMax = anchor;
            rt.pivot = Center;
            rt.sizeDelta = size;
            rt.anchoredPosition = CenteredWindowPosition(anchor, edgeOffset, size);
        }

        /// <summary>
        /// The centre pivot is pushed back towards the anchor by half the size. Anchor TopLeft
        /// (0,1) with size (400,300) and zero offset gives (200,-150), putting the window's
        /// top-left corner on the parent's. With Center the added term is zero, so edgeOffset is
        /// used as is.
        /// </summary>
        public static Vector2 CenteredWindowPosition(Vector2 anchor, Vector2 edgeOffset, Vector2 size)
        {
            return edgeOffset + new Vector2((0.5f - anchor.x) * size.x, (0.5f - anchor.y) * size.y);
        }

        /// <summary>
        /// Anchors span the whole parent and the offsets are zero, so the rect matches the parent
        /// and follows it when the parent resizes.
        /// </summary>
        public static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = Center;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        public static GameObject CreatePage(Transform parent, string name)
        {
            GameObject page = new GameObject(name, typeof(RectTransform));
            page.transform.SetParent(parent, false);
            Stretch((RectTransform)page.transform);
            return page;
        }

        /// <summary>
        /// With no sprite the Image draws a flat rectangle of the colour. A given sprite is sliced,
        /// so its nine-slice borders keep their size as the image stretches. raycastTarget defaults
        /// to false so decorative images do not catch clicks.
        /// </summary>
        public static Image CreateImage(
            Transform parent,
            string name,
            Color color,
            Vector2 anchor,
            Vector2 position,
            Vector2 size,
            Sprite sprite = null,
            bool raycastTarget = false)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            Place(go, anchor, position, size);
            Image image = go.GetComponent<Image>();
            image.sprite = sprite;
            image.color = color;
            image.raycastTarget = raycastTarget;
            if (sprite != null)
            {
                image.type = Image.Type.Sliced;
            }
            return image;
        }

        public static Text CreateText(
            Transform parent,
            string name,
            string text,
            int fontSize,
            Color color,
            TextAnchor alignment,
            Vector2 anchor,
            Vector2 position,
            Vector2 size,
            Font font = null)
        {
            // The theme's body font is the fallback when no font is given.
            UiPlacement placement = UiPlacement.At(anchor, size, position, anchor);
            UiTextStyle style = new UiTextStyle((font != null ? font : Font), fontSize, color, true, alignment);

            // UiText.Create is not given a name, so the GameObject is renamed here; this name is
            // what Transform.Find sees.
            Text result = UiText.Create(parent, text, placement, style, false);
            result.name = name;

            // Text wraps and is clipped to its box, and never parses rich-text angle brackets.
            result.horizontalOverflow = HorizontalWrapMode.Wrap;
            result.verticalOverflow = VerticalWrapMode.Truncate;
            result.supportRichText = false;

            // Passive decoration — mouse events fall through to the interactive rows beneath.
            result.raycastTarget = false;
            return result;
        }

        /// <summary>
        /// Lets an over-long name label shrink to fit its fixed-height row instead of being
        /// clipped at the configured font size.
        /// </summary>
        private const int MinFontSize = 11;
        /// <summary>
        /// Best fit ranges from 11 up to the font size read at call time, so this must run after
        /// the label's final size is set.
        /// </summary>
        public static void ShrinkToFit(Text text)
        {
            text.resizeTextForBestFit = true;
            text.resizeTextMinSize = MinFontSize;
            text.resizeTextMaxSize = text.fontSize;
        }

        public static Button CreateButton(
            Transform parent,
            string name,
            string caption,
            Vector2 anchor,
            Vector2 position,
            Vector2 size,
            UnityEngine.Events.UnityAction onClick = null)
        {
            // Place then sets anchors, pivot, position and size itself, so the button ends up
            // placed like the other Place-based creators whatever UiButton applied from the
            // placement.
            Button button = UiButton.Create(parent, caption, UiPlacement.At(anchor, size, position));
            GameObject go = button.gameObject;
            go.name = name;
            Place(go, anchor, position, size);
            // With no callback the button has no listener here; callers can still add one later
            // through onClick.
            if (onClick != null)
            {
                button.onClick.AddListener(onClick);
            }
            return button;
        }

        public static Button CreateIconButton(
            Transform parent,
            string name,
            Sprite icon,
            Vector2 anchor,
            Vector2 position,
            float size,
            UnityEngine.Events.UnityAction onClick = null)
        {
            // The Image serves as the button's graphic and must be a raycast target for the click
            // to register.
            Image image = CreateImage(parent, name, Color.white, anchor, position, new Vector2(size, size), icon, raycastTarget: true);
            Button button = image.gameObject.AddComponent<Button>();
            button.targetGraphic = image;

            // The tints multiply the white-tinted sprite. Multiplying a Color by 0.8 scales alpha
            // too, so the pressed state is also 80% opaque. selectedColor matches normal so a
            // clicked button does not stay highlighted while it keeps focus.
            ColorBlock colors = ColorBlock.defaultColorBlock;
            colors.normalColor = new Color(0.85f, 0.85f, 0.85f, 1f);
            colors.highlightedColor = AccentColor;
            colors.pressedColor = AccentColor * 0.8f;
            colors.selectedColor = colors.normalColor;
            colors.disabledColor = new Color(0.5f, 0.5f, 0.5f, 0.35f);
            button.colors = colors;

            if (onClick != null)
            {
                button.onClick.AddListener(onClick);
            }
            return button;
        }

        /// <summary>
        /// An icon button in a window's header, anchored on its top-right corner; each
        /// further slot sits one button width (plus spacing) to the left.
        /// </summary>
        public static Button CreateHeaderIconButton(Transform root, string name, Sprite icon, int slot, float margin, float size)
        {
            // x runs leftwards from the right edge. With margin 10 and size 30, slot 0 is at -4
            // and slot 1 at -4 - 36 = -40. The icon keeps its 22-unit size whatever the button
            // size.
            Button button = CreateButton(
                root,
                name: name,
                caption: string.Empty,
                anchor: TopRight,
                position: new Vector2(-margin + 6f - slot * (size + 6f), -14f),
                size: new Vector2(size, size));
            AddIcon(button, icon, 22f);
            return button;
        }

        public static Image AddIcon(Button button, Sprite icon, float size)
        {
            // The icon is centred on the button and, as CreateImage defaults, is not a raycast
            // target, so clicks reach the button underneath.
            return CreateImage(button.transform, "Icon", Color.white, Center, Vector2.zero, new Vector2(size, size), icon);
        }

        /// <summary>
        /// Puts the game's own hover tooltip on a control by attaching its UITooltip component
        /// and handing it the same tooltip prefab the inventory slots use.
        /// </summary>
        public static void AddTooltip(GameObject target, string text)
        {
            // Any missing link in the chain from the inventory GUI to the slot prefab's tooltip
            // yields null, and the method then returns without adding anything.
            GameObject tooltipPrefab = InventoryGui.instance != null && InventoryGui.instance.m_playerGrid != null
                ? InventoryGui.instance.m_playerGrid.m_elementPrefab?.GetComponent<UITooltip>()?.m_tooltipPrefab
                : null;
            if (tooltipPrefab == null)
            {
                return;
            }
            // An existing UITooltip is reused, so repeated calls replace the tooltip's text
            // instead of adding a second component; Set gets an empty first argument and the text
            // as its second.
            UITooltip tooltip = target.GetComponent<UITooltip>() ?? target.AddComponent<UITooltip>();
            tooltip.m_tooltipPrefab = tooltipPrefab;
            tooltip.Set(string.Empty, text);
        }

        /// <summary>
        /// One place for list panel headers.
        /// </summary>
        public const float ListHeaderHeight = 28f;
        public static Text CreateListHeader(Transform page, string name, float width)
        {
            // Created empty at the parent's top centre with zero offset; PlaceListHeader moves it
            // and the caller sets the text.
            return CreateText(page, name, string.Empty, 18, AccentColor, TextAnchor.MiddleLeft, TopCenter, Vector2.zero, new Vector2(width, ListHeaderHeight));
        }

        /// <summary>
        /// Places a panel's header label spanning its panel's width, with the + button (when
        /// there is one) on its right edge. Callers without a + button pass null.
        /// </summary>
        public static void PlaceListHeader(Text header, Button plusButton, float top, float width)
        {
            Place(header.gameObject, TopCenter, new Vector2(0f, top), new Vector2(width, ListHeaderHeight));
            if (plusButton != null)
            {
                // 14 is half of ListHeaderHeight. With a TopCenter pivot the 28-wide button then
                // ends exactly at width/2, the header's right edge: for width 300 it spans 122 to
                // 150, while the header spans -150 to 150.
                Place(plusButton.gameObject, TopCenter, new Vector2(width / 2f - 14, top), new Vector2(ListHeaderHeight, ListHeaderHeight));
            }
        }

        public static RectTransform CreateBar(
            Transform parent,
            string name,
            Color fillColor,
            Vector2 anchor,
            Vector2 position,
            Vector2 size)
        {
            // The frame shows the bar background. The fill child covers it through 0..1 anchors
            // with zero offsets and a left pivot, so the bar starts full, and only the returned
            // fill transform needs to change afterwards.
            Image frame = CreateImage(parent, name, BarBackgroundColor, anchor, position, size);
            Image fill = CreateImage(frame.transform, "Fill", fillColor, Center, Vector2.zero, Vector2.zero);
            RectTransform fillRt = fill.rectTransform;
            fillRt.pivot = MiddleLeft;
            fillRt.anchorMin = Vector2.zero;
            fillRt.anchorMax = Vector2.one;
            fillRt.offsetMin = Vector2.zero;
            fillRt.offsetMax = Vector2.zero;
            return fillRt;
        }

        public static void SetBarFill(RectTransform fill, float fraction)
        {
            // The clamped fraction becomes anchorMax.x, so the fill spans from the left edge to
            // that share of the frame: 0.25 on a 200-wide bar is 50 wide, and 1.7 clamps to full.
            // The assignment is skipped when the value is unchanged, so a per-frame call does not
            // keep re-setting the anchor.
            Vector2 max = new Vector2(Mathf.Clamp01(fraction), 1f);
            if (fill.anchorMax != max)
            {
                fill.anchorMax = max;
            }
        }

        public static void SetCaption(Button button, string caption)
        {
            // Takes the first Text among the children, inactive ones included; a null button or
            // one without a Text is left alone.
            Text label = button != null ? button.GetComponentInChildren<Text>(true) : null;
            if (label != null)
            {
                label.text = caption;
            }
        }

        public static InputField CreateInputField(Transform parent, string name, Vector2 anchor, Vector2 position, Vector2 size)
        {
            // Input text uses size 18, and entries are capped at 32 characters.
            InputField field = UiInput.Create(parent, UiPlacement.At(anchor, size, position, anchor), style: UiInput.DefaultText.WithSize(18));
            field.name = name;
            field.characterLimit = 32;
            return field;
        }

        public static void SetPlaceholder(InputField field, string text)
        {
            // The placeholder is only updated when it is a Text; any other placeholder graphic, or
            // a null field, is left unchanged.
            if (field != null && field.placeholder is Text placeholder)
            {
                placeholder.text = text;
            }
        }

        public static void EndTyping(InputField field)
        {
            // Deactivating ends editing. The EventSystem selection is cleared only while it still
            // points at this field, so focus held by another control is not dropped. field must
            // not be null.
            field.DeactivateInputField();
            if (EventSystem.current != null &&
                EventSystem.current.currentSelectedGameObject == field.gameObject)
            {
                EventSystem.current.SetSelectedGameObject(null);
            }
        }

        public static ScrollList CreateScrollList(Transform parent, string name, Vector2 position, Vector2 size)
        {
            // Vertical-only list with a slim handle over a dark translucent track.
            UiScrollOptions options = UiScrollOptions.VerticalOnly.WithHandle(SocialUiFactory.ScrollbarWidth, 4f).WithTrackColor(ListBackgroundColor);

            // The list is anchored and pivoted on the parent's top centre, so position is measured
            // down from that point.
            ScrollRect scroll = UiScroll.Create(parent, UiPlacement.At(TopCenter, size, position, TopCenter), options);
            GameObject root = scroll.gameObject;
            root.name = name;

            Image bg = scroll.GetComponent<Image>();
            if (bg != null)
            {
                bg.sprite = SocialUiFactory.RoundedPanelSprite;
                bg.type = Image.Type.Sliced;
                bg.color = ListBackgroundColor;

                // An existing Outline is reused. The (2,-2) offset draws the border shifted right
                // and down from the panel.
                Outline outline = bg.gameObject.GetComponent<Outline>() ?? bg.gameObject.AddComponent<Outline>();
                outline.effectColor = ListBorderColor;
                outline.effectDistance = new Vector2(2f, -2f);
            }

            // The viewport gets the same rounded, translucent backing as the list itself.
            Image viewportBg = scroll.viewport.GetComponent<Image>();
            if (viewportBg != null)
            {
                viewportBg.sprite = SocialUiFactory.RoundedPanelSprite;
                viewportBg.type = Image.Type.Sliced;
                viewportBg.color = ListBackgroundColor;
            }

            RectTransform content = scroll.content;
            // The content must already carry a VerticalLayoutGroup, or the next lines throw.
            // RectOffset is (left, right, top, bottom), giving 6, 14, 6, 6: the right side adds
            // the 8-wide scrollbar.
            VerticalLayoutGroup layout = content.GetComponent<VerticalLayoutGroup>();
            layout.spacing = 0f;
            layout.padding = new RectOffset(SocialUiFactory.ListPadding, (int)(SocialUiFactory.ListPadding + SocialUiFactory.ScrollbarWidth), SocialUiFactory.ListPadding, SocialUiFactory.ListPadding);

            // Mouse-wheel scrolling at the game's usual speed.
            root.AddComponent<VanillaScrollSpeed>();

            return new ScrollList(root, content, scroll);
        }

        public static void ScrollToBottom(ScrollList list)
        {
            // Rebuild the layout first so the content has its final size before positioning.
            LayoutRebuilder.ForceRebuildLayoutImmediate(list.Content);
            // In a ScrollRect a vertical normalized position of 0 is the bottom end of the
            // content.
            list.Scroll.verticalNormalizedPosition = 0f;
        }

        public static RectTransform CreateRow(RectTransform content, string name, float height)
        {
            // Counting active children before adding the new row picks its stripe: the first
            // visible row gets the 0.55 alpha, the second 0.28, and so on. Inactive children are
            // skipped, so rows that ClearChildren has deactivated but not yet destroyed do not
            // shift the pattern.
            int activeRows = 0;
            for (int i = 0; i < content.childCount; i++)
            {
                if (content.GetChild(i).gameObject.activeSelf)
                {
                    activeRows++;
                }
            }

            GameObject go = new GameObject(name, typeof(RectTransform), typeof(LayoutElement), typeof(Image));
            go.transform.SetParent(content, false);

            LayoutElement layout = go.GetComponent<LayoutElement>();
            // Minimum and preferred height are both set, so the layout gets the same height from
            // either value.
            layout.minHeight = height;
            layout.preferredHeight = height;

            Image image = go.GetComponent<Image>();
            image.color = (activeRows % 2 == 0) ? RowColorEven : RowColorOdd;
            image.raycastTarget = false;

            // Edges ride underneath the row's other children, so the separator can never
            // paint over a control pinned near the row's bottom.
            AddRowEdge(go.transform, "Highlight", RowHighlightColor, atBottom: false, thickness: 1f);
            AddRowEdge(go.transform, "Separator", RowSeparatorColor, atBottom: true, thickness: 2f);

            return (RectTransform)go.transform;
        }

        private static void AddRowEdge(Transform row, string name, Color color, bool atBottom, float thickness)
        {
            // The edge's anchors span the row's full width on its top (y 1) or bottom (y 0), and
            // the pivot sits on that edge. sizeDelta.x of 0 keeps it exactly as wide as the row,
            // while its thickness grows inward from the edge.
            RectTransform edge = CreateImage(row, name, color, Center, Vector2.zero, Vector2.zero).rectTransform;

            float y = atBottom ? 0f : 1f;
            edge.anchorMin = new Vector2(0f, y);
            edge.anchorMax = new Vector2(1f, y);
            edge.pivot = new Vector2(0.5f, y);
            edge.sizeDelta = new Vector2(0f, thickness);
            edge.anchoredPosition = Vector2.zero;
        }

        /// <summary>
        /// Walks back from the end to the last active row, hides its Separator child and stops. It
        /// should run after the final row is added, since a later row would leave this one without
        /// its separator. A row with no Separator still ends the loop.
        /// </summary>
        public static void RemoveLastRowSeparator(RectTransform content)
        {
            for (int i = content.childCount - 1; i >= 0; i--)
            {
                Transform row = content.GetChild(i);
                if (!row.gameObject.activeSelf)
                {
                    continue;
                }

                Transform separator = row.Find("Separator");
                if (separator != null)
                {
                    separator.gameObject.SetActive(false);
                }

                break;
            }
        }

        public static void ClearChildren(Transform parent)
        {
            // Iterates from the end so indices stay valid. Each child is deactivated before
            // Destroy because Destroy only takes effect at the end of the frame. Until then the
            // child stays in childCount, but CreateRow no longer counts it.
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                GameObject child = parent.GetChild(i).gameObject;
                child.SetActive(false);
                UnityEngine.Object.Destroy(child);
            }
        }
    }
}
