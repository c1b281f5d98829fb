using UnityEngine;
using UnityEngine.SceneManagement;

namespace SocialSystem.UI
{
    // Captures deactivated clones of the game's widgets, so later UI builds can
    // copy from the captured template instead of the original.
    internal static class VanillaTemplate
    {
        // Inactive and parented to an inactive holder in the source's own scene,
        // so nothing renders it. A previous holder is destroyed.
        public static GameObject Capture(GameObject source, ref GameObject holder, string name)
        {
            if (holder != null)
            {
                // Only one template lives per holder. Capturing again destroys the earlier one.
                Object.Destroy(holder);
            }

            holder = new GameObject("SocialSystem_" + name + "Template");
            holder.SetActive(false);
            // Moving the holder into the source's scene unloads it together with that scene.
            SceneManager.MoveGameObjectToScene(holder, source.scene);

            // worldPositionStays false keeps the clone's local layout values instead of adapting
            // them to the holder.
            return Object.Instantiate(source, holder.transform, worldPositionStays: false);
        }
    }
}
