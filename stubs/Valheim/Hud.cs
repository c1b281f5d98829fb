// Stand-in for Valheim's on-screen HUD: Hud (the local player's health bar), GuiBar (a bar's fill),
// MessageHud (top-left and centre messages and the unlock banners), EnemyHud (nameplates over other
// characters), Minimap (player pins), UnifiedPopup/YesNoPopup (the yes/no popup) and TextInput
// (the text entry overlay, with TextReceiver). Nothing is drawn; what would be read on screen is
// printed to stdout.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject m_rootObject;
    public RectTransform m_healthBarRoot;
    public GuiBar m_healthBarFast;
    public GuiBar m_healthBarSlow;
    public TMP_Text m_healthText;
    public GameObject m_pieceSelectionWindow;
    public GameObject m_radialMenu;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_rootObject = ValheimUi.Make("hudroot", transform);
        Transform panel = ValheimUi.Make("healthpanel", m_rootObject.transform).transform;
        m_healthBarRoot = (RectTransform)ValheimUi.Make("Health", panel).transform;
        m_healthBarRoot.sizeDelta = new Vector2(128f, 28f);
        m_healthBarSlow = GuiBar.Create("health_slow", m_healthBarRoot, new Color(1f, 0.9f, 0.6f));
        m_healthBarSlow.m_smoothDrain = true;
        m_healthBarFast = GuiBar.Create("health_fast", m_healthBarRoot, new Color(0.8f, 0.1f, 0.1f));
        m_healthText = ValheimUi.Label("HealthText", m_healthBarRoot, string.Empty);
        m_pieceSelectionWindow = ValheimUi.Make("PieceSelection", m_rootObject.transform);
        m_pieceSelectionWindow.SetActive(false);
        m_radialMenu = ValheimUi.Make("Radial", m_rootObject.transform);
        m_radialMenu.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool InRadial() => instance != null && instance.m_radialMenu.activeSelf;
    public static bool IsPieceSelectionVisible() => instance != null && instance.m_pieceSelectionWindow.activeSelf;

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (m_rootObject.activeSelf != (player != null)) m_rootObject.SetActive(player != null);
        if (player == null) return;
        float max = player.GetMaxHealth();
        float fraction = max > 0f ? player.GetHealth() / max : 0f;
        m_healthBarFast.SetValue(fraction);
        m_healthBarSlow.SetValue(fraction);
        m_healthText.text = Mathf.CeilToInt(player.GetHealth()).ToString();
    }
}

