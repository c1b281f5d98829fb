using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SocialSystem.UI
{
    // Vanilla's unlock banner: an icon on a dark bar with its title and
    // description. Shown locally and to nobody else.
    //
    // The game's own slots are used, so MessageHud owns the fade and the
    // spacing of these banners.
    internal static class MilestoneBanner
    {
        /// <summary>
        /// The bound private field is read on every Show, so the current list is always used.
        /// </summary>
        private static readonly AccessTools.FieldRef<MessageHud, List<GameObject>> UnlockSlots =
            AccessTools.FieldRefAccess<MessageHud, List<GameObject>>("m_unlockMessages");

        public static void Show(Sprite icon, string title, string description)
        {
            MessageHud hud = MessageHud.instance;
            if (hud == null || hud.m_unlockMsgPrefab == null)
            {
                return;
            }

            List<GameObject> slots = UnlockSlots(hud);
            int slot = FreeSlot(slots);
            if (slot < 0)
            {
                // Every slot taken: queue rather than drop.
                hud.QueueUnlockMsg(icon, title, description);
                return;
            }

            GameObject banner = Object.Instantiate(hud.m_unlockMsgPrefab, hud.transform);
            // The banner is stored in the slot at once, so the next Show and MessageHud see this
            // slot as taken.
            slots[slot] = banner;

            // Spaced down along the same line MessageHud uses, so two do not land one
            // on the other.
            RectTransform rt = (RectTransform)banner.transform;
            Vector2 pos = rt.anchoredPosition;
            // Worked example: slot 2 is moved down by 2 × m_maxUnlockMsgSpace; slot 0 stays where
            // the prefab puts it.
            pos.y -= hud.m_maxUnlockMsgSpace * slot;
            rt.anchoredPosition = pos;

            // Each part is set only if its path exists; a missing part keeps the prefab's content.
            Image iconImage = rt.Find("UnlockMessage/icon_bkg/UnlockIcon")?.GetComponent<Image>();
            TMP_Text titleText = rt.Find("UnlockMessage/UnlockTitle")?.GetComponent<TMP_Text>();
            TMP_Text descriptionText = rt.Find("UnlockMessage/UnlockDescription")?.GetComponent<TMP_Text>();

            if (iconImage != null)
            {
                iconImage.sprite = icon;
            }
            if (titleText != null)
            {
                titleText.text = title;
            }
            if (descriptionText != null)
            {
                descriptionText.text = description;
            }
        }

        // A free slot is one whose banner is gone, destroyed or never set.
        private static int FreeSlot(List<GameObject> slots)
        {
            for (int i = 0; i < slots.Count; i++)
            {
                // Unity's null check also matches a destroyed banner, which is what frees a slot.
                if (slots[i] == null)
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
