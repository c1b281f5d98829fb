namespace SocialSystem.UI.Gamepad
{
    /// <summary>A controller button a binding can use; ControllerBinding maps each to its ZInput name.</summary>
    public enum ControllerButton
    {
        None,
        HideWeapon,
        SecondaryAttack,
        Run,
        A,
        B,
        X,
        Y,
        LeftBumper,
        RightBumper,
        LeftTrigger,
        RightTrigger,
        LeftStickPress,
        RightStickPress,
        DPadUp,
        DPadDown,
        DPadLeft,
        DPadRight,
        Select
    }
}
