// Stand-in for Valheim's characters: Character (health, death, status effects, the static list of
// live characters), Humanoid (an inventory), Player (the local player, id and name, custom data,
// spawn, input gate, biome, carry weight), PlayerController (moves the local player from input),
// VisEquipment (the look written to the player's ZDO), CharacterAnimEvent, and SEMan/StatusEffect/
// SE_Stats. Health and the look are published on the character's ZDO like the game does.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Simplified Valheim characters whose state lives in plain fields, with clamped health, a death
/// that fires once at zero, and, when this instance owns the ZDO, health, max health, the dead flag
/// and position written to it on every Update. Damage resets the combat timer of both the target
/// and the attacker, and Player.Update adds the frame time back to it. Carry weight starts at the
/// base limit, and each status effect may then raise it through the ref argument. Save writes the
/// custom data count and pairs and then the inventory, and Load must read them back in that same
/// order. SEMan clones an ObjectDB template only once per name hash and drops timed effects after
/// Update has moved them past their ttl.
/// </summary>
public class Character : MonoBehaviour
{
    public static List<Character> s_characters = new List<Character>();

    public string m_name = string.Empty;
    public float m_health = 25f;
    /// <summary>The character this one is fighting, if any (set by whatever attacks).</summary>
    public Character m_target;
    public ZNetView m_nview;
    protected SEMan m_seman;
    private bool m_dead;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this);
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    protected virtual void Update()
    {
        m_seman.Update(Time.deltaTime);
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null && zdo.IsOwner())
        {
            zdo.Set(ZDOVars.s_health, m_health);
            zdo.Set(ZDOVars.s_maxHealth, GetMaxHealth());
            zdo.Set(ZDOVars.s_dead, m_dead);
            zdo.SetPosition(transform.position);
        }
    }

    public virtual string GetHoverName() => Localization.instance.Localize(m_name);
    public float GetHealth() => m_health;
    public virtual float GetMaxHealth() => 25f;
    public bool IsDead() => m_dead;
    public SEMan GetSEMan() => m_seman;

    public void SetHealth(float health)
    {
        m_health = Mathf.Clamp(health, 0f, GetMaxHealth());
        if (m_health <= 0f && !m_dead) OnDeath();
    }

    /// <summary>Takes damage from an attacker; both count as fighting from now on.</summary>
    public virtual void Damage(float amount, Character attacker)
    {
        if (m_dead) return;
        OnCombat();
        if (attacker != null) attacker.OnCombat();
        SetHealth(m_health - amount);
    }

    protected virtual void OnCombat() { }

    protected virtual void OnDeath()
    {
        m_dead = true;
        GameLog.Line("Game", GetHoverName() + " died");
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);

    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static List<Player> s_players = new List<Player>();

    /// <summary>Not serialized, so each copy of the prefab starts with its own.</summary>
    [NonSerialized] public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public EffectList m_skillLevelupEffects = new EffectList();
    public float m_baseHP = 25f;
    public float m_maxCarryWeight = 300f;
    /// <summary>Seconds since this player last fought.</summary>
    public float m_lastCombatTimer = 99999f;
    private long m_playerID;
    private string m_playerName = string.Empty;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    protected override void Update()
    {
        m_lastCombatTimer += Time.deltaTime;
        base.Update();
    }

    protected override void OnCombat() => m_lastCombatTimer = 0f;

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name ?? string.Empty;
        m_name = m_playerName;
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        zdo.Set(ZDOVars.s_playerID, playerID);
        zdo.Set(ZDOVars.s_playerName, m_playerName);
    }

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public override string GetHoverName() => m_playerName;
    public override float GetMaxHealth() => m_baseHP;

    /// <summary>Runs when the player has come into the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
        m_health = GetMaxHealth();
        Update();
        GameLog.Line("Game", m_playerName + " spawned");
    }

    /// <summary>False while the game's own text boxes, menus or inventory have the input.</summary>
    public bool TakeInput()
    {
        bool chatFocus = Chat.instance != null && Chat.instance.HasFocus();
        return !IsDead() && !chatFocus && !Console.IsVisible() && !TextInput.IsVisible() && !Menu.IsVisible()
            && !InventoryGui.IsVisible() && !Minimap.IsOpen();
    }

    public bool IsTargeted() => s_characters.Exists(c => c != this && c.m_target == this && !c.IsDead());

    public Heightmap.Biome GetCurrentBiome()
        => WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(transform.position) : Heightmap.Biome.None;

    public float GetMaxCarryWeight()
    {
        float limit = m_maxCarryWeight;
        foreach (StatusEffect se in m_seman.GetStatusEffects()) se.ModifyMaxCarryWeight(m_maxCarryWeight, ref limit);
        return limit;
    }

    /// <summary>What the profile keeps of this player: custom data and inventory.</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_customData.Count);
        foreach (var pair in m_customData)
        {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value);
        }
        m_inventory.Save(pkg);
    }

    public void Load(ZPackage pkg)
    {
        m_customData.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_customData[pkg.ReadString()] = pkg.ReadString();
        m_inventory.Load(pkg);
    }
}

