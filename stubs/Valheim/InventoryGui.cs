// Stand-in for Valheim's inventory screen and the GUI parts the plug-in borrows from it:
// InventoryGui (open/close, the crafting panel with its Craft/Upgrade tabs, the recipe list, the
// split dialog, the skills dialog, the inventory grid), SplitDialog, SkillsDialog, InventoryGrid,
// UITooltip, UIInputHint, UIGroupHandler (gamepad focus groups), UIGamePad (a gamepad button that
// presses its Button, with a hint) and ButtonSfx (click sound).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Builds the inventory screen's objects in code on Awake: a hidden root holding the player grid, a
/// crafting panel with Craft and Upgrade tabs on the triggers and a recipe scroll list, plus the
/// split and skills dialogs. Each frame, while there is a local player, the Inventory button or Y
/// opens the screen if the player takes input, and Inventory, B or Escape closes it. The button
/// names are then reset, so nothing else reads the same press this frame. Show and Hide play
/// effects at the player and log a line. Tabs and dialog buttons carry a UIGamePad, which submits
/// its button only while its UIGroupHandler has focus.
/// </summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public GameObject m_inventoryRoot;
    public InventoryGrid m_playerGrid;
    public RectTransform m_crafting;
    public Button m_tabCraft;
    public Button m_tabUpgrade;
    public RectTransform m_recipeListRoot;
    public SplitDialog m_splitDialog;
    public SkillsDialog m_skillsDialog;
    public EffectList m_openInventoryEffects = new EffectList();
    public EffectList m_closeInventoryEffects = new EffectList();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        m_openInventoryEffects = EffectList.Of("sfx_gui_inventory_open");
        m_closeInventoryEffects = EffectList.Of("sfx_gui_inventory_close");
        EffectList click = EffectList.Of("sfx_gui_button");
        m_inventoryRoot = ValheimUi.Make("root", transform);
        Transform prefabs = ValheimUi.Make("Prefabs", transform).transform;
        prefabs.gameObject.SetActive(false);

        // The player's grid; its slot element carries the tooltip the game's slots show.
        m_playerGrid = ValheimUi.Make<InventoryGrid>("PlayerGrid", m_inventoryRoot.transform);
        GameObject tooltip = ValheimUi.Make("InventoryTooltip", prefabs, typeof(Image));
        m_playerGrid.m_elementPrefab = ValheimUi.Make("InventoryElement", prefabs, typeof(Image), typeof(UITooltip));
        m_playerGrid.m_elementPrefab.GetComponent<UITooltip>().m_tooltipPrefab = tooltip;

        // Crafting: the tab bar, the level medal and the scrolling recipe list.
        m_crafting = (RectTransform)ValheimUi.Make("Crafting", m_inventoryRoot.transform).transform;
        Transform tabs = ValheimUi.Make("TabsButtons", m_crafting).transform;
        m_tabCraft = MakeTab("Craft", tabs, "$inventory_craftbutton", "JoyLTrigger", click);
        m_tabUpgrade = MakeTab("Upgrade", tabs, "$inventory_upgradebutton", "JoyRTrigger", click);
        Image level = ValheimUi.Make<Image>("Level", m_crafting);
        level.sprite = Sprite.Create(new Texture2D(32, 32), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
        level.sprite.name = "level_medal";
        ScrollRect recipes = ValheimUi.Make<ScrollRect>("RecipeList", m_crafting);
        ((RectTransform)recipes.transform).sizeDelta = new Vector2(330f, 600f);
        recipes.scrollSensitivity = 40f;
        m_recipeListRoot = (RectTransform)ValheimUi.Make("Recipes", recipes.transform).transform;
        recipes.content = m_recipeListRoot;

        m_splitDialog = SplitDialog.Create(transform);
        m_skillsDialog = SkillsDialog.Create(transform);
        m_inventoryRoot.SetActive(false);
    }

    private static Button MakeTab(string name, Transform parent, string label, string zinputKey, EffectList click)
    {
        Button tab = ValheimUi.Button(name, parent, label);
        ((RectTransform)tab.transform).sizeDelta = new Vector2(100f, 30f);
        tab.gameObject.AddComponent<ButtonSfx>().m_sfxPrefab = click.m_effectPrefabs[0].m_prefab;
        UIGamePad pad = tab.gameObject.AddComponent<UIGamePad>();
        pad.m_zinputKey = zinputKey;
        pad.m_hint = UIGamePad.MakeHint(tab.transform, zinputKey);
        Localization.instance.Localize(tab.transform);
        return tab;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_inventoryRoot.activeSelf;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show()
    {
        if (m_inventoryRoot.activeSelf) return;
        m_inventoryRoot.SetActive(true);
        if (Player.m_localPlayer != null) m_openInventoryEffects.Create(Player.m_localPlayer.transform.position, Quaternion.identity);
        // The weight line the game shows under the grid, with the most the player can carry.
        GameLog.Line("UI", "Inventory opened" + (Player.m_localPlayer != null ? $", max weight {Player.m_localPlayer.GetMaxCarryWeight():0}" : string.Empty));
    }

    public void Hide()
    {
        if (!m_inventoryRoot.activeSelf) return;
        m_inventoryRoot.SetActive(false);
        m_splitDialog.gameObject.SetActive(false);
        if (Player.m_localPlayer != null) m_closeInventoryEffects.Create(Player.m_localPlayer.transform.position, Quaternion.identity);
        GameLog.Line("UI", "Inventory closed");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        if (IsVisible())
        {
            if (ZInput.GetButtonDown("Inventory") || ZInput.GetButtonDown("JoyButtonB") || ZInput.GetKeyDown(KeyCode.Escape))
            {
                ZInput.ResetButtonStatus("Inventory");
                ZInput.ResetButtonStatus("JoyButtonB");
                Hide();
            }
        }
        else if ((ZInput.GetButtonDown("Inventory") || ZInput.GetButtonDown("JoyButtonY")) && player.TakeInput())
        {
            ZInput.ResetButtonStatus("Inventory");
            ZInput.ResetButtonStatus("JoyButtonY");
            Show();
        }
    }
}

