// Stand-in for the M2Core helper library's window management: the window stack (top window,
// Escape / controller back), the right-click context menu and the input block counter.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace M2Core.UI
{
    /// <summary>Open windows in the order they came up; the last one is on top and gets Escape first.</summary>
    public static class UiWindowStack
    {
        private sealed class Entry
        {
            public object Owner;
            public RectTransform Root;
            public Action<bool> Back;
        }

        private static readonly List<Entry> Entries = new List<Entry>();

        /// <summary>An open context menu stands above every window.</summary>
        public static object Top { get { Prune(); return UiContextMenu.IsOpen ? UiContextMenu.Owner : Entries.Count > 0 ? Entries[Entries.Count - 1].Owner : null; } }

        /// <summary>Puts the window on top (again); <paramref name="back"/> gets true for a controller back press.</summary>
        public static void Open(object owner, RectTransform root, Action<bool> back)
        {
            Entries.RemoveAll(e => e.Owner == owner);
            Entries.Add(new Entry { Owner = owner, Root = root, Back = back });
            if (root != null) root.SetAsLastSibling();
        }

        public static void BringToTop(object owner)
        {
            Entry entry = Entries.FirstOrDefault(e => e.Owner == owner);
            if (entry == null) return;
            Entries.Remove(entry);
            Entries.Add(entry);
            if (entry.Root != null) entry.Root.SetAsLastSibling();
        }

        public static void Close(object owner) => Entries.RemoveAll(e => e.Owner == owner);

        public static bool IsTop(object owner) => owner != null && Top == owner;

        /// <summary>True when <paramref name="a"/> is open and above <paramref name="b"/> (or b is not open).</summary>
        public static bool IsAbove(object a, object b)
        {
            int ia = IndexOf(a);
            return ia >= 0 && ia > IndexOf(b);
        }

        /// <summary>
        /// One back gesture: an open context menu closes first, else the top window's back handler
        /// runs. False when there was nothing to go back from.
        /// </summary>
        public static bool Escape(bool fromController)
        {
            if (UiContextMenu.IsOpen)
            {
                UiContextMenu.Close();
                return true;
            }
            Prune();
            if (Entries.Count == 0) return false;
            Entries[Entries.Count - 1].Back?.Invoke(fromController);
            return true;
        }

        /// <summary>Called every frame: Escape on the keyboard, B on a controller; a press the stack used is spent.</summary>
        internal static void Tick()
        {
            if (ZInput.GetKeyDown(KeyCode.Escape)) { if (Escape(false)) Input.ResetInputAxes(); }
            else if (ZInput.IsGamepadActive() && ZInput.GetButtonDown("JoyButtonB") && Escape(true)) ZInput.ResetButtonStatus("JoyButtonB");
        }

        private static int IndexOf(object owner)
        {
            Prune();
            return owner == null ? -1 : Entries.FindIndex(e => e.Owner == owner);
        }

        // A window whose root was destroyed is gone from the stack.
        private static void Prune() => Entries.RemoveAll(e => e.Root is null ? false : e.Root == null);
    }

    public sealed class UiMenuItem
    {
        public UiMenuItem(string label, Action action, bool enabled = true)
        {
            Label = label ?? string.Empty;
            Action = action;
            Enabled = enabled;
        }

        public string Label { get; }
        public Action Action { get; }
        /// <summary>A disabled item is listed greyed out and cannot be chosen.</summary>
        public bool Enabled { get; }
    }

    public sealed class UiMenuStyle
    {
        public Color BackgroundColor { get; set; } = new Color(0.1f, 0.08f, 0.05f, 0.95f);
        public Color HighlightColor { get; set; } = new Color(0.5f, 0.35f, 0.15f, 0.95f);
        public Color TextColor { get; set; } = Color.white;
        public Color DisabledTextColor { get; set; } = new Color(0.55f, 0.55f, 0.55f, 1f);
        public int FontSize { get; set; } = 16;
        public float ItemHeight { get; set; } = 30f;
        public float Width { get; set; } = 200f;
    }

    /// <summary>
    /// One right-click menu at a time, built under the root canvas; a click beside it closes it. A
    /// controller moves between its enabled items with the D-pad or stick and chooses with A.
    /// </summary>
    public static class UiContextMenu
    {
        private static GameObject _root;
        private static List<UiMenuItem> _items = new List<UiMenuItem>();
        private static readonly List<GameObject> _rows = new List<GameObject>();

        /// <summary>What the window stack sees on top while the menu is open.</summary>
        internal static readonly object Owner = new object();

        public static bool IsOpen => _root != null;
        public static IReadOnlyList<UiMenuItem> Items => IsOpen ? _items : (IReadOnlyList<UiMenuItem>)Array.Empty<UiMenuItem>();

        /// <summary>Opens at a screen position (the menu's top-left corner goes there).</summary>
        public static void Open(IReadOnlyList<UiMenuItem> items, Vector2 screenPosition, UiMenuStyle style = null)
        {
            RectTransform menu = Build(items, style);
            if (menu != null) menu.anchoredPosition = UiRoot.ScreenToCanvas(screenPosition);
        }

        /// <summary>Opens below the given rect, left edges aligned.</summary>
        public static void Open(IReadOnlyList<UiMenuItem> items, RectTransform anchor, UiMenuStyle style = null)
        {
            RectTransform menu = Build(items, style);
            if (menu == null || anchor == null) return;
            var corners = new Vector3[4];
            anchor.GetWorldCorners(corners);
            Vector3 local = menu.parent.InverseTransformPoint(corners[0]);
            var canvas = (RectTransform)menu.parent;
            menu.anchoredPosition = new Vector2(local.x, local.y) + canvas.rect.size * canvas.pivot;
        }

        public static void Close()
        {
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
            _items = new List<UiMenuItem>();
            _rows.Clear();
        }

        // Called every frame before the windows read the controller; a press the menu used is spent.
        internal static void Tick()
        {
            EventSystem events = EventSystem.current;
            if (!IsOpen || events == null || !ZInput.IsGamepadActive()) return;
            int current = _rows.IndexOf(events.currentSelectedGameObject);
            int step = ZInput.GetButtonDown("JoyDPadDown") || ZInput.GetButtonDown("JoyLStickDown") ? 1
                : ZInput.GetButtonDown("JoyDPadUp") || ZInput.GetButtonDown("JoyLStickUp") ? -1 : 0;
            if (step != 0)
            {
                for (int i = current + step; i >= 0 && i < _rows.Count; i += step)
                    if (_items[i].Enabled) { events.SetSelectedGameObject(_rows[i]); break; }
            }
            else if (current >= 0 && ZInput.GetButtonDown("JoyButtonA"))
            {
                ZInput.ResetButtonStatus("JoyButtonA");
                Choose(_items[current]);
            }
        }

        /// <summary>Chooses the enabled item with this label (case ignored): the menu closes, then its action runs.</summary>
        public static bool Choose(string label)
        {
            UiMenuItem item = Items.FirstOrDefault(i => i.Enabled && string.Equals(i.Label, label, StringComparison.OrdinalIgnoreCase));
            if (item == null) return false;
            Choose(item);
            return true;
        }

        private static void Choose(UiMenuItem item)
        {
            if (!item.Enabled || !_items.Contains(item)) return;
            Close();
            item.Action?.Invoke();
        }

        // An empty list opens nothing. Returns the menu panel, anchored at the canvas's bottom-left.
        private static RectTransform Build(IReadOnlyList<UiMenuItem> items, UiMenuStyle style)
        {
            Close();
            RectTransform canvas = UiRoot.Front;
            if (items == null || items.Count == 0 || canvas == null) return null;
            style ??= new UiMenuStyle();
            _items = items.ToList();

            // A full-screen, invisible button under the menu: clicking beside the menu closes it.
            RectTransform blocker = UiAssets.NewRect("M2Core_ContextMenu", canvas, typeof(Image), typeof(Button));
            UiAssets.Stretch(blocker);
            blocker.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
            blocker.GetComponent<Button>().onClick.AddListener(Close);
            _root = blocker.gameObject;

            RectTransform menu = UiAssets.NewRect("Menu", blocker, typeof(Image), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            menu.anchorMin = menu.anchorMax = Vector2.zero;
            menu.pivot = new Vector2(0f, 1f);
            menu.sizeDelta = new Vector2(style.Width, style.ItemHeight * _items.Count);
            menu.GetComponent<Image>().color = style.BackgroundColor;
            var layout = menu.GetComponent<VerticalLayoutGroup>();
            layout.childControlHeight = true;
            layout.childControlWidth = true;
            layout.childForceExpandHeight = false;
            menu.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var textStyle = new UiTextStyle(null, style.FontSize, style.TextColor, false, TextAnchor.MiddleLeft);
            GameObject first = null;
            foreach (UiMenuItem item in _items)
            {
                RectTransform row = UiAssets.NewRect("Item_" + item.Label, menu, typeof(Image), typeof(Button), typeof(LayoutElement));
                row.GetComponent<LayoutElement>().preferredHeight = style.ItemHeight;
                Image background = row.GetComponent<Image>();
                background.color = Color.white;
                Button button = row.GetComponent<Button>();
                button.targetGraphic = background;
                ColorBlock colors = button.colors;
                colors.normalColor = new Color(0f, 0f, 0f, 0f);
                colors.highlightedColor = colors.selectedColor = colors.pressedColor = style.HighlightColor;
                button.colors = colors;
                button.interactable = item.Enabled;
                button.onClick.AddListener(() => Choose(item));

                Text label = UiText.Create(row, item.Label, UiPlacement.Center(new Vector2(style.Width, style.ItemHeight)),
                    item.Enabled ? textStyle : textStyle.WithColor(style.DisabledTextColor));
                UiAssets.Stretch(label.rectTransform, 4f);
                _rows.Add(row.gameObject);
                if (first == null && item.Enabled) first = row.gameObject;
            }

            // A controller starts on the first item it can choose.
            if (first != null && EventSystem.current != null && ZInput.IsGamepadActive())
                EventSystem.current.SetSelectedGameObject(first);
            return menu;
        }
    }

    /// <summary>
    /// Holders that keep the game's own input off (typing into a window, a window driven by a
    /// controller). Input is blocked while at least one is held.
    /// </summary>
    public static class UiInputBlock
    {
        private static readonly List<object> Holders = new List<object>();

        public static bool IsBlocked => Holders.Count > 0;

        public static void Push(object holder) => Holders.Add(holder);

        /// <summary>Drops one hold of this holder; a holder that holds nothing is ignored.</summary>
        public static void Pop(object holder) => Holders.Remove(holder);

        // The game's keyboard actions; while a hold is on they read as released, so a key typed or
        // submitted in a window does not also walk, open the chat, the map or the inventory.
        private static readonly string[] GameKeys = { "Forward", "Backward", "Left", "Right", "Jump", "Use", "Inventory", "Chat", "Map" };

        internal static void SpendGameKeys()
        {
            if (!IsBlocked) return;
            foreach (string key in GameKeys) ZInput.ResetButtonStatus(key);
        }
    }
}
