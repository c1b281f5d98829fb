// Stand-in for Valheim's text consoles: Terminal (the command registry, the devcommands cheat switch,
// an input line and a scroll-back buffer), Chat (the chat box: "/command" runs a command, other text
// is said aloud) and Console (the F5 console), plus Menu (the pause menu's visibility). Every line
// they show is also printed to stdout.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public class ConsoleEventArgs
    {
        /// <summary>The words of the line; Args[0] is the command itself.</summary>
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        public bool IsSecret;
        private readonly ConsoleEvent m_action;
        private readonly ConsoleOptionsFetcher m_tabOptionsFetcher;

        /// <summary>Creating a command registers it under its name (a later one of the same name replaces it).</summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false,
            bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false,
            ConsoleOptionsFetcher optionsFetcher = null)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            m_action = action;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            IsSecret = isSecret;
            m_tabOptionsFetcher = optionsFetcher;
            commands[Command] = this;
        }

        /// <summary>Why the command may not run here, or null when it may.</summary>
        public string Refusal()
        {
            if (IsCheat && !m_cheat) return "Cheats are off; enable them with devcommands";
            if (OnlyServer && (ZNet.instance == null || !ZNet.instance.IsServer())) return "Only the server can run this";
            return null;
        }

        public void RunAction(ConsoleEventArgs args) => m_action?.Invoke(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    /// <summary>devcommands: whether cheat commands may run.</summary>
    public static bool m_cheat;

    public InputField m_input;
    public RectTransform m_chatWindow;
    public Text m_output;
    public int m_maxVisibleBufferLength = 30;
    protected readonly List<string> m_chatBuffer = new List<string>();

    static Terminal()
    {
        new ConsoleCommand("help", "Shows the commands", args =>
        {
            foreach (var c in commands.Values.Where(c => !c.IsSecret).OrderBy(c => c.Command))
                args.Context.AddString(c.Command + " - " + c.Description);
        });
        new ConsoleCommand("devcommands", "Toggles cheats", args =>
        {
            // On a server only its host (or an admin, for a client) may switch cheats on.
            bool allowed = ZNet.instance == null || ZNet.instance.IsServer()
                || ZNet.instance.IsAdmin(Splatform.PlatformManager.DistributionPlatform?.LocalUser?.PlatformUserID.ToString() ?? string.Empty);
            if (!allowed)
            {
                args.Context.AddString("Only an admin can enable devcommands on this server");
                return;
            }
            m_cheat = !m_cheat;
            args.Context.AddString("Dev commands: " + m_cheat);
        });
    }

    protected virtual void Awake()
    {
        m_chatWindow = ValheimUi.Make(GetType().Name + "Window", transform, typeof(Image)).GetComponent<RectTransform>();
        m_output = ValheimUi.Make("Output", m_chatWindow, typeof(Text)).GetComponent<Text>();
        m_input = ValheimUi.Make("Input", m_chatWindow, typeof(InputField)).GetComponent<InputField>();
        m_input.onSubmit.AddListener(OnSubmit);
    }

    private void OnSubmit(string text)
    {
        m_input.text = string.Empty;
        InputText(text);
    }

    /// <summary>Types a line into the input and presses enter, as a player would.</summary>
    public void SendInput(string text)
    {
        bool shown = m_chatWindow.gameObject.activeSelf;
        m_chatWindow.gameObject.SetActive(true);
        m_input.ActivateInputField();
        m_input.text = text;
        m_input.onSubmit.Invoke(m_input.text);
        m_input.DeactivateInputField();
        if (!shown) m_chatWindow.gameObject.SetActive(false);
    }

    /// <summary>Handles one entered line.</summary>
    protected virtual void InputText(string text) => TryRunCommand(text);

    public void TryRunCommand(string text, bool silentFail = false)
    {
        var args = new ConsoleEventArgs(text.Trim(), this);
        if (args.Length == 0) return;
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out var command))
        {
            if (!silentFail) AddString("Unknown command: " + args[0]);
            return;
        }
        string refusal = command.Refusal();
        if (refusal != null)
        {
            AddString(refusal);
            return;
        }
        command.RunAction(args);
    }

    /// <summary>Adds a line to the output (and prints it).</summary>
    public virtual void AddString(string text)
    {
        m_chatBuffer.Add(text);
        while (m_chatBuffer.Count > m_maxVisibleBufferLength) m_chatBuffer.RemoveAt(0);
        if (m_output != null) m_output.text = string.Join("\n", m_chatBuffer);
        GameLog.Line(GetType().Name, text);
    }
}

