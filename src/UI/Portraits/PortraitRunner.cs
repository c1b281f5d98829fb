using UnityEngine;

namespace SocialSystem.UI.Portraits
{
    // Steps the portrait studio once per frame.
    internal sealed class PortraitRunner : MonoBehaviour
    {
        /// <summary>
        /// Step runs only while this component is enabled on an active object.
        /// </summary>
        private void Update() => PortraitStudio.Step();
    }
}
