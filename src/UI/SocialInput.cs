/*
 * Turns keyboard and controller presses into toggles of the social, party and guild windows.
 * Update reads the configured keys through ZInput. It acts only when a local player exists, no
 * chat, console, text input, menu or window text field has focus, and the player takes input.
 * UpdateController checks each controller binding on its own, gates it through
 * AcceptsControllerToggle, and resets that button's status in ZInput before toggling the window.
 * IsTypingOrInMenu is public, so other code can use the same focus test.
 */
using M2Core.UI;
using SocialSystem.Client;
using SocialSystem.UI.Gamepad;
using UnityEngine;

namespace SocialSystem.UI;

internal static class SocialInput
{
    public static void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null || IsTypingOrInMenu() || !player.TakeInput())
        {
            return;
        }

        if (ZInput.GetKeyDown(SocialConfig.OpenWindowKey.Value))
        {
            SocialWindow.Instance.Toggle();
        }

        if (ZInput.GetKeyDown(SocialConfig.OpenPartyWindowKey.Value))
        {
            PartyWindow.Instance.Toggle();
        }

        if (ZInput.GetKeyDown(SocialConfig.OpenGuildWindowKey.Value))
        {
            GuildWindow.Instance.Toggle();
        }
    }

    public static void UpdateController()
    {
        ControllerBinding chat = SocialConfig.OpenWindowController;
        // The gate is checked separately for each binding, after that binding reports a press.
        if (chat != null && chat.Down() && AcceptsControllerToggle())
        {
            ZInput.ResetButtonStatus(chat.ZInputName);
            SocialWindow.Instance.Toggle();
        }

        ControllerBinding party = SocialConfig.OpenPartyWindowController;
        if (party != null && party.Down() && AcceptsControllerToggle())
        {
            ZInput.ResetButtonStatus(party.ZInputName);
            PartyWindow.Instance.Toggle();
        }

        ControllerBinding guild = SocialConfig.OpenGuildWindowController;
        if (guild != null && guild.Down() && AcceptsControllerToggle())
        {
            ZInput.ResetButtonStatus(guild.ZInputName);
            GuildWindow.Instance.Toggle();
        }
    }

    public static bool IsTypingOrInMenu()
    {
        // Chat.instance is tested first so HasFocus is only called on an existing chat.
        bool anyTextInputOpen = (Chat.instance && Chat.instance.HasFocus())
            || Console.IsVisible()
            || IsTextInputVisible()
            || Menu.IsVisible();
        return anyTextInputOpen || WindowInput.IsTyping;
    }

    private static bool IsTextInputVisible()
    {
        // While WindowInput blocks for the controller, the vanilla text input state comes from
        // WindowInput's own flag rather than from TextInput.IsVisible.
        return WindowInput.IsBlockingForController
            ? WindowInput.IsValheimTextInputOpen
            : TextInput.IsVisible();
    }

    private static bool AcceptsControllerToggle()
    {
        Player player = Player.m_localPlayer;
        if (player == null || IsTypingOrInMenu())
        {
            return false;
        }

        // An open social window accepts the toggle even when the player takes no input.
        return WindowInput.AnyWindowOpen
            || (player.TakeInput() && !Hud.InRadial() && !Hud.IsPieceSelectionVisible());
    }
}
