/*
 * Keeps a TMP_Text on this object or one of its children showing the glyphs for a list of ZInput
 * names, built by GamepadHints.Glyphs. Set stores the separator and names and redraws at once.
 * While the component is enabled, it also redraws on every ZInput.OnInputLayoutChanged.
 */
using TMPro;
using UnityEngine;

namespace SocialSystem.UI.Gamepad
{
    /// <summary>
    /// A caption written in controller glyphs, rewritten whenever the device changes or the player
    /// rebinds.
    /// </summary>
    internal sealed class GamepadGlyph : MonoBehaviour
    {
        private string _separator = string.Empty;
        private string[] _glyphs;
        private TMP_Text _text;

        public void Set(string separator, params string[] glyphs)
        {
            _separator = separator ?? string.Empty;
            _glyphs = glyphs;
            Refresh();
        }

        private void OnEnable()
        {
            ZInput.OnInputLayoutChanged += Refresh;
            Refresh();
        }

        private void OnDisable()
        {
            ZInput.OnInputLayoutChanged -= Refresh;
        }

        private void Refresh()
        {
            // Nothing is drawn until Set has run, which covers the OnEnable that AddComponent
            // triggers before Set is called.
            if (_glyphs == null) return;
            // Looks up the text once, including inactive children, and caches it.
            if (_text == null) _text = GetComponentInChildren<TMP_Text>(true);
            if (_text != null) _text.text = GamepadHints.Glyphs(_separator, _glyphs);
        }
    }
}