/// <summary>A bar whose fill (m_bar) is the value times the bar's width; with m_smoothDrain it follows slowly.</summary>
public class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;
    public bool m_smoothDrain;
    public float m_smoothSpeed = 1f;
    /// <summary>The next SetValue jumps straight to the value.</summary>
    public bool m_firstSet = true;
    [SerializeField] private float m_width;
    private float m_value = 1f;
    private float m_smoothValue = 1f;

    internal static GuiBar Create(string name, Transform parent, Color color)
    {
        var bar = ValheimUi.Make<GuiBar>(name, parent);
        var rect = (RectTransform)bar.transform;
        rect.sizeDelta = ((RectTransform)parent).sizeDelta;
        bar.m_bar = (RectTransform)ValheimUi.Make("bar", bar.transform, typeof(Image)).transform;
        bar.m_bar.GetComponent<Image>().color = color;
        bar.m_bar.sizeDelta = rect.sizeDelta;
        bar.m_width = rect.sizeDelta.x;
        return bar;
    }

    public void SetValue(float value)
    {
        m_value = Mathf.Clamp01(value);
        if (m_firstSet || !m_smoothDrain || m_value > m_smoothValue)
        {
            m_firstSet = false;
            m_smoothValue = m_value;
        }
        Apply();
    }

    public void SetWidth(float width)
    {
        m_width = width;
        var rect = (RectTransform)transform;
        rect.sizeDelta = new Vector2(width, rect.sizeDelta.y);
        Apply();
    }

    private void Update()
    {
        if (m_smoothValue == m_value) return;
        m_smoothValue = Mathf.MoveTowards(m_smoothValue, m_value, m_smoothSpeed * Time.deltaTime);
        Apply();
    }

    private void Apply()
    {
        if (m_bar != null) m_bar.sizeDelta = new Vector2(m_width * m_smoothValue, m_bar.sizeDelta.y);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    public TMP_Text m_messageText;
    public TMP_Text m_messageCenterText;
    public GameObject m_unlockMsgPrefab;
    public float m_maxUnlockMsgSpace = 110f;
    public int m_maxUnlockMessages = 4;
    public float m_unlockMsgLifetime = 6f;
    private List<GameObject> m_unlockMessages = new List<GameObject>();
    private readonly Dictionary<GameObject, float> m_unlockShown = new Dictionary<GameObject, float>();
    private readonly Queue<(Sprite icon, string topic, string description)> m_unlockMsgQueue = new Queue<(Sprite, string, string)>();

    private void Awake()
    {
        instance = this;
        m_messageText = ValheimUi.Label("TopLeftMessage", transform, string.Empty);
        m_messageCenterText = ValheimUi.Label("CenterMessage", transform, string.Empty);

        // The banner prefab sits active under an inactive holder, like an asset outside the scene.
        Transform prefabs = ValheimUi.Make("Prefabs", transform).transform;
        prefabs.gameObject.SetActive(false);
        m_unlockMsgPrefab = ValheimUi.Make("UnlockMessage", prefabs);
        Transform panel = ValheimUi.Make("UnlockMessage", m_unlockMsgPrefab.transform).transform;
        Transform iconBkg = ValheimUi.Make("icon_bkg", panel, typeof(Image)).transform;
        ValheimUi.Make("UnlockIcon", iconBkg, typeof(Image));
        ValheimUi.Label("UnlockTitle", panel, string.Empty);
        ValheimUi.Label("UnlockDescription", panel, string.Empty);
        for (int i = 0; i < m_maxUnlockMessages; i++) m_unlockMessages.Add(null);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// The icon and insertFront arguments are ignored here, and a new message overwrites the old
    /// text at once; Valheim's MessageHud instead queues top-left messages and shows them one after
    /// another with their icon, putting an insertFront message ahead of the others in that queue.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertFront = false, bool localize = true)
    {
        if (localize) text = Localization.instance.Localize(text);
        if (amount > 1) text += " x" + amount;
        (type == MessageType.Center ? m_messageCenterText : m_messageText).text = text;
        GameLog.Line(type == MessageType.Center ? "Center" : "Message", text);
    }

    public void QueueUnlockMsg(Sprite icon, string topic, string description)
        => m_unlockMsgQueue.Enqueue((icon, Localization.instance.Localize(topic), Localization.instance.Localize(description)));

    private void Update()
    {
        for (int i = 0; i < m_unlockMessages.Count; i++)
        {
            GameObject banner = m_unlockMessages[i];
            if (banner == null)
            {
                m_unlockMessages[i] = null;
                continue;
            }
            if (!m_unlockShown.TryGetValue(banner, out float shownAt))
            {
                m_unlockShown[banner] = Time.time;
                GameLog.Line("Unlock", $"{BannerText(banner, "UnlockTitle")}: {BannerText(banner, "UnlockDescription")}");
            }
            else if (Time.time - shownAt > m_unlockMsgLifetime)
            {
                m_unlockShown.Remove(banner);
                Destroy(banner);
                m_unlockMessages[i] = null;
            }
        }

        int free = m_unlockMessages.FindIndex(b => b == null);
        if (free < 0 || m_unlockMsgQueue.Count == 0) return;
        var (icon, topic, description) = m_unlockMsgQueue.Dequeue();
        GameObject shown = Instantiate(m_unlockMsgPrefab, transform);
        RectTransform rect = (RectTransform)shown.transform;
        rect.anchoredPosition -= new Vector2(0f, m_maxUnlockMsgSpace * free);
        shown.transform.Find("UnlockMessage/icon_bkg/UnlockIcon").GetComponent<Image>().sprite = icon;
        shown.transform.Find("UnlockMessage/UnlockTitle").GetComponent<TMP_Text>().text = topic;
        shown.transform.Find("UnlockMessage/UnlockDescription").GetComponent<TMP_Text>().text = description;
        m_unlockMessages[free] = shown;
    }

    private static string BannerText(GameObject banner, string part)
        => banner.transform.Find("UnlockMessage/" + part)?.GetComponent<TMP_Text>()?.text ?? string.Empty;
}

public class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public TextMeshProUGUI m_name;
        public GuiBar m_healthFast;
    }

    public static EnemyHud instance;

    public GameObject m_hudRoot;
    public GameObject m_baseHud;
    public GameObject m_baseHudPlayer;
    public float m_maxShowDistance = 30f;
    public Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_hudRoot = ValheimUi.Make("HudRoot", transform);
        Transform templates = ValheimUi.Make("Templates", transform).transform;
        templates.gameObject.SetActive(false);
        m_baseHud = ValheimUi.Make("BaseHud", templates);
        ValheimUi.Label("Name", m_baseHud.transform, string.Empty);
        ((RectTransform)m_baseHud.transform).sizeDelta = new Vector2(100f, 10f);
        GuiBar.Create("Health", m_baseHud.transform, Color.red);
        m_baseHudPlayer = ValheimUi.Make("BaseHudPlayer", templates);
        ValheimUi.Label("Name", m_baseHudPlayer.transform, string.Empty).color = new Color(1f, 0.9f, 0.65f);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void LateUpdate()
    {
        if (Player.m_localPlayer != null) UpdateHuds(Player.m_localPlayer, Time.deltaTime);
    }

    /// <summary>Shows a nameplate for every living character near the player and drops the rest.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHuds(Player player, float dt)
    {
        foreach (Character c in Character.s_characters.ToArray())
        {
            if (c != null && c != player && !c.IsDead()
                && Vector3.Distance(c.transform.position, player.transform.position) <= m_maxShowDistance)
                ShowHud(c, false);
        }

        var gone = new List<Character>();
        foreach (var pair in m_huds)
        {
            Character c = pair.Key;
            if (c == null || c.IsDead() || Vector3.Distance(c.transform.position, player.transform.position) > m_maxShowDistance)
            {
                gone.Add(c);
                continue;
            }
            HudData data = pair.Value;
            if (data.m_name != null) data.m_name.text = c.GetHoverName();
            if (data.m_healthFast != null) data.m_healthFast.SetValue(c.GetHealth() / Mathf.Max(1f, c.GetMaxHealth()));
        }
        foreach (Character c in gone)
        {
            Destroy(m_huds[c].m_gui);
            m_huds.Remove(c);
        }
    }

    /// <summary>
    /// isMount is ignored and only two templates exist, so every non-player character gets the
    /// plain nameplate; Valheim's EnemyHud picks separate templates for mounts and bosses.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ShowHud(Character c, bool isMount)
    {
        if (m_huds.ContainsKey(c)) return;
        GameObject gui = Instantiate(c is Player ? m_baseHudPlayer : m_baseHud, m_hudRoot.transform);
        gui.SetActive(true);
        var data = new HudData
        {
            m_character = c,
            m_gui = gui,
            m_name = gui.transform.Find("Name")?.GetComponent<TextMeshProUGUI>(),
            m_healthFast = gui.transform.Find("Health")?.GetComponent<GuiBar>(),
        };
        if (data.m_name != null) data.m_name.text = c.GetHoverName();
        m_huds.Add(c, data);
    }
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Death, Bed, Player, Ping }

    public class PinNameData
    {
        public GameObject PinNameGameObject;
        public TMP_Text PinNameText;
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public Image m_iconElement;
        public PinNameData m_NamePinData;
    }

    public static Minimap instance;

    public GameObject m_smallRoot;
    public GameObject m_largeRoot;
    public RectTransform m_pinRootSmall;
    public List<PinData> m_pins = new List<PinData>();
    public List<PinData> m_playerPins = new List<PinData>();
    public List<ZNet.PlayerInfo> m_tempPlayerInfo = new List<ZNet.PlayerInfo>();

    private void Awake()
    {
        instance = this;
        m_smallRoot = ValheimUi.Make("small", transform);
        m_pinRootSmall = (RectTransform)ValheimUi.Make("pin_root", m_smallRoot.transform).transform;
        m_largeRoot = ValheimUi.Make("large", transform);
        m_largeRoot.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Whether the large map is open.</summary>
    public static bool IsOpen() => instance != null && instance.m_largeRoot.activeSelf;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (Player.m_localPlayer == null) return;
        if (ZInput.GetButtonDown("Map") && (IsOpen() || Player.m_localPlayer.TakeInput())) m_largeRoot.SetActive(!IsOpen());
        UpdatePlayerPins();
    }

    private void UpdatePlayerPins()
    {
        m_tempPlayerInfo.Clear();
        if (ZNet.instance != null) ZNet.instance.GetOtherPublicPlayers(m_tempPlayerInfo);
        while (m_playerPins.Count < m_tempPlayerInfo.Count) m_playerPins.Add(AddPin(Vector3.zero, PinType.Player, string.Empty));
        while (m_playerPins.Count > m_tempPlayerInfo.Count)
        {
            RemovePin(m_playerPins[m_playerPins.Count - 1]);
            m_playerPins.RemoveAt(m_playerPins.Count - 1);
        }
        // Player pins are placed at the raw world x and z as their anchored position; Valheim's
        // minimap converts world positions to map coordinates before placing a pin.
        for (int i = 0; i < m_tempPlayerInfo.Count; i++)
        {
            PinData pin = m_playerPins[i];
            pin.m_pos = m_tempPlayerInfo[i].m_position;
            pin.m_name = m_tempPlayerInfo[i].m_name;
            pin.m_NamePinData.PinNameText.text = pin.m_name;
            ((RectTransform)pin.m_iconElement.transform).anchoredPosition = new Vector2(pin.m_pos.x, pin.m_pos.z);
        }
    }

    public PinData AddPin(Vector3 pos, PinType type, string name)
    {
        Image icon = ValheimUi.Make<Image>("pin_" + type, m_pinRootSmall);
        TMP_Text label = ValheimUi.Label("Name", icon.transform, name);
        var pin = new PinData
        {
            m_name = name, m_type = type, m_pos = pos, m_iconElement = icon,
            m_NamePinData = new PinNameData { PinNameGameObject = label.gameObject, PinNameText = label },
        };
        if (type != PinType.Player) m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        m_pins.Remove(pin);
        if (pin.m_iconElement != null) Destroy(pin.m_iconElement.gameObject);
    }
}