public class InventoryGrid : MonoBehaviour
{
    public GameObject m_elementPrefab;
}

/// <summary>The "how many?" dialog: a slider from 1 to a limit, an item icon and name, OK and Cancel.</summary>
public class SplitDialog : MonoBehaviour
{
    public Slider m_splitSlider;
    public TMP_Text m_splitAmount;
    public TMP_Text m_splitItemName;
    public Image m_splitIcon;
    public Button m_okButton;
    public Button m_cancelButton;

    public event Action SplitAccepted;
    public event Action SplitCanceled;

    internal static SplitDialog Create(Transform parent)
    {
        var dialog = ValheimUi.Make("SplitInventoryDialog", parent, typeof(SplitDialog), typeof(UIGroupHandler)).GetComponent<SplitDialog>();
        dialog.GetComponent<UIGroupHandler>().m_groupPriority = 5;
        Transform root = dialog.transform;
        ValheimUi.Make("PanelNormalPosition", root);
        ValheimUi.Make("PanelTouchPosition", root);
        Transform bkg = ValheimUi.Make("win_bkg", root, typeof(Image)).transform;
        ValheimUi.Label("Text", bkg, "$inventory_splitstack");
        dialog.m_splitIcon = ValheimUi.Make<Image>("Icon", bkg);
        dialog.m_splitItemName = ValheimUi.Label("ItemName", bkg, string.Empty);
        dialog.m_splitAmount = ValheimUi.Label("Amount", bkg, string.Empty);
        dialog.m_splitSlider = ValheimUi.Make<Slider>("Slider", bkg);
        dialog.m_splitSlider.wholeNumbers = true;
        dialog.m_okButton = ValheimUi.Button("OkButton", bkg, "$menu_ok");
        dialog.m_cancelButton = ValheimUi.Button("CancelButton", bkg, "$menu_cancel");
        foreach (var (button, key) in new[] { (dialog.m_okButton, "JoyButtonA"), (dialog.m_cancelButton, "JoyButtonB") })
        {
            UIGamePad pad = button.gameObject.AddComponent<UIGamePad>();
            pad.m_zinputKey = key;
            pad.m_hint = UIGamePad.MakeHint(button.transform, key);
        }
        Localization.instance.Localize(root);
        dialog.Wire();
        dialog.gameObject.SetActive(false);
        return dialog;
    }

