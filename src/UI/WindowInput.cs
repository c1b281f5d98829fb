using M2Core.UI;
using UnityEngine;

namespace SocialSystem.UI
{
    // Keeps input from reaching gameplay while the player is typing in a social
    // window, or while a window is open with a gamepad.
    internal static class WindowInput
    {
        // Pushed while the player is typing.
        private static readonly object TypingBlock = new object();

        // Pushed while a window is open with a gamepad, and briefly after.
        private static readonly object ControllerBlock = new object();

        private static bool _blockingForTyping;
        private static bool _blockingForController;

        // The last time and frame a window needed the controller block.
        private static float _controllerNeededTime;
        private static int _controllerNeededFrame;

        // How long past the last use to keep the controller block.
        private const float ControllerReleaseDelay = 0.1f;

        // Whether a typing window is open.
        public static bool IsTyping => SocialWindows.AnyTyping;

        // Whether the controller block is currently held.
        public static bool IsBlockingForController => _blockingForController;

        public static bool IsValheimTextInputOpen
        {
            get
            {
                TextInput input = TextInput.instance;
                return input != null && (input.m_visibleFrame || input.m_panel.activeSelf);
            }
        }

        public static bool AnyWindowOpen => SocialWindows.AnyOpen;

        public static void Tick()
        {
            UpdateTypingBlock();
            UpdateControllerBlock();
        }

        // Drops any block still held, so the input layer does not keep swallowing
        // input with nothing open.
        public static void Release()
        {
            // Each flag matches exactly one Push, so only blocks that were actually pushed are
            // popped.
            if (_blockingForTyping)
            {
                _blockingForTyping = false;
                UiInputBlock.Pop(TypingBlock);
            }

            if (_blockingForController)
            {
                _blockingForController = false;
                UiInputBlock.Pop(ControllerBlock);
            }
        }

        // Held while something is typing, and while the chat button that was held
        // during typing is still down.
        private static void UpdateTypingBlock()
        {
            // Once typing ends, the block lasts until Chat is released, so the game does not see
            // that held button.
            bool block = IsTyping || (_blockingForTyping && ZInput.GetButton("Chat"));

            // Push and Pop only on a change, which keeps them paired one to one.
            if (block == _blockingForTyping)
            {
                return;
            }

            _blockingForTyping = block;

            if (block)
            {
                UiInputBlock.Push(TypingBlock);
            }
            else
            {
                UiInputBlock.Pop(TypingBlock);
            }
        }

        // Held while any window is open with a gamepad, and released only once a
        // short delay and at least two frames have passed since then and the use
        // button is no longer down, so the press that closed a window does not
        // reach gameplay.
        private static void UpdateControllerBlock()
        {
            // No block while the game is shutting down or has no Game instance.
            bool block = AnyWindowOpen && ZInput.IsGamepadActive()
                && Game.instance != null && !Game.instance.IsShuttingDown();

            if (block)
            {
                _controllerNeededTime = Time.unscaledTime;
                _controllerNeededFrame = Time.frameCount;

                if (!_blockingForController)
                {
                    _blockingForController = true;
                    UiInputBlock.Push(ControllerBlock);
                }

                return;
            }

            if (!_blockingForController)
            {
                return;
            }

            // For example, last needed at 10.00 s on frame 500 means release at 10.10 s and frame
            // 502 at the earliest, and only with JoyUse up.
            bool release = Time.unscaledTime - _controllerNeededTime >= ControllerReleaseDelay
                && Time.frameCount - _controllerNeededFrame >= 2
                && !ZInput.GetButton("JoyUse");

            if (release)
            {
                _blockingForController = false;
                UiInputBlock.Pop(ControllerBlock);
            }
        }
    }
}
