/*
 * Lets the player pick a coin amount to contribute, using a clone of the game's SplitDialog.
 * CaptureTemplate must run first with a live SplitDialog. Build then instantiates that template
 * under a window, recentres it, and adjusts its gamepad hints and group; it returns null when
 * there is no template or no SplitDialog. Open sets the slider range and step and stores the
 * callback. Accept reads the slider and passes the amount to that callback once, while Close or
 * cancel drops the callback. Tick moves the slider by the current step on arrow, D-pad or stick
 * presses.
 */
using System;
using M2Core.Content;
using SocialSystem.Core.Guilds;
using SocialSystem.Localization;
using SocialSystem.UI.Gamepad;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SocialSystem.UI
{
    // Вклад монет в гильдию: клон ванильного SplitDialog со своим заголовком, иконкой монет
    // и шагом слайдера по размеру суммы.
    internal sealed class ContributeDialog
    {
        /// <summary>
        /// These are shared by every instance, so the template is captured once and each Build
        /// clones it. The holder is passed by ref to VanillaTemplate.Capture, which may set it.
        /// </summary>
        private static GameObject _templateHolder;
        private static GameObject _template;

        private readonly GameObject _root;
        private readonly SplitDialog _split;
        private readonly UIGroupHandler _group;
        private readonly TMP_Text _title;
        private Action<int> _onContribute;
        /// <summary>
        /// This is the slider increment per Tick press, recomputed on every Open from the clamped
        /// maximum.
        /// </summary>
        private int _step = 1;

        private ContributeDialog(GameObject root, SplitDialog split, UIGroupHandler group, TMP_Text title)
        {
            _root = root;
            _split = split;
            _group = group;
            _title = title;
            // Subscribed once for the instance's lifetime, so both accept and cancel reach this
            // object's handlers.
            _split.SplitAccepted += Accept;
            _split.SplitCanceled += Close;
        }

        /// <summary>
        /// False when the root has been destroyed (Unity null) or is inactive.
        /// </summary>
        public bool IsOpen => _root != null && _root.activeSelf;

        public static void CaptureTemplate(SplitDialog dialog)
        {
            // A null dialog leaves any earlier template in place.
            if (dialog != null)
                _template = VanillaTemplate.Capture(dialog.gameObject, ref _templateHolder, "ContributeDialog");
        }

        public static ContributeDialog Build(Transform windowRoot)
        {
            if (_template == null) return null;
            GameObject root = UnityEngine.Object.Instantiate(_template, windowRoot, false);
            root.name = "ContributeDialog";
            // Kept inactive until Open, so a freshly built dialog is never visible.
            root.SetActive(false);
            SplitDialog split = root.GetComponent<SplitDialog>();
            UIGroupHandler group = root.GetComponent<UIGroupHandler>();
            // Without a SplitDialog the clone cannot work, so it is destroyed and Build returns
            // null.
            if (split == null) { UnityEngine.Object.Destroy(root); return null; }

            // Runs the game's localizer over the clone's texts before Open replaces the title.
            global::Localization.instance.Localize(root.transform);
            TMP_Text title = CenterPanel(root.transform);
            foreach (UIGamePad hint in root.GetComponentsInChildren<UIGamePad>(true))
            {
                // Blanking the JoyButtonB key detaches that hint from the B button in the clone.
                if (hint.m_zinputKey == "JoyButtonB") hint.m_zinputKey = string.Empty;
            }
            if (group != null)
            {
                // The group uses the shared dialog priority from WindowGamepad, and the A-button
                // hint becomes the default gamepad selection when one exists.
                group.m_groupPriority = WindowGamepad.DialogGroupPriority;
                UIGamePad accept = Array.Find(root.GetComponentsInChildren<UIGamePad>(true),
                    pad => pad.m_zinputKey == "JoyButtonA");
                if (accept != null) group.m_defaultElement = accept.gameObject;
            }
            return new ContributeDialog(root, split, group, title);
        }

        // Панели позиций — в ноль, фон диалога — строго по центру родителя.
        private static readonly string[] PanelNames = { "PanelNormalPosition", "PanelTouchPosition" };

        /// <summary>
        /// Returns the Text child of win_bkg, or null when win_bkg or its Text is missing; Open
        /// then leaves the title alone.
        /// </summary>
        private static TMP_Text CenterPanel(Transform root)
        {
            foreach (string name in PanelNames)
            {
                RectTransform p = root.Find(name) as RectTransform;
                if (p != null) p.anchoredPosition = Vector2.zero;
            }
            RectTransform bkg = root.Find("win_bkg") as RectTransform;
            if (bkg == null) return null;
            bkg.anchorMin = bkg.anchorMax = new Vector2(0.5f, 0.5f);
            bkg.anchoredPosition = Vector2.zero;
            return bkg.Find("Text")?.GetComponent<TMP_Text>();
        }

        public void Open(int coins, Action<int> onContribute)
        {
            // The slider maximum stays within Min..Max: zero or negative coins still give 1, and
            // 50000 coins give 31968.
            int max = Mathf.Clamp(coins, GuildContributions.Min, GuildContributions.Max);
            _onContribute = onContribute;
            // The step comes from the clamped maximum, not the raw coin count.
            _step = GuildContributions.StepFor(max);
            _split.UpdateLimits(max, false);
            // The slider starts at 1 on every Open instead of keeping the last chosen amount.
            _split.SliderValue = 1f;
            _split.UpdateIcon(GuildDisplay.CoinIcon, ItemCosts.DisplayName("Coins"));
            if (_title != null) _title.text = SocialLocalization.T("socialsystem_ui_guild_contribute");
            _split.SetActive(true);
            // WindowGamepad.Interrupt follows each visibility change here, on Open and on Close,
            // and also on Accept.
            WindowGamepad.Interrupt();
        }

        public void Close()
        {
            // The callback is cleared even when the dialog is already closed, so a later Accept
            // invokes nothing.
            _onContribute = null;
            if (IsOpen)
            {
                _split.SetActive(false);
                WindowGamepad.Interrupt();
            }
        }

        public void SetGroupActive(bool active)
        {
            // The group can only become active while the dialog is open.
            if (_group != null) _group.SetActive(active && IsOpen);
        }

        // Шаг слайдера стрелками, D‑pad и стиком при открытом диалоге.
        public void Tick()
        {
            if (!IsOpen) return;
            int dir = Pressed(KeyCode.RightArrow, "JoyDPadRight", "JoyLStickRight") ? 1
                : Pressed(KeyCode.LeftArrow, "JoyDPadLeft", "JoyLStickLeft") ? -1 : 0;
            if (dir == 0) return;
            Slider s = _split.m_splitSlider;
            // Example: with step 10, value 95 and max 100, a right press gives 105, which is
            // clamped to 100.
            _split.SliderValue = Mathf.Clamp(s.value + dir * _step, s.minValue, s.maxValue);
        }

        private static bool Pressed(KeyCode key, string dpad, string stick)
            => ZInput.GetKeyDown(key, true) || ZInput.GetButtonDown(dpad) || ZInput.GetButtonDown(stick);

        private void Accept()
        {
            Action<int> callback = _onContribute;
            // The slider value is truncated to an int.
            int amount = (int)_split.m_splitSlider.value;
            // The callback is cleared before it runs. A callback that calls Open therefore keeps
            // its new callback, and a second Accept without Open invokes nothing.
            _onContribute = null;
            WindowGamepad.Interrupt();
            callback?.Invoke(amount);
        }
    }
}