    private bool m_wired;

    // A copy of the dialog wires its own buttons when it first becomes active.
    private void Awake()
    {
        if (m_okButton != null) Wire();
    }

    private void Wire()
    {
        if (m_wired) return;
        m_wired = true;
        // Either button answers the dialog, which then hides.
        m_okButton.onClick.AddListener(() => { SplitAccepted?.Invoke(); SetActive(false); });
        m_cancelButton.onClick.AddListener(() => { SplitCanceled?.Invoke(); SetActive(false); });
        m_splitSlider.onValueChanged.AddListener(_ => UpdateAmount());
    }

    public float SliderValue
    {
        get => m_splitSlider.value;
        set
        {
            m_splitSlider.value = value;
            UpdateAmount();
        }
    }

    public void UpdateLimits(int max, bool resetValue)
    {
        m_splitSlider.minValue = 1f;
        m_splitSlider.maxValue = max;
        if (resetValue) m_splitSlider.value = Mathf.CeilToInt(max / 2f);
        UpdateAmount();
    }

    public void UpdateIcon(Sprite icon, string itemName)
    {
        m_splitIcon.sprite = icon;
        m_splitItemName.text = Localization.instance.Localize(itemName);
    }

    public void SetActive(bool active)
    {
        gameObject.SetActive(active);
        if (active) GameLog.Line("Dialog", $"{m_splitItemName.text}: {m_splitAmount.text} / {m_splitSlider.maxValue}");
    }

    private void UpdateAmount() => m_splitAmount.text = ((int)m_splitSlider.value).ToString();
}

public class SkillsDialog : MonoBehaviour
{
    internal static SkillsDialog Create(Transform parent)
    {
        SkillsDialog dialog = ValheimUi.Make<SkillsDialog>("SkillsDialog", parent);
        Button close = ValheimUi.Button("Closebutton", dialog.transform, "$skills_close");
        UIGamePad pad = close.gameObject.AddComponent<UIGamePad>();
        pad.m_zinputKey = "JoyButtonB";
        pad.m_hint = UIGamePad.MakeHint(close.transform, "JoyButtonB");
        Localization.instance.Localize(dialog.transform);
        dialog.gameObject.SetActive(false);
        return dialog;
    }
}

/// <summary>Holds the topic and text of the game's hover tooltip; nothing hovers in the host, so it is never shown.</summary>
public class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
    public string m_topic = string.Empty;
    public string m_text = string.Empty;

    public void Set(string topic, string text)
    {
        m_topic = topic;
        m_text = text;
    }
}

/// <summary>A hint badge that shows its gamepad part only while the gamepad is in use.</summary>
public class UIInputHint : MonoBehaviour
{
    public GameObject m_gamepadHint;

    private void Update()
    {
        bool show = ZInput.IsGamepadActive();
        if (m_gamepadHint != null && m_gamepadHint.activeSelf != show) m_gamepadHint.SetActive(show);
    }
}

/// <summary>A gamepad focus group: only the active group of the highest priority takes gamepad input.</summary>
public class UIGroupHandler : MonoBehaviour
{
    private static readonly List<UIGroupHandler> s_groups = new List<UIGroupHandler>();

    public int m_groupPriority;
    public GameObject m_defaultElement;
    [SerializeField] private bool m_active = true;

    private void OnEnable() => s_groups.Add(this);
    private void OnDisable() => s_groups.Remove(this);

    public void SetActive(bool active) => m_active = active;
    public bool IsActive() => m_active && isActiveAndEnabled;

