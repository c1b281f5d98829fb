// Stand-in for Valheim's items and content: ItemDrop (an item prefab and its ItemData), Inventory
// (stacks in a fixed number of slots), ObjectDB (the item prefabs and status effects, with the base
// game's Coins), EffectList (prefabs spawned together, e.g. a sound) and ZSFX (a sound; it prints
// what would be heard). Nothing is rendered or played.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        [Serializable]
        public class SharedData
        {
            public string m_name = string.Empty;
            public string m_description = string.Empty;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public Sprite[] m_icons = new Sprite[0];
        }

        public int m_stack = 1;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;
        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    public ItemData m_itemData = new ItemData();

    /// <summary>Puts <paramref name="amount"/> of the item on the ground as a new pickable drop.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject go = item.m_dropPrefab != null
            ? UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation)
            : new GameObject(item.m_shared.m_name);
        go.name = item.m_dropPrefab != null ? item.m_dropPrefab.name : go.name;
        ItemDrop drop = go.GetComponent<ItemDrop>() ?? go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        go.transform.position = position;
        go.SetActive(true);
        GameLog.Line("World", $"{amount} {Localization.instance.Localize(item.m_shared.m_name)} dropped on the ground");
        return drop;
    }
}

/// <summary>Item stacks in width x height slots; a stack holds up to the item's max stack size.</summary>
public class Inventory
{
    private readonly string m_name;
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Sprite m_bkg;
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int width, int height)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = width;
        m_height = height;
    }

    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    /// <summary>An item is named by its token ("$item_coins") or by its prefab's name ("Coins").</summary>
    private static bool Is(ItemDrop.ItemData item, string name)
        => item.m_shared.m_name == name || (item.m_dropPrefab != null && item.m_dropPrefab.name == name);

    public int CountItems(string name)
    {
        int count = 0;
        foreach (var item in m_inventory) if (Is(item, name)) count += item.m_stack;
        return count;
    }

    /// <summary>How many of the item still fit: room on its stacks plus whole empty slots.</summary>
    public int FreeSpaceFor(GameObject prefab)
    {
        var data = prefab.GetComponent<ItemDrop>().m_itemData;
        int free = GetEmptySlots() * data.m_shared.m_maxStackSize;
        foreach (var item in m_inventory)
            if (Is(item, prefab.name)) free += Math.Max(0, item.m_shared.m_maxStackSize - item.m_stack);
        return free;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
        => FreeSpaceFor(prefab) >= (stack < 0 ? prefab.GetComponent<ItemDrop>().m_itemData.m_stack : stack);

    /// <summary>Adds <paramref name="amount"/> of the prefab's item, topping up stacks first; false (and
    /// nothing added) when it does not all fit.</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        if (amount <= 0 || FreeSpaceFor(prefab) < amount) return false;
        var template = prefab.GetComponent<ItemDrop>().m_itemData;
        int left = amount;
        foreach (var item in m_inventory)
        {
            if (left <= 0) break;
            if (!Is(item, prefab.name)) continue;
            int add = Math.Min(left, item.m_shared.m_maxStackSize - item.m_stack);
            if (add <= 0) continue;
            item.m_stack += add;
            left -= add;
        }
        while (left > 0 && GetEmptySlots() > 0)
        {
            var item = template.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Math.Min(left, item.m_shared.m_maxStackSize);
            m_inventory.Add(item);
            left -= item.m_stack;
        }
        Changed(template.m_shared.m_name, amount, prefab.name);
        return true;
    }

    /// <summary>Takes up to <paramref name="amount"/> of the item, emptying the smallest stacks first.</summary>
    public void RemoveItem(string name, int amount)
    {
        int left = amount;
        var stacks = m_inventory.FindAll(item => Is(item, name));
        stacks.Sort((a, b) => a.m_stack.CompareTo(b.m_stack));
        string token = stacks.Count > 0 ? stacks[0].m_shared.m_name : name;
        foreach (var item in stacks)
        {
            if (left <= 0) break;
            int take = Math.Min(left, item.m_stack);
            item.m_stack -= take;
            left -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed(token, -(amount - left), name);
    }

    private void Changed(string token, int delta, string name)
    {
        if (delta == 0) return;
        m_onChanged?.Invoke();
        GameLog.Line("Inventory", $"{(delta > 0 ? "+" : "")}{delta} {Localization.instance.Localize(token)} (now {CountItems(name)})");
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (var item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : string.Empty);
            pkg.Write(item.m_stack);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            string prefabName = pkg.ReadString();
            int stack = pkg.ReadInt();
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            if (prefab == null) continue;
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            m_inventory.Add(item);
        }
    }
}

/// <summary>The game's content: item prefabs and status effect templates.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    /// <summary>Raised when an ObjectDB has its content, so mods can add theirs.</summary>
    public static event Action<ObjectDB> Ready;

    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private void Awake()
    {
        instance = this;
        if (m_items.Count == 0) AddItem("Coins", "$item_coins", "$item_coins_description", 999, 0.1f);
        Ready?.Invoke(this);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void AddItem(string prefabName, string token, string description, int maxStack, float weight)
    {
        var go = new GameObject(prefabName);
        go.SetActive(false);
        go.transform.SetParent(transform, false);
        var drop = go.AddComponent<ItemDrop>();
        var icon = Sprite.Create(new Texture2D(64, 64), new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
        icon.name = prefabName.ToLowerInvariant();
        drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData
        {
            m_name = token, m_description = description, m_maxStackSize = maxStack, m_weight = weight, m_icons = new[] { icon },
        };
        drop.m_itemData.m_dropPrefab = go;
        m_items.Add(go);
    }

    public GameObject GetItemPrefab(string name) => m_items.Find(go => go != null && go.name == name);
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(se => se != null && se.NameHash() == nameHash);
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    private static GameObject s_prefabRoot;

    /// <summary>Spawns every enabled prefab at the position (attached to the parent where asked).</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f)
    {
        var created = new List<GameObject>();
        foreach (EffectData data in m_effectPrefabs)
        {
            if (data == null || !data.m_enabled || data.m_prefab == null) continue;
            GameObject go = UnityEngine.Object.Instantiate(data.m_prefab, basePos, baseRot);
            go.name = data.m_prefab.name;
            if (data.m_attach && baseParent != null) go.transform.SetParent(baseParent, true);
            go.SetActive(true);
            created.Add(go);
        }
        return created.ToArray();
    }

    /// <summary>A list of effect prefabs by name; names starting with "sfx" are sounds.</summary>
    public static EffectList Of(params string[] prefabNames)
    {
        if (s_prefabRoot == null)
        {
            s_prefabRoot = new GameObject("_EffectPrefabs");
            s_prefabRoot.SetActive(false);
        }
        var list = new EffectList { m_effectPrefabs = new EffectData[prefabNames.Length] };
        for (int i = 0; i < prefabNames.Length; i++)
        {
            Transform existing = s_prefabRoot.transform.Find(prefabNames[i]);
            GameObject prefab = existing != null ? existing.gameObject : new GameObject(prefabNames[i]);
            if (existing == null)
            {
                prefab.transform.SetParent(s_prefabRoot.transform, false);
                if (prefabNames[i].StartsWith("sfx")) prefab.AddComponent<ZSFX>();
            }
            list.m_effectPrefabs[i] = new EffectData { m_prefab = prefab };
        }
        return list;
    }
}

/// <summary>A one-shot sound: says what is heard, then removes itself.</summary>
public class ZSFX : MonoBehaviour
{
    private void Awake() => GameLog.Line("Sound", gameObject.name.Replace("(Clone)", string.Empty));
    private void Update() => Destroy(gameObject);
}