public class Chat : Terminal
{
    public static Chat instance;

    /// <summary>Seconds since the chat was last shown; it fades out after m_hideDelay.</summary>
    public float m_hideTimer = 9999f;
    public float m_hideDelay = 10f;
    private int m_sentFrame = -1;

    protected override void Awake()
    {
        instance = this;
        base.Awake();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool HasFocus() => m_input != null && m_input.isFocused;

    private void Update()
    {
        m_hideTimer += Time.deltaTime;
        if (HasFocus()) m_hideTimer = 0f;
        bool show = m_hideTimer < m_hideDelay;
        if (m_chatWindow.gameObject.activeSelf != show) m_chatWindow.gameObject.SetActive(show);
    }

    // After every Update, so the enter press that opens the chat box does not also submit it (nor the
    // press that sent a line open it again). An M2Core input block (a mod's field typing) keeps the press.
    private void LateUpdate()
    {
        if (HasFocus() || m_sentFrame == Time.frameCount || !ZInput.GetButtonDown("Chat") || Player.m_localPlayer == null
            || Console.IsVisible() || M2Core.UI.UiInputBlock.IsBlocked) return;
        ZInput.ResetButtonStatus("Chat");
        m_hideTimer = 0f;
        m_chatWindow.gameObject.SetActive(true);
        m_input.ActivateInputField();
    }

    protected override void InputText(string text)
    {
        m_sentFrame = Time.frameCount;
        m_hideTimer = 0f;
        if (text.StartsWith("/"))
        {
            TryRunCommand(text.Substring(1));
            return;
        }
        if (text.Trim().Length == 0) return;
        string name = Game.instance != null ? Game.instance.GetPlayerProfile().GetName() : "?";
        AddString($"{name}: {text}");
    }

    public override void AddString(string text)
    {
        base.AddString(text);
        m_hideTimer = 0f;
    }
}

public class Console : Terminal
{
    private static Console m_instance;
    public static Console instance => m_instance;

    protected override void Awake()
    {
        m_instance = this;
        base.Awake();
        m_chatWindow.gameObject.SetActive(false);
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public static bool IsVisible() => m_instance != null && m_instance.m_chatWindow.gameObject.activeInHierarchy;

    public void SetVisible(bool visible)
    {
        m_chatWindow.gameObject.SetActive(visible);
        if (visible) m_input.ActivateInputField();
    }

    private void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.F5)) SetVisible(!IsVisible());
    }

    protected override void InputText(string text)
    {
        AddString("> " + text);
        TryRunCommand(text);
    }

    public void Print(string text) => AddString(text);
}

/// <summary>The pause menu; only its visibility matters here.</summary>
public class Menu : MonoBehaviour
{
    public static Menu instance;
    public GameObject m_root;

    private void Awake()
    {
        instance = this;
        m_root = ValheimUi.Make("MenuRoot", transform);
        m_root.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_root != null && instance.m_root.activeSelf;
    public void Show() => m_root.SetActive(true);
    public void Hide() => m_root.SetActive(false);

    private void Update()
    {
        bool otherGui = TextInput.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen() || Console.IsVisible()
            || (Chat.instance != null && Chat.instance.HasFocus());
        if (ZInput.GetKeyDown(KeyCode.Escape) && !otherGui)
        {
            if (IsVisible()) Hide();
            else Show();
        }
    }
}