    /// <summary>Active, and no other active group has a higher priority.</summary>
    public bool HasFocus() => IsActive() && !s_groups.Exists(g => g != this && g.IsActive() && g.m_groupPriority > m_groupPriority);

    // With the gamepad, the focused group keeps a selection inside it (its default element), the D-pad
    // follows the selectables' links and A submits the selected one.
    private void Update()
    {
        EventSystem events = EventSystem.current;
        if (events == null || !ZInput.IsGamepadActive() || !HasFocus()) return;
        GameObject selected = events.currentSelectedGameObject;
        if (selected == null || !selected.activeInHierarchy || !selected.transform.IsChildOf(transform))
        {
            if (m_defaultElement != null && m_defaultElement.activeInHierarchy) events.SetSelectedGameObject(m_defaultElement);
            return;
        }
        Navigation links = selected.GetComponent<Selectable>()?.navigation ?? default;
        Selectable next = ZInput.GetButtonDown("JoyDPadUp") ? links.selectOnUp : ZInput.GetButtonDown("JoyDPadDown") ? links.selectOnDown
            : ZInput.GetButtonDown("JoyDPadLeft") ? links.selectOnLeft : ZInput.GetButtonDown("JoyDPadRight") ? links.selectOnRight : null;
        if (next != null && next.gameObject.activeInHierarchy) events.SetSelectedGameObject(next.gameObject);
        else if (ZInput.GetButtonDown("JoyButtonA"))
        {
            ZInput.ResetButtonStatus("JoyButtonA");
            selected.GetComponent<ISubmitHandler>()?.OnSubmit(new BaseEventData(events));
        }
    }
}

/// <summary>Presses the Button it sits on when its gamepad button (or key) goes down, and shows its hint
/// while the gamepad is in use; both only while its group has the focus.</summary>
public class UIGamePad : MonoBehaviour
{
    public KeyCode m_keyCode = KeyCode.None;
    public string m_zinputKey = string.Empty;
    public GameObject m_hint;
    private Button m_button;

    internal static GameObject MakeHint(Transform parent, string zinputKey)
    {
        GameObject hint = ValheimUi.Make("gamepad_hint", parent, typeof(UIInputHint));
        string sprite = ZInput.s_gamepadSpriteMap.TryGetValue(zinputKey, out var sprites) ? sprites["xbox"] : zinputKey;
        TMP_Text text = ValheimUi.Label("Text", hint.transform, $"<sprite=\"xbox\" name=\"{sprite}\">");
        hint.GetComponent<UIInputHint>().m_gamepadHint = text.gameObject;
        hint.SetActive(false);
        return hint;
    }

    private void Awake() => m_button = GetComponent<Button>();

    private bool Usable()
    {
        UIGroupHandler group = GetComponentInParent<UIGroupHandler>();
        return (group == null || group.HasFocus()) && (m_button == null || m_button.IsInteractable());
    }

    private void Update()
    {
        bool usable = Usable();
        bool showHint = usable && ZInput.IsGamepadActive();
        if (m_hint != null && m_hint.activeSelf != showHint) m_hint.SetActive(showHint);
        if (!usable || m_button == null) return;
        bool pressed = (!string.IsNullOrEmpty(m_zinputKey) && ZInput.GetButtonDown(m_zinputKey))
            || (m_keyCode != KeyCode.None && ZInput.GetKeyDown(m_keyCode));
        if (!pressed) return;
        if (!string.IsNullOrEmpty(m_zinputKey)) ZInput.ResetButtonStatus(m_zinputKey);
        m_button.OnSubmit(null);
    }
}

/// <summary>Plays the click sound of the button it sits on.</summary>
public class ButtonSfx : MonoBehaviour
{
    public GameObject m_sfxPrefab;

    private void Awake()
    {
        Button button = GetComponent<Button>();
        if (button != null) button.onClick.AddListener(OnClick);
    }

    public void OnClick()
    {
        if (m_sfxPrefab == null) return;
        GameObject sfx = Instantiate(m_sfxPrefab);
        sfx.name = m_sfxPrefab.name;
        sfx.SetActive(true);
    }
}
