using UnityEngine;

namespace SocialSystem.UI
{
    /// <summary>A window the gamepad layer drives: its root, its dialogs and its back step.</summary>
    internal interface IGamepadWindow
    {
        GameObject Root { get; }
        bool HasOpenDialog { get; }
        void UpdateGamepad(bool active, bool focused, bool answering);
        void Back();
    }
}