public delegate void PopupButtonCallback();

public abstract class PopupBase
{
    public readonly string m_header;
    public readonly string m_text;

    protected PopupBase(string header, string text)
    {
        m_header = header;
        m_text = text;
    }
}

public class YesNoPopup : PopupBase
{
    public readonly PopupButtonCallback m_yesCallback;
    public readonly PopupButtonCallback m_noCallback;
    public readonly bool m_closeOnYes;
    public readonly bool m_closeOnNo;

    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback,
        bool closeOnYes = true, bool closeOnNo = true) : base(header, text)
    {
        m_yesCallback = yesCallback;
        m_noCallback = noCallback;
        m_closeOnYes = closeOnYes;
        m_closeOnNo = closeOnNo;
    }
}

/// <summary>The game's popup: a stack of popups of which the top one shows, with Yes and No buttons.</summary>
public class UnifiedPopup : MonoBehaviour
{
    public static UnifiedPopup instance;

    public GameObject m_popupRoot;
    public TMP_Text m_headerText;
    public TMP_Text m_bodyText;
    public Button m_yesButton;
    public Button m_noButton;
    private readonly Stack<PopupBase> m_popupStack = new Stack<PopupBase>();

    private void Awake()
    {
        instance = this;
        m_popupRoot = ValheimUi.Make("Popup", transform, typeof(Image));
        m_headerText = ValheimUi.Label("Header", m_popupRoot.transform, string.Empty);
        m_bodyText = ValheimUi.Label("Text", m_popupRoot.transform, string.Empty);
        m_yesButton = ValheimUi.Button("YesButton", m_popupRoot.transform, Localization.instance.Localize("$menu_yes"));
        m_noButton = ValheimUi.Button("NoButton", m_popupRoot.transform, Localization.instance.Localize("$menu_no"));
        foreach (var (button, key) in new[] { (m_yesButton, "JoyButtonA"), (m_noButton, "JoyButtonB") })
        {
            UIGamePad pad = button.gameObject.AddComponent<UIGamePad>();
            pad.m_zinputKey = key;
            pad.m_hint = UIGamePad.MakeHint(button.transform, key);
        }
        m_yesButton.onClick.AddListener(OnYes);
        m_noButton.onClick.AddListener(OnNo);
        m_popupRoot.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static void Push(PopupBase popup)
    {
        instance.m_popupStack.Push(popup);
        instance.ShowTop();
    }

    public static void Pop()
    {
        if (instance == null || instance.m_popupStack.Count == 0) return;
        instance.m_popupStack.Pop();
        instance.ShowTop();
    }

    public static bool IsVisible() => instance != null && instance.m_popupRoot.activeSelf;

    private void ShowTop()
    {
        if (m_popupStack.Count == 0)
        {
            m_popupRoot.SetActive(false);
            return;
        }
        PopupBase top = m_popupStack.Peek();
        m_headerText.text = Localization.instance.Localize(top.m_header);
        m_bodyText.text = Localization.instance.Localize(top.m_text);
        m_popupRoot.SetActive(true);
        GameLog.Line("Popup", $"{m_headerText.text}: {m_bodyText.text} [Yes] [No]");
    }

    private void OnYes()
    {
        if (!(m_popupStack.Count > 0 && m_popupStack.Peek() is YesNoPopup popup)) return;
        if (popup.m_closeOnYes) Pop();
        popup.m_yesCallback?.Invoke();
    }

    private void OnNo()
    {
        if (!(m_popupStack.Count > 0 && m_popupStack.Peek() is YesNoPopup popup)) return;
        if (popup.m_closeOnNo) Pop();
        popup.m_noCallback?.Invoke();
    }
}

/// <summary>Whatever asked TextInput for a text: it supplies the starting text and receives the result.</summary>
public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

/// <summary>The game's text entry overlay (also the on-screen keyboard of gamepad players).</summary>
public class TextInput : MonoBehaviour
{
    public static TextInput instance;

