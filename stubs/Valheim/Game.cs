// Stand-in for Valheim's game session and input: Game (the player profile, spawning the local player,
// saving, shutdown), PlayerProfile (the character file: id, name and saved player data under the save
// folder), GameCamera (mouse capture), ZInput (named buttons over keys and gamepad, with a one-frame
// press for the host), ZCursor, Localization ($token translation) and the small shared helpers of
// this folder (GameLog prints what the game shows; ValheimUi makes UI objects).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

/// <summary>A character file: id, name and the saved player (custom data, inventory).</summary>
public class PlayerProfile
{
    private readonly string m_filename;
    private long m_playerID;
    private string m_playerName;
    private byte[] m_playerData;

    public PlayerProfile(string filename)
    {
        m_filename = filename;
        m_playerName = filename;
        m_playerID = Math.Abs(BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0)) | 1;
    }

    public string GetPath() => Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "characters", m_filename + ".fch");
    public long GetPlayerID() => m_playerID;
    public string GetName() => m_playerName;

    public bool Load()
    {
        if (!File.Exists(GetPath())) return false;
        var pkg = new ZPackage(File.ReadAllBytes(GetPath()));
        m_playerID = pkg.ReadLong();
        m_playerName = pkg.ReadString();
        m_playerData = pkg.ReadBool() ? pkg.ReadByteArray() : null;
        return true;
    }

    public bool Save()
    {
        var pkg = new ZPackage();
        pkg.Write(m_playerID);
        pkg.Write(m_playerName);
        pkg.Write(m_playerData != null);
        if (m_playerData != null) pkg.Write(m_playerData);
        Directory.CreateDirectory(Path.GetDirectoryName(GetPath()));
        File.WriteAllBytes(GetPath(), pkg.GetArray());
        return true;
    }

    public void SavePlayerData(Player player)
    {
        var pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    public void LoadPlayerData(Player player)
    {
        if (m_playerData != null) player.Load(new ZPackage(m_playerData));
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    private static string s_profileFilename = "Host";

    public GameObject m_playerPrefab;
    private PlayerProfile m_playerProfile;
    private bool m_shuttingDown;

    /// <summary>Chooses the character the next Game plays (its file under the save folder).</summary>
    public static void SetProfile(string filename) => s_profileFilename = filename;

    private void Awake()
    {
        instance = this;
        ZInput.Initialize();
        m_playerProfile = new PlayerProfile(s_profileFilename);
        if (!m_playerProfile.Load()) m_playerProfile.Save();
        if (m_playerPrefab == null) m_playerPrefab = MakePlayerPrefab();
    }

    /// <summary>
    /// The player prefab: body, look, a rig with a head bone and a skinned mesh. It sits under an inactive
    /// holder, like an asset outside the scene, so only its copies wake.
    /// </summary>
    private static GameObject MakePlayerPrefab()
    {
        var assets = new GameObject("_Prefabs");
        assets.SetActive(false);
        var go = new GameObject("Player");
        go.transform.SetParent(assets.transform, false);
        go.AddComponent<Rigidbody>();
        go.AddComponent<ZNetView>();
        go.AddComponent<VisEquipment>();
        go.AddComponent<Player>().m_skillLevelupEffects = EffectList.Of("vfx_levelup", "sfx_levelup");
        go.AddComponent<PlayerController>();
        var visual = new GameObject("Visual");
        visual.transform.SetParent(go.transform, false);
        visual.AddComponent<Animator>();
        visual.AddComponent<CharacterAnimEvent>();
        var body = new GameObject("body");
        body.transform.SetParent(visual.transform, false);
        body.AddComponent<SkinnedMeshRenderer>();
        var head = new GameObject(HumanBodyBones.Head.ToString());
        head.transform.SetParent(visual.transform, false);
        head.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        return go;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
    public bool IsShuttingDown() => m_shuttingDown;

    /// <summary>Puts the profile's character into the world as the local player.</summary>
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        GameObject go = Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        Player.m_localPlayer = player;
        player.SetPlayerID(m_playerProfile.GetPlayerID(), m_playerProfile.GetName());
        m_playerProfile.LoadPlayerData(player);
        VisEquipment vis = go.GetComponent<VisEquipment>();
        if (vis != null) vis.SetModel(vis.m_modelIndex);
        ZNetView nview = go.GetComponent<ZNetView>();
        if (ZNet.instance != null && nview != null && nview.IsValid()) ZNet.instance.SetCharacterID(nview.GetZDO().m_uid);
        player.OnSpawned();
        return player;
    }

    /// <summary>
    /// Puts another player's character into the world, as the game does for each connected player: its
    /// object data belongs to that player's session, and the server lists it among the players.
    /// </summary>
    public Player SpawnRemotePlayer(long sessionId, long playerID, string name, Vector3 position, bool publicPosition)
    {
        ZNetView.m_initZDO = ZDOMan.instance != null ? ZDOMan.instance.CreateNewZDO(new ZDOID(sessionId, 1u), position) : null;
        GameObject go = Instantiate(m_playerPrefab, position, Quaternion.identity);
        ZNetView.m_initZDO = null;
        Player player = go.GetComponent<Player>();
        player.SetPlayerID(playerID, name);
        if (ZNet.instance != null) ZNet.instance.SetRemotePlayer(player, publicPosition);
        return player;
    }

    public void SavePlayerProfile(bool setLogoutPoint, bool logoutAfter = false)
    {
        if (Player.m_localPlayer != null) m_playerProfile.SavePlayerData(Player.m_localPlayer);
        m_playerProfile.Save();
    }

    /// <summary>Leaves the world: saves the character and (on a server) the world, then closes the session.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        if (m_shuttingDown) return;
        m_shuttingDown = true;
        SavePlayerProfile(true);
        if (ZNet.instance != null)
        {
            ZNet.instance.Save();
            Destroy(ZNet.instance.gameObject);
        }
        if (Player.m_localPlayer != null) Destroy(Player.m_localPlayer.gameObject);
        GameLog.Line("Game", "Shut down");
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    /// <summary>Whether the game wants the mouse to steer the camera (cursor locked and hidden).</summary>
    public bool m_mouseCapture = true;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void LateUpdate() => UpdateMouseCapture();

    /// <summary>Alt+F1 frees or captures the mouse; GUIs that need the pointer free it while they are open.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMouseCapture()
    {
        if (Input.GetKey(KeyCode.LeftAlt) && ZInput.GetKeyDown(KeyCode.F1)) m_mouseCapture = !m_mouseCapture;
        bool guiOpen = InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible() || TextInput.IsVisible()
            || Minimap.IsOpen() || (Chat.instance != null && Chat.instance.HasFocus());
        bool capture = m_mouseCapture && !guiOpen;
        ZCursor.LockState = capture ? CursorLockMode.Locked : CursorLockMode.None;
        ZCursor.Visible = !capture;
    }
}

public static class ZCursor
{
    public static CursorLockMode LockState { get => Cursor.lockState; set => Cursor.lockState = value; }
    public static bool Visible { get => Cursor.visible; set => Cursor.visible = value; }
}

/// <summary>Named buttons: keyboard keys for the keyboard ones, gamepad buttons ("Joy...") pressed by
/// the host. The last device used decides whether the gamepad is active.</summary>
public class ZInput
{
    public static ZInput instance;
    public static event Action OnInputLayoutChanged;
    /// <summary>Button name → (sprite asset → sprite name) of its gamepad glyph.</summary>
    public static readonly Dictionary<string, Dictionary<string, string>> s_gamepadSpriteMap = new Dictionary<string, Dictionary<string, string>>();

    private static readonly Dictionary<string, KeyCode> s_keyBindings = new Dictionary<string, KeyCode>
    {
        ["Forward"] = KeyCode.W, ["Backward"] = KeyCode.S, ["Left"] = KeyCode.A, ["Right"] = KeyCode.D,
        ["Jump"] = KeyCode.Space, ["Use"] = KeyCode.E, ["Inventory"] = KeyCode.Tab, ["Chat"] = KeyCode.Return,
        ["Map"] = KeyCode.M, ["Menu"] = KeyCode.Escape,
    };
    private static readonly string[] s_glyphs = { "JoyButtonA:a", "JoyButtonB:b", "JoyButtonX:x", "JoyButtonY:y",
        "JoyLBumper:lb", "JoyRBumper:rb", "JoyLTrigger:lt", "JoyRTrigger:rt", "JoyBack:view", "JoyStart:menu",
        "JoyDPadUp:dpad_up", "JoyDPadDown:dpad_down", "JoyDPadLeft:dpad_left", "JoyDPadRight:dpad_right",
        "JoyLStick:ls", "JoyRStick:rs" };

    private static readonly Dictionary<string, string> s_sameButton = new Dictionary<string, string>
    {
        ["JoyLBumper"] = "JoyTabLeft", ["JoyRBumper"] = "JoyTabRight",
    };
    private static readonly Dictionary<string, int> s_pressFrame = new Dictionary<string, int>();
    private static readonly Dictionary<string, int> s_resetFrame = new Dictionary<string, int>();
    private static bool s_gamepadActive;
    private static int s_polledFrame = -1;

    /// <summary>Sets up input (the game does this at start).</summary>
    public static void Initialize()
    {
        if (instance != null) return;
        instance = new ZInput();
        foreach (string entry in s_glyphs)
        {
            string[] parts = entry.Split(':');
            s_gamepadSpriteMap[parts[0]] = new Dictionary<string, string> { ["xbox"] = parts[1], ["ps"] = "ps_" + parts[1] };
        }
    }

    /// <summary>Host: holds the named button down during the next frame. A "Joy" button makes the gamepad active.</summary>
    public static void PressButton(string name)
    {
        s_pressFrame[name] = Time.frameCount + 1;
        // The bumpers also step the game's tabs; both names are the one button.
        if (s_sameButton.TryGetValue(name, out string action)) s_pressFrame[action] = Time.frameCount + 1;
        if (name.StartsWith("Joy")) SetGamepadActive(true);
    }

    private static void SetGamepadActive(bool active)
    {
        if (s_gamepadActive == active) return;
        s_gamepadActive = active;
        OnInputLayoutChanged?.Invoke();
    }

    // A keyboard key pressed this frame switches back to keyboard and mouse.
    private static void Poll()
    {
        if (s_polledFrame == Time.frameCount) return;
        s_polledFrame = Time.frameCount;
        if (Input.anyKeyDown) SetGamepadActive(false);
    }

    private static bool Reset(string name) => s_resetFrame.TryGetValue(name, out int f) && f == Time.frameCount;
    private static bool Pressed(string name) => s_pressFrame.TryGetValue(name, out int f) && f == Time.frameCount;

    public static bool GetButtonDown(string name)
    {
        Poll();
        if (Reset(name)) return false;
        return Pressed(name) || (s_keyBindings.TryGetValue(name, out var key) && Input.GetKeyDown(key));
    }

    public static bool GetButton(string name)
    {
        Poll();
        if (Reset(name)) return false;
        return Pressed(name) || (s_keyBindings.TryGetValue(name, out var key) && Input.GetKey(key));
    }

    /// <summary>The button counts as not pressed for the rest of this frame.</summary>
    public static void ResetButtonStatus(string name) => s_resetFrame[name] = Time.frameCount;

    public static bool GetKeyDown(KeyCode key, bool logWarning = true)
    {
        Poll();
        return Input.GetKeyDown(key);
    }

    public static bool IsGamepadActive()
    {
        Poll();
        return s_gamepadActive;
    }

    public static bool IsMouseActive() => !IsGamepadActive();

    /// <summary>The right stick's vertical deflection, -1..1 (positive is down).</summary>
    public static float GetJoyRightStickY() => s_gamepadActive ? Mathf.Clamp(Input.GetAxis("JoyAxis 5"), -1f, 1f) : 0f;

    /// <summary>How the button is shown: its gamepad glyph markup, or its key's name.</summary>
    public string GetBoundKeyString(string name, bool emptyStringOnMissing = false)
    {
        if (s_gamepadActive && s_gamepadSpriteMap.TryGetValue(name, out var sprites))
            return $"<sprite=\"xbox\" name=\"{sprites["xbox"]}\">";
        if (s_keyBindings.TryGetValue(name, out var key)) return key.ToString();
        return emptyStringOnMissing ? string.Empty : name;
    }
}

/// <summary>Translates "$token" words through the selected language's table.</summary>
public class Localization
{
    private static Localization m_instance;
    private static readonly Regex s_tokens = new Regex(@"\$[A-Za-z0-9_]+");

    public static Localization instance => m_instance ??= new Localization();
    public static event Action OnLanguageChange;

    private string m_language = "English";
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    private Localization()
    {
        // The game's own English words that the mod's UI borrows.
        string[] words =
        {
            "menu_yes=Yes", "menu_no=No", "menu_ok=OK", "menu_cancel=Cancel", "msg_worldsaved=World saved",
            "item_coins=Coins", "item_coins_description=Shiny coins, valued by traders.", "inventory_splitstack=Split stack",
            "inventory_craftbutton=Craft", "inventory_upgradebutton=Upgrade", "skills_close=Close",
            "biome_none=Nowhere", "biome_meadows=Meadows", "biome_swamp=Swamp", "biome_mountain=Mountain",
            "biome_blackforest=Black Forest", "biome_plains=Plains", "biome_ashlands=Ashlands", "biome_deepnorth=Deep North",
            "biome_ocean=Ocean", "biome_mistlands=Mistlands",
        };
        foreach (string word in words)
        {
            int eq = word.IndexOf('=');
            m_translations[word.Substring(0, eq)] = word.Substring(eq + 1);
        }
    }

    public string GetSelectedLanguage() => m_language;

    /// <summary>Switches language; the new language's words come from whoever listens to OnLanguageChange.</summary>
    public void SetLanguage(string language)
    {
        m_language = language;
        OnLanguageChange?.Invoke();
    }

    public void AddWord(string key, string value) => m_translations[key.TrimStart('$')] = value;

    /// <summary>Replaces each $token with its translation; a token without one shows as [token].</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
        return s_tokens.Replace(text, m =>
        {
            string key = m.Value.Substring(1);
            return m_translations.TryGetValue(key, out string value) ? value : "[" + key + "]";
        });
    }

    /// <summary>Translates every text under the root (inactive ones too).</summary>
    public void Localize(Transform root)
    {
        foreach (Text text in root.GetComponentsInChildren<Text>(true)) text.text = Localize(text.text);
        foreach (TMPro.TMP_Text text in root.GetComponentsInChildren<TMPro.TMP_Text>(true)) text.text = Localize(text.text);
    }
}

