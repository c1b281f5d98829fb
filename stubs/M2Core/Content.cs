// Stand-in for the M2Core helper library's content part: a mod's status effects go into the
// game's ObjectDB (now and whenever it is made again), and item costs are counted, taken and
// given back by the item's prefab name.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace M2Core.Content
{
    public static class ObjectDbContent
    {
        private static readonly List<StatusEffect> Effects = new List<StatusEffect>();
        private static bool _hooked;

        public static void AddStatusEffect(StatusEffect effect)
        {
            if (effect == null || Effects.Contains(effect)) return;
            Effects.Add(effect);
            if (!_hooked)
            {
                _hooked = true;
                ObjectDB.Ready += Inject;
            }
            Inject(ObjectDB.instance);
        }

        private static void Inject(ObjectDB db)
        {
            if (db == null) return;
            foreach (StatusEffect effect in Effects)
                if (!db.m_StatusEffects.Contains(effect)) db.m_StatusEffects.Add(effect);
        }
    }

    public static class ItemCosts
    {
        private static ItemDrop Drop(string prefabName)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            return prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        }

        // Inventories know items by their shared (token) name, "$item_coins" for "Coins".
        private static string SharedName(string prefabName) => Drop(prefabName)?.m_itemData.m_shared.m_name ?? prefabName;

        public static int Count(Inventory inventory, string prefabName) =>
            inventory != null ? inventory.CountItems(SharedName(prefabName)) : 0;

        public static bool Has(Inventory inventory, string prefabName, int amount) => Count(inventory, prefabName) >= amount;

        /// <summary>Takes all of the amount or nothing.</summary>
        public static bool TryTake(Inventory inventory, string prefabName, int amount)
        {
            if (amount <= 0 || !Has(inventory, prefabName, amount)) return false;
            inventory.RemoveItem(SharedName(prefabName), amount);
            return true;
        }

        /// <summary>Puts the amount into the player's inventory; what does not fit is dropped at their feet. Returns the dropped count.</summary>
        public static int Give(Player player, string prefabName, int amount)
        {
            ItemDrop drop = Drop(prefabName);
            if (player == null || drop == null || amount <= 0) return Math.Max(amount, 0);
            Inventory inventory = player.GetInventory();
            int left = amount;
            while (left > 0)
            {
                int stack = Math.Min(left, Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize));
                while (stack > 0 && !inventory.CanAddItem(drop.gameObject, stack)) stack--;
                if (stack == 0 || !inventory.AddItem(drop.gameObject, stack)) break;
                left -= stack;
            }
            if (left > 0)
            {
                Transform t = player.transform;
                ItemDrop.DropItem(drop.m_itemData, left, t.position + t.forward + Vector3.up, t.rotation);
            }
            return left;
        }

        public static Sprite Icon(string prefabName) => Drop(prefabName)?.m_itemData.GetIcon();

        public static string DisplayName(string prefabName)
        {
            string name = SharedName(prefabName);
            return Localization.instance != null ? Localization.instance.Localize(name) : name;
        }
    }
}
