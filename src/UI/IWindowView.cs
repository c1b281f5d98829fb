using UnityEngine;
using UnityEngine.UI;

namespace SocialSystem.UI
{
    /// <summary>What WindowController needs of the view a window builds.</summary>
    internal interface IWindowView
    {
        GameObject Root { get; }
        WindowFlyIn FlyIn { get; }
        ConfirmDialog ConfirmDialog { get; }
        NameInputDialog NameDialog { get; }
        Button CloseButton { get; }
        void ApplyStaticLabels();
    }
}
