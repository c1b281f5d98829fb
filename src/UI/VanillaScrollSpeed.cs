using UnityEngine;
using UnityEngine.UI;

namespace SocialSystem.UI
{
    // Runs under each ScrollRect the mod builds and scales its mouse-wheel step
    // to the list's height relative to the game's crafting list, never above the
    // game's own sensitivity.
    internal sealed class VanillaScrollSpeed : MonoBehaviour
    {
        // Captured once from the game's own list the first time a mod list needs it.
        private static float _vanillaSensitivity;
        private static float _vanillaHeight;

        private ScrollRect _scroll;

        private void OnEnable() => Apply();
        private void OnRectTransformDimensionsChange() => Apply();

        private void Apply()
        {
            if (_scroll == null)
            {
                _scroll = GetComponent<ScrollRect>();
            }

            if (_scroll == null || !ReadVanilla())
            {
                return;
            }

            // Not laid out yet; the dimensions change that follows applies it.
            float height = ((RectTransform)_scroll.transform).rect.height;

            if (height <= 0)
            {
                return;
            }

            _scroll.inertia = false;
            _scroll.movementType = ScrollRect.MovementType.Clamped;
            // For example, a game sensitivity of 40 and height of 600 give 20 for a 300-high list.
            // A 900-high list clamps to 40.
            _scroll.scrollSensitivity = _vanillaSensitivity * Mathf.Clamp01(height / _vanillaHeight);
        }

        private static bool ReadVanilla()
        {
            // Cached statically after the first success, so every mod list shares the first
            // reading.
            if (_vanillaHeight > 0)
            {
                return true;
            }

            InventoryGui inventory = InventoryGui.instance;
            ScrollRect vanilla = inventory != null && inventory.m_recipeListRoot != null
                ? inventory.m_recipeListRoot.GetComponentInParent<ScrollRect>(true) : null;

            if (vanilla == null)
            {
                return false;
            }

            float height = ((RectTransform)vanilla.transform).rect.height;

            // A zero height would make the ratio infinite. Nothing is cached here, so the next
            // Apply tries again.
            if (height <= 0 || vanilla.scrollSensitivity <= 0)
            {
                return false;
            }

            _vanillaSensitivity = vanilla.scrollSensitivity;
            _vanillaHeight = height;
            return true;
        }
    }
}
