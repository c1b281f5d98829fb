using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SocialSystem.UI.Gamepad
{
    /// <summary>
    /// Controller hints in the game's own style: the hint painted over a focused button and the glyph
    /// a binding resolves to.
    /// </summary>
    internal static class GamepadHints
    {
        /// <summary>
        /// Binds a button the way the game binds its own: a UIGamePad on the button, with a hint over it.
        /// </summary>
        public static UIGamePad Bind(Button button, string zinputKey, string glyph = null, KeyCode keyCode = KeyCode.None)
        {
            // A null button gets nothing added.
            if (button == null) return null;

            UIGamePad gamepad = button.GetComponent<UIGamePad>();
            if (gamepad == null) gamepad = button.gameObject.AddComponent<UIGamePad>();
            gamepad.m_zinputKey = zinputKey ?? string.Empty;
            gamepad.m_keyCode = keyCode;
            // An existing hint is kept, so a repeated Bind updates only the key and key code, and
            // the glyph argument is ignored.
            if (gamepad.m_hint == null) gamepad.m_hint = CreateHint(button.transform, glyph ?? zinputKey);
            return gamepad;
        }

        public static GameObject CreateHint(Transform parent, params string[] glyphs)
        {
            GameObject template = FindTemplate();
            // Null when the inventory's skills dialog is not there to clone from.
            if (template == null || parent == null) return null;

            GameObject hint = Object.Instantiate(template, parent, false);
            hint.name = "gamepad_hint";
            // The copy is shown and hidden by the button's UIGamePad, not by a hint component of its own.
            UIInputHint input = hint.GetComponent<UIInputHint>();
            // Removed immediately rather than at the end of the frame, so it cannot act on the
            // copy in the meantime.
            if (input != null) Object.DestroyImmediate(input);
            foreach (Transform child in hint.transform) child.gameObject.SetActive(true);
            // The hint must not catch clicks meant for the button below it.
            foreach (Graphic graphic in hint.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
            // With an empty separator, the glyphs run together.
            hint.AddComponent<GamepadGlyph>().Set(string.Empty, glyphs);
            // Stays hidden until the UIGamePad shows it.
            hint.SetActive(false);
            return hint;
        }

        /// <summary>A text in the game's hint style, for a caption with no button of its own.</summary>
        public static TMP_Text CreateText(Transform parent, string name)
        {
            GameObject template = FindTemplate();
            TMP_Text stamp = template != null ? template.GetComponentInChildren<TMP_Text>(true) : null;
            if (stamp == null || parent == null) return null;

            TMP_Text text = Object.Instantiate(stamp, parent, false);
            text.name = name;
            text.raycastTarget = false;
            text.gameObject.SetActive(true);
            return text;
        }

        /// <summary>
        /// The Valheim markup for the bound keys, joined by the separator.
        /// </summary>
        public static string Glyphs(string separator, params string[] names)
        {
            if (names == null || names.Length == 0) return string.Empty;
            string[] glyphs = new string[names.Length];
            for (int i = 0; i < names.Length; i++) glyphs[i] = Glyph(names[i]);
            return string.Join(separator, glyphs);
        }

        public static string Glyph(string name)
        {
            if (ZInput.instance == null || string.IsNullOrEmpty(name)) return string.Empty;

            // A name without an entry in the sprite map gives its bound key string as it stands.
            if (!ZInput.s_gamepadSpriteMap.TryGetValue(name, out var sprites))
                return ZInput.instance.GetBoundKeyString(name, true);

            // The sprite asset is the text between the first pair of quotes in JoyButtonA's
            // markup: <sprite="X" name="Y"> gives X. Empty when that or the button's sprite is
            // missing.
            string[] markup = ZInput.instance.GetBoundKeyString("JoyButtonA", true).Split('"');
            return markup.Length > 1 && sprites.TryGetValue(markup[1], out string sprite)
                ? $"<sprite=\"{markup[1]}\" name=\"{sprite}\">"
                : string.Empty;
        }

        /// <summary>
        /// A hint of the inventory's skills dialog, cloned rather than styled by hand.
        /// </summary>
        private static GameObject FindTemplate()
        {
            SkillsDialog dialog = InventoryGui.instance != null ? InventoryGui.instance.m_skillsDialog : null;
            if (dialog == null) return null;

            // The first hint with both a UIInputHint and a text is used as the template.
            foreach (UIGamePad gamepad in dialog.GetComponentsInChildren<UIGamePad>(true))
            {
                GameObject hint = gamepad.m_hint;
                if (hint != null && hint.GetComponent<UIInputHint>() != null && hint.GetComponentInChildren<TMP_Text>(true) != null)
                    return hint;
            }
            return null;
        }
    }
}