/// <summary>Prints what the game shows on screen, one line a message, rich-text tags removed (other
/// text in angle brackets, such as "&lt;name&gt;" in a usage line, shows as it is).</summary>
internal static class GameLog
{
    private static readonly Regex s_tags = new Regex(
        "</?(?:#[0-9A-Fa-f]{3,8}|(?:b|i|u|s|color|size|material|quad|sprite|sub|sup|mark|align|font|link|alpha|noparse)(?:[=\\s][^<>]*)?)>");

    public static void Line(string channel, string text)
        => System.Console.WriteLine($"[{channel}] {s_tags.Replace(text ?? string.Empty, string.Empty)}");
}

/// <summary>Builds the game's UI objects.</summary>
internal static class ValheimUi
{
    public static GameObject Make(string name, Transform parent, params Type[] components)
    {
        var types = new List<Type> { typeof(RectTransform) };
        types.AddRange(components);
        var go = new GameObject(name, types.ToArray());
        if (parent != null) go.transform.SetParent(parent, false);
        return go;
    }

    public static T Make<T>(string name, Transform parent) where T : Component => Make(name, parent, typeof(T)).GetComponent<T>();

    public static TMPro.TextMeshProUGUI Label(string name, Transform parent, string text)
    {
        var label = Make<TMPro.TextMeshProUGUI>(name, parent);
        label.text = text;
        return label;
    }

    public static Button Button(string name, Transform parent, string label)
    {
        var button = Make(name, parent, typeof(Image), typeof(Button)).GetComponent<Button>();
        Label("Text", button.transform, label);
        return button;
    }
}
