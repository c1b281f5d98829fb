// Stand-in for UnityEngine.UI, the uGUI components (the engine is not available here):
// graphics, texts and images hold their data; Selectable/Button/Toggle/Slider/Scrollbar/InputField/ScrollRect
// keep their state and raise their events when the host clicks or types through EventSystems.
// Nothing is drawn; a small layout pass places the children of layout groups (see LayoutRebuilder).
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap = 0, Overflow = 1 }
    public enum VerticalWrapMode { Truncate = 0, Overflow = 1 }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    [Serializable]
    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private bool m_RaycastTarget = true;
        [SerializeField] private Material m_Material;

        public virtual Color color { get => m_Color; set => m_Color = value; }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public virtual Material material { get => m_Material; set => m_Material = value; }
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Text : MaskableGraphic
    {
        [SerializeField] private string m_Text = string.Empty;
        public Font font;
        public int fontSize = 14;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool supportRichText = true;
        public bool resizeTextForBestFit;
        public int resizeTextMinSize = 10;
        public int resizeTextMaxSize = 40;
        public float lineSpacing = 1f;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;

        public virtual string text { get => m_Text; set => m_Text = value ?? string.Empty; }
        // Rough metrics (no font rasteriser): half an em a character, 1.15 em a line.
        public float preferredWidth => TextMetrics.Width(m_Text, fontSize, supportRichText);
        public float preferredHeight => TextMetrics.Lines(m_Text) * fontSize * 1.15f * lineSpacing;
    }

    internal static class TextMetrics
    {
        internal static string Plain(string s, bool rich) => rich ? System.Text.RegularExpressions.Regex.Replace(s ?? "", "<[^>]*>", "") : s ?? "";
        internal static int Lines(string s) => string.IsNullOrEmpty(s) ? 1 : s.Split('\n').Length;
        internal static float Width(string s, float size, bool rich)
        {
            float max = 0f;
            foreach (var line in Plain(s, rich).Split('\n')) max = Math.Max(max, line.Length * size * 0.5f);
            return max;
        }
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }

        public Sprite sprite;
        public Type type;
        public bool preserveAspect;
        public float pixelsPerUnitMultiplier = 1f;
    }

    [RequireComponent(typeof(RectTransform))]
    public class Mask : UIBehaviour { public bool showMaskGraphic = true; }

    public abstract class BaseMeshEffect : UIBehaviour { }
    public class Shadow : BaseMeshEffect
    {
        public Color effectColor = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance = new Vector2(1f, -1f);
    }
    public class Outline : Shadow { }

    [RequireComponent(typeof(RectTransform))]
    public class CanvasScaler : UIBehaviour
    {
    }

    public class GraphicRaycaster : UIBehaviour
    {
    }

    // ---- layout ----
    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding = new RectOffset();
        public TextAnchor childAlignment;
        protected virtual void OnEnable() => LayoutRebuilder.s_controllers.Add(this);
        protected virtual void OnDisable() => LayoutRebuilder.s_controllers.Remove(this);
    }
    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childForceExpandWidth = true;
        public bool childForceExpandHeight = true;
        public bool childControlWidth = true;
        public bool childControlHeight = true;
        public bool reverseArrangement;
        internal abstract int MainAxis { get; }
    }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { internal override int MainAxis => 1; }
    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout;
        public float minWidth = -1f, minHeight = -1f, preferredWidth = -1f, preferredHeight = -1f, flexibleWidth = -1f, flexibleHeight = -1f;
    }
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit;
        public FitMode verticalFit;
        protected virtual void OnEnable() => LayoutRebuilder.s_controllers.Add(this);
        protected virtual void OnDisable() => LayoutRebuilder.s_controllers.Remove(this);
    }

    // A small layout pass: ContentSizeFitter sizes its rect to the preferred size, and horizontal/vertical
    // layout groups stack their active children (padding, spacing, child control, force expand, flexible
    // LayoutElements, alignment). Preferred sizes come from LayoutElement, nested groups and text metrics.
    // Runs on ForceRebuildLayoutImmediate and once a frame after LateUpdate (EngineLoop).
    public static class LayoutRebuilder
    {
        internal static readonly HashSet<Behaviour> s_controllers = new HashSet<Behaviour>();

        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { if (layoutRoot != null) Layout(layoutRoot); }

        internal static void RebuildAll()
        {
            var roots = new HashSet<RectTransform>();
            foreach (var c in new List<Behaviour>(s_controllers))
            {
                if (!c || !c.isActiveAndEnabled || !(c.transform is RectTransform rt)) continue;
                while (rt.parent is RectTransform p && IsController(p)) rt = p;
                roots.Add(rt);
            }
            foreach (var rt in roots) Layout(rt);
        }

        private static bool IsController(Transform t)
        {
            foreach (var b in t.GetComponents<Behaviour>())
                if ((b is LayoutGroup || b is ContentSizeFitter) && b.isActiveAndEnabled) return true;
            return false;
        }

        private static T Enabled<T>(Transform t) where T : Behaviour
        {
            foreach (var c in t.GetComponents<T>()) if (c.isActiveAndEnabled) return c;
            return null;
        }

        private static void Layout(RectTransform rt)
        {
            if (!rt.gameObject.activeInHierarchy) return;
            var fitter = Enabled<ContentSizeFitter>(rt);
            if (fitter != null)
                for (int axis = 0; axis < 2; axis++)
                {
                    var mode = axis == 0 ? fitter.horizontalFit : fitter.verticalFit;
                    if (mode != ContentSizeFitter.FitMode.Unconstrained)
                        rt.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, mode == ContentSizeFitter.FitMode.MinSize ? Min(rt, axis) : Preferred(rt, axis));
                }
            var group = Enabled<HorizontalOrVerticalLayoutGroup>(rt);
            if (group != null) Arrange(rt, group);
            for (int i = 0; i < rt.childCount; i++)
                if (rt.GetChild(i) is RectTransform child) Layout(child);
        }

        private static List<RectTransform> Children(RectTransform rt)
        {
            var list = new List<RectTransform>();
            for (int i = 0; i < rt.childCount; i++)
            {
                if (!(rt.GetChild(i) is RectTransform c) || !c.gameObject.activeInHierarchy) continue;
                var le = Enabled<LayoutElement>(c);
                if (le == null || !le.ignoreLayout) list.Add(c);
            }
            return list;
        }

        private static float Pad(RectOffset p, int axis) => axis == 0 ? p.horizontal : p.vertical;
        private static bool Controls(HorizontalOrVerticalLayoutGroup g, int axis) => axis == 0 ? g.childControlWidth : g.childControlHeight;
        private static bool Expands(HorizontalOrVerticalLayoutGroup g, int axis) => axis == 0 ? g.childForceExpandWidth : g.childForceExpandHeight;
        private static float ChildSize(HorizontalOrVerticalLayoutGroup g, RectTransform c, int axis) => Controls(g, axis) ? Preferred(c, axis) : c.rect.size[axis];
        private static float Flexible(RectTransform c, int axis)
        {
            var le = Enabled<LayoutElement>(c);
            return le == null ? 0f : Math.Max(0f, axis == 0 ? le.flexibleWidth : le.flexibleHeight);
        }

        /// <summary>
        /// Only a LayoutElement's min counts here, so a layout group's own min size is 0 rather
        /// than built from its children as in Unity, and a MinSize fitter on such a group gives 0.
        /// </summary>
        private static float Min(RectTransform rt, int axis)
        {
            var le = Enabled<LayoutElement>(rt);
            float m = le == null ? -1f : axis == 0 ? le.minWidth : le.minHeight;
            return Math.Max(0f, m);
        }

        internal static float Preferred(RectTransform rt, int axis)
        {
            var le = Enabled<LayoutElement>(rt);
            float pref = le == null ? -1f : axis == 0 ? le.preferredWidth : le.preferredHeight;
            if (pref >= 0f) return Math.Max(pref, Min(rt, axis));
            var g = Enabled<HorizontalOrVerticalLayoutGroup>(rt);
            if (g != null)
            {
                var kids = Children(rt);
                float sum = 0f, max = 0f;
                foreach (var c in kids) { float s = ChildSize(g, c, axis); sum += s; max = Math.Max(max, s); }
                return Pad(g.padding, axis) + (axis == g.MainAxis ? sum + g.spacing * Math.Max(0, kids.Count - 1) : max);
            }
            var text = Enabled<Text>(rt);
            if (text != null) return axis == 0 ? text.preferredWidth : text.preferredHeight;
            var tmp = Enabled<TMPro.TMP_Text>(rt);
            if (tmp != null) return axis == 0 ? tmp.preferredWidth : tmp.preferredHeight;
            return Min(rt, axis);
        }

        private static void Arrange(RectTransform rt, HorizontalOrVerticalLayoutGroup g)
        {
            var kids = Children(rt);
            if (g.reverseArrangement) kids.Reverse();
            int main = g.MainAxis, cross = 1 - main;
            var inner = rt.rect.size - new Vector2(g.padding.horizontal, g.padding.vertical);
            var sizes = new float[kids.Count];
            float total = g.spacing * Math.Max(0, kids.Count - 1), flexSum = 0f;
            for (int i = 0; i < kids.Count; i++) { sizes[i] = ChildSize(g, kids[i], main); total += sizes[i]; flexSum += Flexible(kids[i], main); }
            float leftover = inner[main] - total;
            // Leftover space is only handed out when the group controls child size, whereas in
            // Unity force expand without child control still spreads the children apart.
            bool fill = Controls(g, main) && leftover > 0f && (Expands(g, main) || flexSum > 0f);
            if (fill)
                for (int i = 0; i < kids.Count; i++)
                    sizes[i] += flexSum > 0f ? leftover * Flexible(kids[i], main) / flexSum : leftover / kids.Count;
            int a = (int)g.childAlignment;
            float[] alignAt = { (a % 3) / 2f, (a / 3) / 2f };   // 0 start, 0.5 middle, 1 end, per axis (x from left, y from top)
            float cursor = (main == 0 ? g.padding.left : g.padding.top) + (fill ? 0f : Math.Max(0f, leftover) * alignAt[main]);
            for (int i = 0; i < kids.Count; i++)
            {
                var c = kids[i];
                float crossSize = Controls(g, cross)
                    ? (Expands(g, cross) || Flexible(c, cross) > 0f ? inner[cross] : Preferred(c, cross))
                    : c.rect.size[cross];
                float crossPos = (cross == 0 ? g.padding.left : g.padding.top) + (inner[cross] - crossSize) * alignAt[cross];
                var pos = new Vector2(); var size = new Vector2();
                pos[main] = cursor; size[main] = sizes[i];
                pos[cross] = crossPos; size[cross] = crossSize;
                c.anchorMin = new Vector2(0f, 1f);
                c.anchorMax = new Vector2(0f, 1f);
                c.sizeDelta = size;
                c.anchoredPosition = new Vector2(pos.x + size.x * c.pivot.x, -(pos.y + size.y * (1f - c.pivot.y)));
                cursor += sizes[i] + g.spacing;
            }
        }
    }

    // ---- selectables ----
    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color32(255, 255, 255, 255),
            highlightedColor = new Color32(245, 245, 245, 255),
            pressedColor = new Color32(200, 200, 200, 255),
            selectedColor = new Color32(245, 245, 245, 255),
            disabledColor = new Color32(200, 200, 200, 128),
            colorMultiplier = 1f,
            fadeDuration = 0.1f,
        };
    }

    [Serializable]
    public struct Navigation
    {
        [Flags] public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    [RequireComponent(typeof(RectTransform))]
    public class Selectable : UIBehaviour, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }

        [SerializeField] private bool m_Interactable = true;
        [SerializeField] private Transition m_Transition = Transition.ColorTint;
        /// <summary>
        /// Transition and colours are only stored and nothing tints targetGraphic here, unlike
        /// Unity's Selectable, which does so on each state change.
        /// </summary>
        [SerializeField] private ColorBlock m_Colors = ColorBlock.defaultColorBlock;
        [SerializeField] private Navigation m_Navigation = Navigation.defaultNavigation;
        [SerializeField] private Graphic m_TargetGraphic;

        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        public Transition transition { get => m_Transition; set => m_Transition = value; }
        public ColorBlock colors { get => m_Colors; set => m_Colors = value; }
        public Navigation navigation { get => m_Navigation; set => m_Navigation = value; }
        public Graphic targetGraphic { get => m_TargetGraphic; set => m_TargetGraphic = value; }
        protected bool hasSelection { get; private set; }

        protected virtual void Awake() { if (m_TargetGraphic == null) m_TargetGraphic = GetComponent<Graphic>(); }

        // Interactable also needs every enabled CanvasGroup above to allow it.
        public virtual bool IsInteractable()
        {
            if (!m_Interactable) return false;
            // The walk never stops at a group that ignores parent groups, as Unity's does.
            for (var t = transform; t != null; t = t.parent)
            {
                var g = t.GetComponent<CanvasGroup>();
                if (g != null && g.enabled && !g.interactable) return false;
            }
            return true;
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (IsInteractable() && m_Navigation.mode != Navigation.Mode.None && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
        }
        public virtual void OnSelect(BaseEventData eventData) => hasSelection = true;
        public virtual void OnDeselect(BaseEventData eventData) => hasSelection = false;
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }

        private void Press()
        {
            if (!IsActive() || !IsInteractable()) return;
            m_OnClick.Invoke();
        }
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) Press();
        }
        public virtual void OnSubmit(BaseEventData eventData) => Press();
    }

    public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public class ToggleEvent : UnityEvent<bool> { }
        public ToggleEvent onValueChanged = new ToggleEvent();
        [SerializeField] private bool m_IsOn;
        public bool isOn
        {
            get => m_IsOn;
            set
            {
                if (m_IsOn == value) return;
                m_IsOn = value;
                onValueChanged.Invoke(value);
            }
        }
        private void InternalToggle() { if (IsActive() && IsInteractable()) isOn = !isOn; }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) InternalToggle(); }
        public virtual void OnSubmit(BaseEventData eventData) => InternalToggle();
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }
        public SliderEvent onValueChanged = new SliderEvent();
        [SerializeField] private float m_MinValue, m_MaxValue = 1f, m_Value;
        [SerializeField] private bool m_WholeNumbers;

        public float minValue { get => m_MinValue; set { m_MinValue = value; Set(m_Value); } }
        public float maxValue { get => m_MaxValue; set { m_MaxValue = value; Set(m_Value); } }
        public bool wholeNumbers { get => m_WholeNumbers; set { m_WholeNumbers = value; Set(m_Value); } }
        public float value { get => m_WholeNumbers ? Mathf.Round(m_Value) : m_Value; set => Set(value); }

        private void Set(float input)
        {
            float v = Mathf.Clamp(input, Math.Min(m_MinValue, m_MaxValue), Math.Max(m_MinValue, m_MaxValue));
            if (m_WholeNumbers) v = Mathf.Round(v);
            if (m_Value == v) return;
            m_Value = v;
            onValueChanged.Invoke(v);
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public RectTransform handleRect;
        public Direction direction;
    }

    // Scroll positions are computed from the content's and viewport's rects, both in viewport space.
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        public RectTransform content;
        [SerializeField] private RectTransform m_Viewport;
        public bool horizontal = true, vertical = true, inertia = true;
        /// <summary>
        /// movementType, inertia, velocity and scrollSensitivity are only stored, so content never
        /// moves on its own or by the wheel here, unlike Unity's ScrollRect.
        /// </summary>
        public MovementType movementType = MovementType.Elastic;
        public float scrollSensitivity = 1f;
        public Scrollbar verticalScrollbar;
        public ScrollRectEvent onValueChanged = new ScrollRectEvent();
        public Vector2 velocity { get; set; }

        public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }
        private RectTransform ViewRect => m_Viewport != null ? m_Viewport : (RectTransform)transform;

        private float Normalized(int axis)
        {
            if (content == null) return 0f;
            var b = RectTransformUtility.RectBounds(ViewRect, content);
            var v = ViewRect.rect;
            float hidden = b.size[axis] - v.size[axis];
            float viewMin = axis == 0 ? v.xMin : v.yMin;
            if (hidden <= 0f) return viewMin > b.min[axis] ? 1f : 0f;
            return (viewMin - b.min[axis]) / hidden;
        }
        private void SetNormalized(float value, int axis)
        {
            if (content == null) return;
            var b = RectTransformUtility.RectBounds(ViewRect, content);
            float hidden = b.size[axis] - ViewRect.rect.size[axis];
            if (hidden <= 0f) return;
            float shift = (Normalized(axis) - value) * hidden;
            var p = content.anchoredPosition;
            p[axis] += shift;
            content.anchoredPosition = p;
            // Fires at once here, and up to twice when normalizedPosition sets both axes, where
            // Unity's ScrollRect raises it from LateUpdate.
            onValueChanged.Invoke(normalizedPosition);
        }

        public float verticalNormalizedPosition { get => Normalized(1); set => SetNormalized(value, 1); }
        public Vector2 normalizedPosition
        {
            get => new Vector2(Normalized(0), Normalized(1));
            set { SetNormalized(value.x, 0); SetNormalized(value.y, 1); }
        }
    }

    // Text entry: the host types with text = ... (or AppendText), and a Return key press (Input.SimulateKeyDown)
    // while the field is focused ends the edit and submits, as the real field does in its update.
    public class InputField : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public class SubmitEvent : UnityEvent<string> { }
        public class OnChangeEvent : UnityEvent<string> { }

        [SerializeField] private string m_Text = string.Empty;
        [SerializeField] private int m_CharacterLimit;
        public LineType lineType;
        public Text textComponent;
        public Graphic placeholder;
        public int caretPosition { get; set; }
        public SubmitEvent onEndEdit = new SubmitEvent();
        public SubmitEvent onSubmit = new SubmitEvent();
        public OnChangeEvent onValueChanged = new OnChangeEvent();

        public bool isFocused { get; private set; }
        public int characterLimit { get => m_CharacterLimit; set { m_CharacterLimit = Math.Max(0, value); SetText(m_Text, true); } }
        public string text { get => m_Text; set => SetText(value, true); }

        private void SetText(string value, bool notify)
        {
            value ??= string.Empty;
            if (lineType == LineType.SingleLine) value = value.Replace("\n", "").Replace("\r", "");
            if (m_CharacterLimit > 0 && value.Length > m_CharacterLimit) value = value.Substring(0, m_CharacterLimit);
            bool changed = value != m_Text;
            m_Text = value;
            caretPosition = Math.Min(caretPosition, value.Length);
            if (textComponent != null) textComponent.text = value;
            if (placeholder != null) placeholder.enabled = value.Length == 0;
            if (changed && notify) onValueChanged.Invoke(value);
        }

        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable()) return;
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != gameObject)
                EventSystem.current.SetSelectedGameObject(gameObject);
            // Focus starts at once here, while Unity's InputField sets isFocused only on its next
            // update.
            isFocused = true;
            caretPosition = m_Text.Length;
        }

        public void DeactivateInputField() => DeactivateInputField(false);
        public void DeactivateInputField(bool clearSelection)
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(m_Text);
            if (clearSelection && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                EventSystem.current.SetSelectedGameObject(null);
        }

        /// <summary>
        /// shift is ignored as there is no selection here, unlike Unity, where MoveTextEnd(true)
        /// extends the selection to the end.
        /// </summary>
        public void MoveTextEnd(bool shift) => caretPosition = m_Text.Length;

        public override void OnSelect(BaseEventData eventData) { base.OnSelect(eventData); ActivateInputField(); }
        public override void OnDeselect(BaseEventData eventData) { DeactivateInputField(); base.OnDeselect(eventData); }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) ActivateInputField(); }
        public virtual void OnSubmit(BaseEventData eventData) { if (IsActive() && IsInteractable() && !isFocused) ActivateInputField(); }

        private void Update()
        {
            if (!isFocused) return;
            // Escape keeps the typed text here, unlike Unity, which puts back the text the edit
            // began with.
            if (Input.GetKeyDown(KeyCode.Escape)) { DeactivateInputField(); return; }
            if (lineType != LineType.MultiLineNewline && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)))
            {
                onSubmit.Invoke(m_Text);
                DeactivateInputField();
            }
        }

        /// <summary>
        /// Focus drops without onEndEdit here, unlike Unity, whose OnDisable ends the edit through
        /// DeactivateInputField.
        /// </summary>
        protected virtual void OnDisable() { isFocused = false; }
    }
}
