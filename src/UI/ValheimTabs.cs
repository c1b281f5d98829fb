using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SocialSystem.UI
{
    /// <summary>
    /// The vanilla workbench's top tab bar, borrowed from the game: two
    /// buttons from the player's own crafting panel - the first tab and the
    /// last one - plus their KeyHints, stretched over the given width and
    /// recaptioned.
    /// </summary>
    internal sealed class ValheimTabs
    {
        public const float Height = 30f;
        public const float Gap = 6f;

        private readonly Button[] _buttons;
        private readonly TMP_Text[] _labels;
        private readonly string[] _labelKeys;
        private readonly bool[] _visible;
        private readonly Vector2 _topLeft;
        private readonly float _totalWidth;
        private readonly Hint _hintPrevious;
        private readonly Hint _hintNext;

        private ValheimTabs(Button[] buttons, TMP_Text[] labels, string[] labelKeys,
            Vector2 topLeft, float totalWidth, Hint hintPrevious, Hint hintNext)
        {
            _buttons = buttons;
            _labels = labels;
            _labelKeys = labelKeys;
            _topLeft = topLeft;
            _totalWidth = totalWidth;
            _hintPrevious = hintPrevious;
            _hintNext = hintNext;
            // Every tab starts visible.
            _visible = new bool[buttons.Length];
            for (int i = 0; i < buttons.Length; i++)
            {
                _visible[i] = true;
            }
            for (int i = 0; i < buttons.Length; i++)
            {
                // A copy per pass, so each listener selects its own tab rather than the loop's
                // final index.
                int index = i;
                // Clicks notify, so Changed fires for a player's pick.
                buttons[i].onClick.AddListener(() => Select(index, true));
            }
        }

        /// <summary>The selected tab changed by a click - not
        /// Select/SetVisible - the content behind has to follow.</summary>
        public event System.Action<int> Changed;

        public int Selected { get; private set; }

        /// <summary>
        /// Build returns null until both templates are captured.
        /// </summary>
        public static bool Ready => _firstTemplate != null && _lastTemplate != null;

        /// <summary>Hidden templates captured from the game's own crafting tabs.</summary>
        private static GameObject _firstHolder, _firstTemplate, _lastHolder, _lastTemplate;

        public static void CaptureTemplates(Button craft, Button upgrade)
        {
            // A missing button leaves any earlier capture in place.
            if (craft == null || upgrade == null)
            {
                return;
            }
            _firstTemplate = VanillaTemplate.Capture(craft.gameObject, ref _firstHolder, "TabFirst");
            _lastTemplate = VanillaTemplate.Capture(upgrade.gameObject, ref _lastHolder, "TabLast");
        }

        /// <summary>Builds the bar: the last tab from the last template, the
        /// rest from the first, evenly spread over the width.</summary>
        public static ValheimTabs Build(Transform parent, Vector2 topLeft, float totalWidth, params string[] labelKeys)
        {
            // Null when the templates are missing or there are fewer than two tabs; callers must
            // check.
            if (!Ready || labelKeys.Length < 2)
            {
                return null;
            }
            Button[] buttons = new Button[labelKeys.Length];
            TMP_Text[] labels = new TMP_Text[labelKeys.Length];
            Hint hintPrevious = default;
            Hint hintNext = default;
            for (int i = 0; i < labelKeys.Length; i++)
            {
                bool last = i == labelKeys.Length - 1;
                // Only the last tab copies the second template; every middle tab copies the first.
                GameObject go = Object.Instantiate(last ? _lastTemplate : _firstTemplate, parent, false);
                go.name = "Tab_" + i;
                go.SetActive(true);
                // Only the end tabs keep a KeyHint; middle tabs lose theirs.
                Hint hint = TakeOverGamepad(go, i == 0 || last);
                if (i == 0)
                {
                    hintPrevious = hint;
                }
                else if (last)
                {
                    hintNext = hint;
                }
                // Top-left anchoring, fixed height; Arrange owns x and width.
                RectTransform rect = (RectTransform)go.transform;
                rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
                Button button = go.GetComponent<Button>();
                // A fresh event drops every listener copied from the template, persistent ones
                // too, so a click reaches only the listeners added here.
                button.onClick = new Button.ButtonClickedEvent();
                // Vanilla's own tab click sound.
                ButtonSfx sfx = go.GetComponent<ButtonSfx>();
                if (sfx != null)
                {
                    // Added before the constructor's select listener, so the sound plays first.
                    button.onClick.AddListener(sfx.OnClick);
                }
                buttons[i] = button;
                // Includes inactive children; the label may still be null, and ApplyLabels skips
                // it.
                labels[i] = go.GetComponentInChildren<TMP_Text>(true);
            }
            ValheimTabs tabs = new ValheimTabs(buttons, labels, labelKeys, topLeft, totalWidth,
                hintPrevious, hintNext);
            tabs.Arrange();
            tabs.ApplyLabels();
            // Not notifying, so building raises no Changed.
            tabs.Select(0, false);
            return tabs;
        }

        /// <summary>Selects a tab like the game's own SetActiveTab: the picked
        /// one gets highlighted by the disable, the rest are enabled.</summary>
        public void Select(int index) => Select(index, false);

        /// <summary>
        /// At least one tab must stay visible: Arrange divides by the visible count and puts the
        /// hints on the first and last visible tab.
        /// </summary>
        public void SetVisible(int index, bool visible)
        {
            if (_visible[index] == visible)
            {
                return;
            }
            _visible[index] = visible;
            _buttons[index].gameObject.SetActive(visible);
            Arrange();
        }

        /// <summary>The gamepad triggers step to the neighboring visible tab.</summary>
        public bool StepWithTriggers()
        {
            int delta = ZInput.GetButtonDown("JoyLTrigger") ? -1
                : ZInput.GetButtonDown("JoyRTrigger") ? 1 : 0;
            // The left trigger wins when both are pressed in the same frame.
            return delta != 0 && Step(delta);
        }

        private bool Step(int delta)
        {
            // Walks away from the selection, skipping hidden tabs, and stops at either end without
            // wrapping.
            for (int i = Selected + System.Math.Sign(delta); i >= 0 && i < _buttons.Length;
                i += System.Math.Sign(delta))
            {
                if (_visible[i])
                {
                    // Presses the button as a click would, so the sound plays and Changed fires.
                    _buttons[i].OnSubmit(null);
                    return true;
                }
            }
            return false;
        }

        /// <summary>The bar's own hint badges; each shows only while there is
        /// a tab to its side.</summary>
        public void ShowHints(bool active)
        {
            // The first visible tab has nothing before it, so the previous hint hides; the next
            // hint likewise hides on the last.
            SetShown(_hintPrevious.Glyph, active && Selected != FirstVisible);
            SetShown(_hintNext.Glyph, active && Selected != LastVisible);
        }

        public void ApplyLabels()
        {
            for (int i = 0; i < _labels.Length; i++)
            {
                if (_labels[i] != null)
                {
                    _labels[i].text = SocialSystem.Localization.SocialLocalization.T(_labelKeys[i])
                        .ToUpper(CultureInfo.CurrentCulture);
                }
            }
        }

        private int FirstVisible => System.Array.IndexOf(_visible, true);
        private int LastVisible => System.Array.LastIndexOf(_visible, true);

        private void Arrange()
        {
            int visible = 0;
            foreach (bool shown in _visible)
            {
                visible += shown ? 1 : 0;
            }
            // 260 wide with two visible tabs gives (260 - 6) / 2 = 127 each, the second at x +
            // 133.
            float width = (_totalWidth - (visible - 1) * Gap) / visible;
            int slot = 0;
            for (int i = 0; i < _buttons.Length; i++)
            {
                if (!_visible[i])
                {
                    continue;
                }
                RectTransform rect = (RectTransform)_buttons[i].transform;
                rect.sizeDelta = new Vector2(width, Height);
                rect.anchoredPosition = _topLeft + new Vector2(slot * (width + Gap), 0f);
                slot++;
            }
            // The hints follow the ends of the bar as tabs are hidden or shown.
            _hintPrevious.MoveTo(_buttons[FirstVisible].transform);
            _hintNext.MoveTo(_buttons[LastVisible].transform);
        }

        private void Select(int index, bool notify)
        {
            // Changed fires only for a notifying call that picks a different tab.
            bool changed = index != Selected;
            Selected = index;
            for (int i = 0; i < _buttons.Length; i++)
            {
                _buttons[i].interactable = i != index;
            }
            if (notify && changed)
            {
                Changed?.Invoke(index);
            }
        }

        /// <summary>Removes the template's gamepad component, keeping its KeyHint
        /// only when it will be reused; otherwise the hint is destroyed.</summary>
        private static Hint TakeOverGamepad(GameObject tab, bool keepHint)
        {
            UIGamePad gamepad = tab.GetComponent<UIGamePad>();
            if (gamepad == null)
            {
                return default;
            }
            // Only a hint under the tab itself is taken over; one elsewhere is left alone.
            GameObject hint = gamepad.m_hint != null && gamepad.m_hint.transform.IsChildOf(tab.transform)
                ? gamepad.m_hint : null;
            // DestroyImmediate, so the component is already gone while the copy is set up in this
            // same call.
            Object.DestroyImmediate(gamepad);
            if (hint != null && !keepHint)
            {
                Object.DestroyImmediate(hint);
                return default;
            }
            // Keep the hint hidden until the bar decides.
            SetShown(hint, false);
            // The path from the tab to the hint's parent lets MoveTo find the same spot on another
            // tab.
            return hint != null ? new Hint(hint, PathBelow(hint.transform.parent, tab.transform)) : default;
        }

        /// <summary>A tab's own KeyHint badge, re-parented onto whichever tab
        /// currently sits at its end of the bar.</summary>
        private readonly struct Hint
        {
            private readonly string _parentPath;

            public Hint(GameObject glyph, string parentPath)
            {
                Glyph = glyph;
                _parentPath = parentPath;
            }

            public GameObject Glyph { get; }

            public void MoveTo(Transform tab)
            {
                // A default Hint has a null Glyph and a null path, so this check must come before
                // the path is read.
                if (Glyph == null)
                {
                    return;
                }
                // An empty path means the hint sat directly on the tab; a path not found on the
                // target tab falls back to the tab itself.
                Transform target = _parentPath.Length != 0 ? tab.Find(_parentPath) ?? tab : tab;
                if (Glyph.transform.parent != target)
                {
                    Glyph.transform.SetParent(target, false);
                }
            }
        }
        private static string PathBelow(Transform child, Transform root)
        {
            // child must be root or below it: a chain root, A, B gives "A/B", and child == root
            // gives an empty path.
            string path = string.Empty;
            for (Transform t = child; t != root; t = t.parent)
            {
                path = path.Length == 0 ? t.name : t.name + "/" + path;
            }
            return path;
        }

        /// <summary>Changes the active state only when it differs.</summary>
        private static void SetShown(GameObject go, bool shown)
        {
            if (go != null && go.activeSelf != shown)
            {
                go.SetActive(shown);
            }
        }
    }
}
