// Stand-in for the M2Core helper library's uGUI building blocks (UiScene, UiRoot, UiTheme,
// UiSprites, UiPlacement, UiTextStyle, UiText, UiButton, UiInput, UiScroll, UiPanel): they build
// ordinary UnityEngine.UI objects under one overlay canvas; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace M2Core.UI
{
    public static class UiScene
    {
        /// <summary>True without a screen (a dedicated server runs in batch mode); no UI is built then.</summary>
        public static bool IsHeadless => Application.isBatchMode;
    }

    /// <summary>The overlay canvas every M2Core window is built under.</summary>
    public static class UiRoot
    {
        private static Canvas _canvas;

        /// <summary>Raised each time a fresh root canvas has been made (the first time, and after the old one was destroyed).</summary>
        public static event Action Ready;

        /// <summary>The root canvas's transform; built on first use, null while headless.</summary>
        public static RectTransform Front
        {
            get
            {
                if (UiScene.IsHeadless) return null;
                if (_canvas == null) Build();
                return (RectTransform)_canvas.transform;
            }
        }

        private static void Build()
        {
            var go = new GameObject("M2Core_UiRoot", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler),
                typeof(GraphicRaycaster), typeof(UiRootDriver));
            UnityEngine.Object.DontDestroyOnLoad(go);
            _canvas = go.GetComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = 100;
            Ready?.Invoke();
        }

        /// <summary>Turns screen pixels into a position on the root canvas (whose origin is its bottom-left).</summary>
        internal static Vector2 ScreenToCanvas(Vector2 screen)
        {
            float scale = _canvas != null && _canvas.scaleFactor > 0f ? _canvas.scaleFactor : 1f;
            return screen / scale;
        }
    }

    /// <summary>Runs the stack's Escape handling every frame, before the game reads the key.</summary>
    [DefaultExecutionOrder(-1000)]
    internal sealed class UiRootDriver : MonoBehaviour
    {
        private void Update()
        {
            UiInputBlock.SpendGameKeys();
            UiWindowStack.Tick();
            UiContextMenu.Tick();
        }
    }

    public static class UiTheme
    {
        public static class Fonts
        {
            public static Font Body => UiAssets.Font("AveriaSerifLibre-Bold");
            public static Font Norse => UiAssets.Font("Norse");
        }

        public static class Colors
        {
            public static readonly Color Orange = new Color(1f, 0.63f, 0.24f);
            public static readonly Color Yellow = new Color(1f, 0.86f, 0.35f);
            public static readonly Color Wood = new Color(0.33f, 0.24f, 0.16f, 0.96f);
            public static readonly Color Button = new Color(0.45f, 0.33f, 0.2f, 1f);
        }
    }

    public static class UiSprites
    {
        /// <summary>A loaded game sprite by name, or null when the game has none of that name.</summary>
        public static Sprite Get(string name) => UiAssets.Find<Sprite>(name);
    }

    internal static class UiAssets
    {
        private static readonly Dictionary<string, UnityEngine.Object> Cache = new Dictionary<string, UnityEngine.Object>();

        public static T Find<T>(string name) where T : UnityEngine.Object
        {
            string key = typeof(T).Name + ":" + name;
            if (Cache.TryGetValue(key, out var hit) && hit != null) return (T)hit;
            T found = Resources.FindObjectsOfTypeAll<T>().FirstOrDefault(o => o.name == name);
            if (found != null) Cache[key] = found;
            return found;
        }

        /// <summary>The game's font of that name, else a dynamic font of the same name.</summary>
        public static Font Font(string name)
        {
            Font font = Find<Font>(name);
            if (font != null) return font;
            font = new Font(name);
            Cache["Font:" + name] = font;
            return font;
        }

        public static RectTransform NewRect(string name, Transform parent, params Type[] components)
        {
            var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        public static void Stretch(RectTransform rt, float inset = 0f)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = new Vector2(inset, inset);
            rt.offsetMax = new Vector2(-inset, -inset);
        }
    }

    /// <summary>Where a rect sits on its parent: one anchor point, a pivot, an offset and a size.</summary>
    public readonly struct UiPlacement
    {
        public UiPlacement(Vector2 anchor, Vector2 pivot, Vector2 position, Vector2 size)
        {
            Anchor = anchor;
            Pivot = pivot;
            Position = position;
            Size = size;
        }

        public Vector2 Anchor { get; }
        public Vector2 Pivot { get; }
        public Vector2 Position { get; }
        public Vector2 Size { get; }

        /// <summary>Without a pivot the rect is centred on its position.</summary>
        public static UiPlacement At(Vector2 anchor, Vector2 size, Vector2 position = default, Vector2? pivot = null) =>
            new UiPlacement(anchor, pivot ?? new Vector2(0.5f, 0.5f), position, size);

        public static UiPlacement Center(Vector2 size) => At(new Vector2(0.5f, 0.5f), size);

        public void ApplyTo(RectTransform rt)
        {
            rt.anchorMin = Anchor;
            rt.anchorMax = Anchor;
            rt.pivot = Pivot;
            rt.sizeDelta = Size;
            rt.anchoredPosition = Position;
        }
    }

    public sealed class UiTextStyle
    {
        public UiTextStyle(Font font, int size, Color color, bool outline, TextAnchor alignment)
        {
            Font = font;
            Size = size;
            Color = color;
            Outline = outline;
            Alignment = alignment;
        }

        public Font Font { get; }
        public int Size { get; }
        public Color Color { get; }
        public bool Outline { get; }
        public TextAnchor Alignment { get; }

        public UiTextStyle WithSize(int size) => new UiTextStyle(Font, size, Color, Outline, Alignment);
        public UiTextStyle WithColor(Color color) => new UiTextStyle(Font, Size, color, Outline, Alignment);

        public void ApplyTo(Text text)
        {
            text.font = Font ?? UiTheme.Fonts.Body;
            text.fontSize = Size;
            text.color = Color;
            text.alignment = Alignment;
            if (Outline && text.GetComponent<Outline>() == null)
                text.gameObject.AddComponent<Outline>().effectColor = new Color(0f, 0f, 0f, 0.8f);
        }
    }

    public static class UiText
    {
        public static readonly UiTextStyle Body = new UiTextStyle(null, 16, Color.white, true, TextAnchor.MiddleLeft);

        public static Text Create(Transform parent, string text, UiPlacement placement, UiTextStyle style = null, bool raycastTarget = false)
        {
            RectTransform rt = UiAssets.NewRect("Text", parent, typeof(Text));
            placement.ApplyTo(rt);
            Text label = rt.GetComponent<Text>();
            (style ?? Body).ApplyTo(label);
            label.text = text ?? string.Empty;
            label.raycastTarget = raycastTarget;
            return label;
        }
    }

    public static class UiButton
    {
        public static readonly UiTextStyle Caption = new UiTextStyle(null, 16, Color.white, true, TextAnchor.MiddleCenter);

        /// <summary>A button with a background image and its caption in a child "Text".</summary>
        public static Button Create(Transform parent, string caption, UiPlacement placement, UiTextStyle style = null)
        {
            RectTransform rt = UiAssets.NewRect("Button", parent, typeof(Image), typeof(Button));
            placement.ApplyTo(rt);
            Image image = rt.GetComponent<Image>();
            image.sprite = UiSprites.Get("button");
            image.color = UiTheme.Colors.Button;
            Button button = rt.GetComponent<Button>();
            button.targetGraphic = image;
            Text label = UiText.Create(rt, caption, UiPlacement.Center(placement.Size), style ?? Caption);
            UiAssets.Stretch(label.rectTransform);
            return button;
        }
    }

    public static class UiInput
    {
        public static readonly UiTextStyle DefaultText = new UiTextStyle(null, 16, Color.white, false, TextAnchor.MiddleLeft);

        /// <summary>A one-line input field with its text and (grey) placeholder as children.</summary>
        public static InputField Create(Transform parent, UiPlacement placement, string placeholder = "", UiTextStyle style = null)
        {
            style ??= DefaultText;
            RectTransform rt = UiAssets.NewRect("InputField", parent, typeof(Image), typeof(InputField));
            placement.ApplyTo(rt);
            Image image = rt.GetComponent<Image>();
            image.sprite = UiSprites.Get("text_field");
            image.color = new Color(0f, 0f, 0f, 0.5f);

            Text hint = UiText.Create(rt, placeholder, UiPlacement.Center(placement.Size), style.WithColor(new Color(0.6f, 0.6f, 0.6f, 0.8f)));
            hint.name = "Placeholder";
            hint.fontStyle = FontStyle.Italic;
            UiAssets.Stretch(hint.rectTransform, 6f);
            Text text = UiText.Create(rt, string.Empty, UiPlacement.Center(placement.Size), style);
            UiAssets.Stretch(text.rectTransform, 6f);
            text.supportRichText = false;

            InputField field = rt.GetComponent<InputField>();
            field.targetGraphic = image;
            field.textComponent = text;
            field.placeholder = hint;
            return field;
        }
    }

    public readonly struct UiScrollOptions
    {
        private UiScrollOptions(bool horizontal, bool vertical, float handleWidth, float handleInset, Color trackColor)
        {
            Horizontal = horizontal;
            Vertical = vertical;
            HandleWidth = handleWidth;
            HandleInset = handleInset;
            TrackColor = trackColor;
        }

        public bool Horizontal { get; }
        public bool Vertical { get; }
        /// <summary>Width of the vertical scrollbar; 0 = none.</summary>
        public float HandleWidth { get; }
        /// <summary>Gap between the scrollbar and the top and bottom edges.</summary>
        public float HandleInset { get; }
        public Color TrackColor { get; }

        public static UiScrollOptions VerticalOnly => new UiScrollOptions(false, true, 0f, 0f, new Color(0f, 0f, 0f, 0.4f));

        public UiScrollOptions WithHandle(float width, float inset) => new UiScrollOptions(Horizontal, Vertical, width, inset, TrackColor);
        public UiScrollOptions WithTrackColor(Color color) => new UiScrollOptions(Horizontal, Vertical, HandleWidth, HandleInset, color);
    }

    public static class UiScroll
    {
        /// <summary>
        /// A ScrollRect (with an Image) whose masked viewport holds a content rect that grows with
        /// its rows (VerticalLayoutGroup + ContentSizeFitter); a vertical scrollbar when the options ask for one.
        /// </summary>
        public static ScrollRect Create(Transform parent, UiPlacement placement, UiScrollOptions options)
        {
            RectTransform rt = UiAssets.NewRect("Scroll", parent, typeof(Image), typeof(ScrollRect));
            placement.ApplyTo(rt);
            rt.GetComponent<Image>().color = options.TrackColor;

            RectTransform viewport = UiAssets.NewRect("Viewport", rt, typeof(Image), typeof(Mask));
            UiAssets.Stretch(viewport);
            viewport.GetComponent<Mask>().showMaskGraphic = false;

            RectTransform content = UiAssets.NewRect("Content", viewport, typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = Vector2.zero;
            var layout = content.GetComponent<VerticalLayoutGroup>();
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            content.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            ScrollRect scroll = rt.GetComponent<ScrollRect>();
            scroll.viewport = viewport;
            scroll.content = content;
            scroll.horizontal = options.Horizontal;
            scroll.vertical = options.Vertical;
            scroll.movementType = ScrollRect.MovementType.Clamped;

            if (options.HandleWidth > 0f && options.Vertical)
            {
                RectTransform bar = UiAssets.NewRect("Scrollbar", rt, typeof(Image), typeof(Scrollbar));
                bar.anchorMin = new Vector2(1f, 0f);
                bar.anchorMax = new Vector2(1f, 1f);
                bar.pivot = new Vector2(1f, 0.5f);
                bar.sizeDelta = new Vector2(options.HandleWidth, -2f * options.HandleInset);
                bar.anchoredPosition = Vector2.zero;
                bar.GetComponent<Image>().color = options.TrackColor;
                RectTransform handle = UiAssets.NewRect("Handle", bar, typeof(Image));
                UiAssets.Stretch(handle);
                handle.GetComponent<Image>().color = UiTheme.Colors.Orange;
                Scrollbar scrollbar = bar.GetComponent<Scrollbar>();
                scrollbar.handleRect = handle;
                scrollbar.targetGraphic = handle.GetComponent<Image>();
                scrollbar.direction = Scrollbar.Direction.BottomToTop;
                scroll.verticalScrollbar = scrollbar;
            }
            return scroll;
        }
    }

    public static class UiPanel
    {
        /// <summary>A wooden panel; nothing drags in the host, so <paramref name="draggable"/> changes nothing here.</summary>
        public static RectTransform CreateWood(Transform parent, UiPlacement placement, bool draggable = false)
        {
            RectTransform rt = UiAssets.NewRect("WoodPanel", parent, typeof(Image));
            placement.ApplyTo(rt);
            Image image = rt.GetComponent<Image>();
            image.sprite = UiSprites.Get("woodpanel_settings");
            image.type = Image.Type.Sliced;
            image.color = UiTheme.Colors.Wood;
            image.raycastTarget = true;
            return rt;
        }
    }
}
