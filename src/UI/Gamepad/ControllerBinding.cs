/*
 * Wraps two config entries that Bind always creates together: the chosen controller button and
 * whether block must be held with it. ZInputName maps the chosen value to a ZInput button name,
 * and any value not listed (such as None) maps to null. Down, Held, Consume and Glyphs all go
 * through that name, so a disabled binding is never pressed and shows no glyph. With WithBlock
 * set, a press counts only while JoyAltKeys is also held, and the glyph shows both buttons.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace SocialSystem.UI.Gamepad
{
    /// <summary>
    /// An optional controller button, read through ZInput, so it lands on the layout the player bound
    /// instead of a default that contradicts it.
    /// </summary>
    internal sealed class ControllerBinding
    {
        public readonly ConfigEntry<ControllerButton> Button;
        public readonly ConfigEntry<bool> WithBlock;

        private ControllerBinding(ConfigEntry<ControllerButton> button, ConfigEntry<bool> withBlock)
        {
            Button = button;
            WithBlock = withBlock;
        }

        /// <summary>
        /// The two keys are the name with "Controller" and "ControllerWithBlock" appended, so a
        /// name of "Chat" gives ChatController and ChatControllerWithBlock in the given section.
        /// The does text completes the sentence "Controller button that …" in the first
        /// description.
        /// </summary>
        public static ControllerBinding Bind(ConfigFile config, string section, string name, string does,
            ControllerButton button, bool withBlock)
        {
            return new ControllerBinding(
                config.Bind(section, name + "Controller", button, $"Controller button that {does}. HideWeapon, SecondaryAttack and Run are Valheim's own actions and follow the controller layout chosen in the game's settings; the others are fixed buttons, which may also do something else in the game. None: no controller button."),
                config.Bind(section, name + "ControllerWithBlock", withBlock, $"Whether the block button has to be held together with the controller button above (the button Valheim uses for its own controller combinations)."));
        }

        /// <summary>The button's ZInput name, or none when it is disabled.</summary>
        public string ZInputName
        {
            get
            {
                // Reads the config value on every call, so a changed setting applies to the next
                // query without rebuilding the binding.
                return Button.Value switch
                {
                    ControllerButton.HideWeapon => "JoyHide",
                    ControllerButton.SecondaryAttack => "JoySecondaryAttack",
                    ControllerButton.Run => "JoyRun",
                    ControllerButton.A => "JoyButtonA",
                    ControllerButton.B => "JoyButtonB",
                    ControllerButton.X => "JoyButtonX",
                    ControllerButton.Y => "JoyButtonY",
                    ControllerButton.LeftBumper => "JoyLBumper",
                    ControllerButton.RightBumper => "JoyRBumper",
                    ControllerButton.LeftTrigger => "JoyLTrigger",
                    ControllerButton.RightTrigger => "JoyRTrigger",
                    ControllerButton.LeftStickPress => "JoyLStick",
                    ControllerButton.RightStickPress => "JoyRStick",
                    ControllerButton.DPadUp => "JoyDPadUp",
                    ControllerButton.DPadDown => "JoyDPadDown",
                    ControllerButton.DPadLeft => "JoyDPadLeft",
                    ControllerButton.DPadRight => "JoyDPadRight",
                    ControllerButton.Select => "JoyBack",
                    _ => null
                };
            }
        }

        /// <summary>
        /// Down is true only on the frame the button goes down, and Held on every frame it stays
        /// down. Both are false whenever Ready fails.
        /// </summary>
        public bool Down() => Ready() && ZInput.GetButtonDown(ZInputName);
        public bool Held() => Ready() && ZInput.GetButton(ZInputName);

        // Resets the button, so the game does not also act on the press.
        public void Consume()
        {
            string name = ZInputName;
            // Acts only on the frame of the press and only for a block combination; a plain button
            // is not reset.
            if (WithBlock.Value && name != null && ZInput.GetButtonDown(name)) ZInput.ResetButtonStatus(name);
        }

        public string Glyphs()
        {
            string name = ZInputName;
            if (name == null) return string.Empty;
            // With block, the X button, for example, yields the JoyAltKeys glyph, then " + ", then
            // the X glyph.
            return WithBlock.Value ? GamepadHints.Glyphs(" + ", "JoyAltKeys", name) : GamepadHints.Glyph(name);
        }

        /// <summary>
        /// Checks the name first, then that a gamepad is the active device, then the block button
        /// if the binding needs it.
        /// </summary>
        private bool Ready() => ZInputName != null && ZInput.IsGamepadActive() && (!WithBlock.Value || ZInput.GetButton("JoyAltKeys"));
    }
}