/// <summary>Moves the player it sits on from the movement buttons, unless a GUI has the input.</summary>
public class PlayerController : MonoBehaviour
{
    public float m_speed = 4f;
    private Player m_character;

    private void Awake() => m_character = GetComponent<Player>();

    private void Update()
    {
        if (m_character == null || m_character != Player.m_localPlayer || InInventoryEtc() || !m_character.TakeInput()) return;
        float forward = (ZInput.GetButton("Forward") ? 1f : 0f) - (ZInput.GetButton("Backward") ? 1f : 0f);
        float right = (ZInput.GetButton("Right") ? 1f : 0f) - (ZInput.GetButton("Left") ? 1f : 0f);
        if (forward != 0f || right != 0f)
            m_character.transform.position += new Vector3(right, 0f, forward) * (m_speed * Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool InInventoryEtc()
        => InventoryGui.IsVisible() || Minimap.IsOpen() || Menu.IsVisible() || TextInput.IsVisible()
           || Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus());
}

/// <summary>A character's look: model, colours and worn items (as item hashes), written to its ZDO.</summary>
public class VisEquipment : MonoBehaviour
{
    public int m_modelIndex;
    public Vector3 m_skinColor = Vector3.one;
    public Vector3 m_hairColor = Vector3.one;
    public int m_hairItem, m_beardItem, m_helmetItem, m_chestItem, m_shoulderItem, m_shoulderItemVariant, m_shoulderItemQuality;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public void SetModel(int index) { m_modelIndex = index; Publish(); }
    public void SetSkinColor(Vector3 color) { m_skinColor = color; Publish(); }
    public void SetHairColor(Vector3 color) { m_hairColor = color; Publish(); }
    public void SetHairItem(int hash) { m_hairItem = hash; Publish(); }
    public void SetBeardItem(int hash) { m_beardItem = hash; Publish(); }
    public void SetHelmetItem(int hash) { m_helmetItem = hash; Publish(); }
    public void SetChestItem(int hash) { m_chestItem = hash; Publish(); }
    public void SetShoulderItem(int hash, int variant, int quality)
    {
        m_shoulderItem = hash;
        m_shoulderItemVariant = variant;
        m_shoulderItemQuality = quality;
        Publish();
    }

    private void Publish()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null || !zdo.IsOwner()) return;
        zdo.Set(ZDOVars.s_modelIndex, m_modelIndex);
        zdo.Set(ZDOVars.s_skinColor, m_skinColor);
        zdo.Set(ZDOVars.s_hairColor, m_hairColor);
        zdo.Set(ZDOVars.s_hairItem, m_hairItem);
        zdo.Set(ZDOVars.s_beardItem, m_beardItem);
        zdo.Set(ZDOVars.s_helmetItem, m_helmetItem);
        zdo.Set(ZDOVars.s_chestItem, m_chestItem);
        zdo.Set(ZDOVars.s_shoulderItem, m_shoulderItem);
        zdo.Set(ZDOVars.s_shoulderItemVariant, m_shoulderItemVariant);
        zdo.Set(ZDOVars.s_shoulderItemQuality, m_shoulderItemQuality);
    }
}

/// <summary>Relays animation events to the character; nothing is animated here.</summary>
public class CharacterAnimEvent : MonoBehaviour { }

/// <summary>A character's status effects, added from the ObjectDB templates by name hash.</summary>
public class SEMan
{
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character) { m_character = character; }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(se => se.NameHash() == nameHash);

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false)
    {
        StatusEffect existing = GetStatusEffect(nameHash);
        if (existing != null)
        {
            if (resetTime) existing.ResetTime();
            return existing;
        }
        StatusEffect template = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        if (template == null) return null;
        StatusEffect se = UnityEngine.Object.Instantiate(template);
        se.name = template.name;
        se.Setup(m_character);
        m_statusEffects.Add(se);
        if (m_character == Player.m_localPlayer) GameLog.Line("Status", "+ " + Localization.instance.Localize(se.m_name));
        return se;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        if (se == null) return false;
        m_statusEffects.Remove(se);
        // Quiet only spares the message; the effect's icon leaves the status bar either way.
        if (m_character == Player.m_localPlayer) GameLog.Line("Status", "- " + Localization.instance.Localize(se.m_name));
        return true;
    }

    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) RemoveStatusEffect(se.NameHash());
        }
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = string.Empty;
    public string m_tooltip = string.Empty;
    public Sprite m_icon;
    /// <summary>Seconds it lasts; 0 lasts until removed.</summary>
    public float m_ttl;
    protected Character m_character;
    protected float m_time;

    public int NameHash() => name.GetStableHashCode();
    public virtual void Setup(Character character) => m_character = character;
    public void ResetTime() => m_time = 0f;
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit) { }
}

public class SE_Stats : StatusEffect
{
    public float m_addMaxCarryWeight;

    public override void ModifyMaxCarryWeight(float baseLimit, ref float limit) => limit += m_addMaxCarryWeight;
}