    public GameObject m_panel;
    public TMP_Text m_topic;
    public InputField m_inputField;
    public TextReceiver m_queuedSign;
    /// <summary>True while the overlay is up.</summary>
    public bool m_visibleFrame;

    private void Awake()
    {
        instance = this;
        m_panel = ValheimUi.Make("panel", transform, typeof(Image));
        m_topic = ValheimUi.Label("Topic", m_panel.transform, string.Empty);
        m_inputField = ValheimUi.Make<InputField>("InputField", m_panel.transform);
        m_inputField.onSubmit.AddListener(OnEnter);
        m_panel.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visibleFrame;

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic.text = Localization.instance.Localize(topic);
        m_panel.SetActive(true);
        m_visibleFrame = true;
        m_inputField.characterLimit = charLimit;
        m_inputField.text = sign.GetText();
        m_inputField.ActivateInputField();
        GameLog.Line("TextInput", m_topic.text + ": " + m_inputField.text);
    }

    private void OnEnter(string text)
    {
        TextReceiver sign = m_queuedSign;
        Hide();
        sign?.SetText(text);
    }

    public void Hide()
    {
        m_queuedSign = null;
        m_visibleFrame = false;
        m_panel.SetActive(false);
    }

    private void Update()
    {
        if (m_visibleFrame && ZInput.GetKeyDown(KeyCode.Escape)) Hide();
    }
}
