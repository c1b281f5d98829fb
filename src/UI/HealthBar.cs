using SocialSystem.Client;
using SocialSystem.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SocialSystem.UI
{
    // The panels' own health bar: a copy of the vanilla bar, filled from the
    // member's reported health. A dead or unknown character reads as 0%.
    //
    // The width is segmented like the vanilla bar (25 health a segment).
    internal sealed class HealthBar
    {
        /// <summary>
        /// Worked example for the width: max health 100 gives 100 / 25 × 32 = 128; max health 110
        /// gives 4.4 × 32 = 140.8, which rounds up to 141.
        /// </summary>
        private const float HealthPerSegment = 25f;
        private const float SegmentWidth = 32f;

        private static GameObject _templateHolder;
        private static RectTransform _template;

        private readonly GameObject _root;
        private readonly GuiBar[] _bars;
        private readonly float _barWidth;
        private readonly RectTransform _fallbackFill;  // the procedural bar, when there is no template
        private readonly TMP_Text _number;
        private float _naturalWidth;
        private int _shownHealth = -1;
        private long _playerId;
        private bool _assigned;

        /// <summary>
        /// _naturalWidth starts at the creation width, so segmentation runs only once max health
        /// asks for a different width.
        /// </summary>
        private HealthBar(GameObject root, GuiBar[] bars, float barWidth, RectTransform fallbackFill, TMP_Text number)
        {
            _root = root;
            _bars = bars;
            _barWidth = barWidth;
            _naturalWidth = barWidth;
            _fallbackFill = fallbackFill;
            _number = number;
        }

        /// <summary>
        /// A null bar is ignored and any template captured earlier is kept.
        /// </summary>
        public static void CaptureTemplate(RectTransform bar)
        {
            if (bar == null)
            {
                return;
            }

            _template = (RectTransform)VanillaTemplate.Capture(bar.gameObject, ref _templateHolder, "HealthBar").transform;
        }

        public static HealthBar Create(Transform parent, Vector2 anchor, Vector2 position, float width, float height)
        {
            // No template captured: the procedural bar stands in.
            if (_template == null)
            {
                RectTransform fallback = SocialUiFactory.CreateBar(parent, "HealthBar", SocialUiFactory.HealthColor, anchor, position, new Vector2(width, height));
                // The fallback has no GuiBars and no number, so Update fills it and returns before
                // the segmentation and number steps.
                return new HealthBar(fallback.parent.gameObject, new GuiBar[0], width, fallback, null);
            }

            // The copy keeps the template's height and is scaled to the height asked for.
            float templateHeight = Mathf.Max(1f, _template.rect.height);
            // Worked example: a template 28 high and a request of 14 high gives scale 0.5. A width
            // of 200 then becomes a natural width of 400, which shows as 200 on screen.
            float scale = height / templateHeight;
            float naturalWidth = width / scale;

            GameObject copy = Object.Instantiate(_template.gameObject, parent, false);
            copy.name = "HealthBar";
            copy.SetActive(true);

            // Runs before the number is moved. It disables every text, the number included, and
            // the number stays off until UpdateNumber turns it on.
            StripBehaviour(copy);
            TMP_Text number = MoveNumberOntoBar(copy, templateHeight);

            RectTransform rt = (RectTransform)copy.transform;
            rt.anchorMin = anchor;
            rt.anchorMax = anchor;
            // The pivot matches the anchor, so the position is measured from the same corner the
            // bar is anchored to.
            rt.pivot = anchor;
            rt.localRotation = Quaternion.identity;
            rt.localScale = new Vector3(scale, scale, 1f);
            rt.sizeDelta = new Vector2(naturalWidth, templateHeight);
            rt.anchoredPosition = position;

            GuiBar[] bars = copy.GetComponentsInChildren<GuiBar>(true);
            foreach (GuiBar bar in bars)
            {
                // The fill scale is reset here. ApplySegmentation sets it again once max health is
                // known.
                bar.m_bar.localScale = Vector3.one;
                bar.SetWidth(naturalWidth);
            }

            return new HealthBar(copy, bars, naturalWidth, null, number);
        }

        public void SetVisible(bool visible)
        {
            if (_root.activeSelf != visible)
            {
                _root.SetActive(visible);
            }
        }

        // True while the character is known and alive. Dead or unreachable reads as 0.
        public bool Update(long playerId, SocialClient client)
        {
            bool self = playerId == SocialClient.LocalPlayerId;
            MemberVitals vitals = default(MemberVitals);
            // The local player skips the presence check. When offline, TryGetVitals is never
            // called, vitals stays default and the fill is 0.
            bool known = (self || client.GetPresence(playerId).IsOnline) && client.TryGetVitals(playerId, out vitals);
            bool fightable = known && !vitals.IsDead;
            float fraction = fightable ? vitals.HealthFraction : 0f;

            // The bar snaps on its first use and whenever it is reused for another player, so it
            // never tweens from the previous player's value.
            bool snapOnly = !_assigned || _playerId != playerId;
            _assigned = true;
            _playerId = playerId;

            if (_fallbackFill != null)
            {
                SocialUiFactory.SetBarFill(_fallbackFill, fraction);
                return fightable;
            }

            // The bar's width follows max health, one segment per HealthPerSegment.
            if (known && vitals.MaxHealth > 0f)
            {
                float naturalWidth = Mathf.Max(1f, Mathf.Ceil(vitals.MaxHealth / HealthPerSegment * SegmentWidth));
                // Equal widths skip the rescale, so it runs only when max health changes.
                if (!Mathf.Approximately(naturalWidth, _naturalWidth))
                {
                    _naturalWidth = naturalWidth;
                    ApplySegmentation();
                }
            }

            foreach (GuiBar bar in _bars)
            {
                if (snapOnly)
                {
                    // Straight to where it stands, without the tween from full.
                    bar.m_firstSet = true;
                    bar.SetValue(fraction);
                    // The width is set again on a snap, so a reused bar takes this player's width
                    // even when the segmentation did not change.
                    bar.SetWidth(_naturalWidth);
                }
                else
                {
                    bar.SetValue(fraction);
                }
            }

            UpdateNumber(fightable, vitals);
            return fightable;
        }

        private void UpdateNumber(bool active, MemberVitals vitals)
        {
            if (_number == null)
            {
                return;
            }

            // Off while toggled off or while the bar reads empty. Written only when
            // it changes.
            bool show = active && SocialConfig.ShowHealthNumbers;
            if (_number.enabled != show)
            {
                _number.enabled = show;
            }

            // _shownHealth starts at -1, so the first value shown is always written.
            if (!show || vitals.ShownHealth == _shownHealth)
            {
                return;
            }

            _shownHealth = vitals.ShownHealth;
            _number.text = _shownHealth.ToFastString();
        }

        private void ApplySegmentation()
        {
            // The fill is scaled back to the bar's original width while the bar
            // takes the width of the current max health.
            float factor = _barWidth / _naturalWidth;
            foreach (GuiBar bar in _bars)
            {
                bar.m_bar.localScale = new Vector3(factor, 1f, 1f);
                bar.SetWidth(_naturalWidth);
            }
        }

        // The copy's own number, moved onto the bar and stretched over it, with a
        // fixed size relative to the bar's native height.
        private static TMP_Text MoveNumberOntoBar(GameObject copy, float nativeHeight)
        {
            TMP_Text number = copy.GetComponentInChildren<TMP_Text>(true);
            if (number == null)
            {
                return null;
            }

            RectTransform rt = number.rectTransform;
            // The number is reparented directly under the copy so the stretch below covers the
            // whole bar, not its old parent.
            rt.SetParent(copy.transform, false);
            rt.SetAsLastSibling();

            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = Vector2.zero;
            rt.anchoredPosition = Vector2.zero;
            rt.localRotation = Quaternion.identity;
            rt.localScale = Vector3.one;

            number.enableAutoSizing = false;
            // Worked example: a template 28 high gives a font size of about 25.8.
            number.fontSize = nativeHeight * NumberToBarHeight;
            number.alignment = TextAlignmentOptions.Center;
            number.overflowMode = TextOverflowModes.Overflow;
            number.text = string.Empty;
            return number;
        }

        private const float NumberToBarHeight = 0.92142856f;


        // The copy arrives fully wired. Animators are destroyed, texts are disabled
        // until the number is shown, faded groups are made opaque, and no graphic
        // takes raycasts, so the copy never blocks clicks on the panels beneath.
        private static void StripBehaviour(GameObject copy)
        {
            foreach (Animator anim in copy.GetComponentsInChildren<Animator>(true))
            {
                // Destroy takes effect at the end of the frame, not immediately.
                Object.Destroy(anim);
            }

            foreach (TMP_Text text in copy.GetComponentsInChildren<TMP_Text>(true))
            {
                text.enabled = false;
            }

            foreach (CanvasGroup group in copy.GetComponentsInChildren<CanvasGroup>(true))
            {
                group.alpha = 1f;
            }

            foreach (Graphic graphic in copy.GetComponentsInChildren<Graphic>(true))
            {
                graphic.raycastTarget = false;
            }
        }
    }
}
