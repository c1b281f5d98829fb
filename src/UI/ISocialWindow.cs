namespace SocialSystem.UI
{
    /// <summary>One of the social windows, as SocialWindows registers, ticks and closes them.</summary>
    internal interface ISocialWindow : IGamepadWindow
    {
        bool IsOpen { get; }
        bool IsInputFocused { get; }
        bool CanOpen { get; }
        void Register();
        void Tick();
        void Focus();
        void CloseImmediately();
    }
}
