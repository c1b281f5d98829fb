using System.Collections;
using UnityEngine;

namespace SocialSystem.UI
{
    // Slides a window in from an offset to its resting position when it opens,
    // and out again when it closes, playing the inventory's open and close sounds.
    internal sealed class WindowFlyIn : MonoBehaviour
    {
        /// <summary>
        /// One sixth of a second, counted in unscaled time.
        /// </summary>
        private const float Duration = 0.16666667f;

        private RectTransform _rect;
        private Coroutine _running;

        // Where the window rests while an animation is running and the rect is
        // mid-flight.
        private Vector2 _restingPosition;
        /// <summary>
        /// Read before a new Play. While an animation runs the rect is mid-flight, so its current
        /// position is not the rest position.
        /// </summary>
        private Vector2 RestingPosition => _running != null ? _restingPosition : _rect.anchoredPosition;

        private void Awake()
        {
            _rect = (RectTransform)transform;
        }

        private void OnDisable()
        {
            // Deactivated mid-animation: the coroutine is gone, so put the rect
            // back at rest.
            if (_running == null)
            {
                return;
            }

            _running = null;
            _rect.anchoredPosition = _restingPosition;
        }

        // Opens from `offset` away, easing to the resting position the window
        // already sits at.
        public void PlayIn(Vector2 offset)
        {
            // For example, resting at (0,0) with offset (0,-50) animates from (0,-50) to (0,0).
            Vector2 resting = RestingPosition;
            Play(resting + offset, resting, resting, null);
            PlaySound(InventoryGui.instance != null ? InventoryGui.instance.m_openInventoryEffects : null);
        }

        // Closes toward `offset` away, then fires `onComplete` (the real close) so
        // the window disappears at the end of the animation rather than under it.
        public void PlayOut(Vector2 offset, System.Action onComplete)
        {
            Vector2 resting = RestingPosition;
            // The rect travels out to resting+offset, but Animate finishes by snapping it back to
            // rest. The window is therefore in place the next time it is shown.
            Play(resting, resting + offset, resting, onComplete);
            PlaySound(InventoryGui.instance != null ? InventoryGui.instance.m_closeInventoryEffects : null);
        }

        private static void PlaySound(EffectList effects)
        {
            Player player = Player.m_localPlayer;

            if (player != null && effects != null)
            {
                effects.Create(player.transform.position, Quaternion.identity, null);
            }
        }

        private void Play(Vector2 from, Vector2 to, Vector2 resting, System.Action onComplete)
        {
            if (_running != null)
            {
                // A stopped animation never runs its callback. A PlayIn during a fly-out cancels
                // the pending hide.
                StopCoroutine(_running);
            }

            _restingPosition = resting;
            _running = StartCoroutine(Animate(from, to, onComplete));
        }

        // Smoothstep easing (3t^2 - 2t^3).
        private IEnumerator Animate(Vector2 from, Vector2 to, System.Action onComplete)
        {
            _rect.anchoredPosition = from;

            float t = 0;

            // The loop always runs at least once. On the last frame `normalized` clamps to 1, so
            // the rect lands exactly on `to`.
            while (t < Duration)
            {
                // Unscaled time: a pause menu with the game frozen must not stop the
                // window from opening.
                t += Time.unscaledDeltaTime;
                float normalized = Mathf.Clamp01(t / Duration);
                float eased = normalized * normalized * (3 - 2 * normalized);
                _rect.anchoredPosition = Vector2.LerpUnclamped(from, to, eased);
                yield return null;
            }

            _rect.anchoredPosition = _restingPosition;
            // Cleared before the callback, so an OnDisable caused by the callback finds nothing
            // running.
            _running = null;
            onComplete?.Invoke();
        }
    }
}
