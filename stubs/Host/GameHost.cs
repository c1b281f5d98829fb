// The game's and BepInEx's part, played in a console: creates the game objects, loads the plug-in as
// BepInEx would, starts a listen server with the local player, runs frames and turns input lines into
// what a player does. Tests drive the same class.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using M2Core.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Host
{
    public sealed class GameHost
    {
        public const float FrameSeconds = 0.05f;
        public const int StartingCoins = 1000;

        public string Dir { get; }
        public string Name { get; }
        public Player Player { get; private set; }

        public GameHost(string dir, string name)
        {
            Dir = dir;
            Name = name;
        }

        /// <summary>The world, the game's UI, the plug-in, the listen server and the local player.</summary>
        public GameHost Start()
        {
            Directory.CreateDirectory(Dir);
            Utils.SetSaveDataPath(Dir);
            Paths.SetGameRoot(Dir);
            Splatform.PlatformManager.DistributionPlatform =
                new Splatform.DistributionPlatform(new Splatform.Platform("Steam"), "7656119" + Math.Abs(Name.GetStableHashCode()));

            bool newCharacter = !File.Exists(Path.Combine(Dir, "characters", Name + ".fch"));
            Game.SetProfile(Name);
            var game = new GameObject("_GameMain");
            game.AddComponent<ObjectDB>();
            game.AddComponent<Game>();
            new GameObject("EventSystem").AddComponent<EventSystem>();

            // BepInEx loads plug-ins before the world's UI wakes, so the Awake patches see it.
            new GameObject("BepInEx_Manager").AddComponent<SocialSystem.Plugin>();

            var gui = new GameObject("_GameMain_GUI", typeof(RectTransform), typeof(Canvas));
            foreach (Type type in new[] { typeof(Hud), typeof(EnemyHud), typeof(Minimap), typeof(InventoryGui), typeof(Chat),
                         typeof(global::Console), typeof(MessageHud), typeof(UnifiedPopup), typeof(TextInput), typeof(Menu) })
            {
                var go = new GameObject(type.Name, typeof(RectTransform));
                go.transform.SetParent(gui.transform, false);
                go.AddComponent(type);
            }
            new GameObject("GameCamera").AddComponent<GameCamera>();

            ZNet.SetServer(true, false, World.GetCreateWorld(Name + "World"));
            new GameObject("ZNet").AddComponent<ZNet>();
            Player = Game.instance.SpawnPlayer(Vector3.zero);
            if (newCharacter)
            {
                Player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coins"), StartingCoins);
            }
            Frames(3);
            return this;
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                SyncTestCharacters();
                EngineLoop.RunFrame(FrameSeconds);
            }
        }

        private readonly Dictionary<string, Player> _testBodies = new Dictionary<string, Player>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The game puts a body into the world for every connected player; the plug-in's test characters get theirs
        /// the same way, on their circle around the local player, and lose it when they go offline.
        /// </summary>
        private void SyncTestCharacters()
        {
            if (Player == null || Game.instance == null) return;
            var online = SocialSystem.Testing.VirtualCharacters.All.Where(c => c.IsOnline).ToDictionary(c => c.Character.Name);
            foreach (string name in _testBodies.Keys.Where(n => !online.ContainsKey(n)).ToList())
            {
                UnityEngine.Object.Destroy(_testBodies[name].gameObject);
                _testBodies.Remove(name);
            }
            foreach (var c in online.Values.Where(c => !_testBodies.ContainsKey(c.Character.Name)))
            {
                float angle = c.MapSlot % 8 * 45f * Mathf.Deg2Rad;
                Vector3 at = Player.transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 6f;
                _testBodies[c.Character.Name] = Game.instance.SpawnRemotePlayer(c.SessionId, c.Character.PlayerId, c.Character.Name, at, true);
            }
        }

        public void Wait(float seconds) => Frames(Math.Max(1, (int)Math.Ceiling(seconds / FrameSeconds)));

        /// <summary>Runs one input line; false after :quit.</summary>
        public bool Execute(string line)
        {
            line = line.Trim();
            if (line.Length == 0) return true;
            if (!line.StartsWith(":"))
            {
                Chat.instance.SendInput(line);
                Frames(4);
                return true;
            }

            int space = line.IndexOf(' ');
            string verb = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? string.Empty : line.Substring(space + 1).Trim();
            switch (verb)
            {
                case ":console":
                    global::Console.instance.SendInput(rest);
                    break;
                case ":key":
                    if (!Enum.TryParse(rest, true, out KeyCode key)) { Say($"unknown key {rest}"); return true; }
                    Input.SimulateKeyDown(key);
                    break;
                case ":button":
                    foreach (string button in rest.Split('+')) ZInput.PressButton(button.Trim());
                    break;
                case ":click":
                    Click(rest);
                    break;
                case ":type":
                    Type(rest);
                    break;
                case ":screen":
                    System.Console.Write(Screen());
                    return true;
                case ":wait":
                    Wait(float.TryParse(rest, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float s) ? s : 1f);
                    return true;
                case ":hit":
                    Player.Damage(float.TryParse(rest, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float hp) ? hp : 1f, null);
                    break;
                case ":save":
                    ZNet.instance?.Save();
                    Game.instance?.SavePlayerProfile(false);
                    break;
                case ":config":
                    SetConfig(rest);
                    break;
                case ":language":
                    // The game's settings menu: choosing a language raises the change for everyone listening.
                    Localization.instance.SetLanguage(rest);
                    break;
                case ":as":
                    AdminAs(rest);
                    break;
                case ":zdo":
                    // "<key>": what another mod reads off the local player's object data.
                    ZDO zdo = Player != null ? Player.m_nview.GetZDO() : null;
                    Say(zdo == null ? "no player" : zdo.GetInt(rest.GetStableHashCode(), out int value) ? $"{rest} = {value}" : $"{rest} is not set");
                    return true;
                case ":mapvisible":
                    // "<test character> on|off": that player's choice to show their position on the map.
                    string[] words = rest.Split(' ');
                    if (words.Length == 2 && _testBodies.TryGetValue(words[0], out Player body)) ZNet.instance.SetRemotePlayer(body, words[1] == "on");
                    else Say($"usage: :mapvisible <test character> on|off");
                    break;
                case ":quit":
                    Quit();
                    return false;
                default:
                    Say($"unknown input {verb}");
                    return true;
            }
            Frames(4);
            return true;
        }

        public void Quit()
        {
            Game.instance?.Shutdown();
            Frames(2);
        }

        private static void Say(string text) => System.Console.WriteLine("[Host] " + text);

        /// <summary>"Section/Key = value": changes one of the plug-in's settings while it runs, as a config manager would.</summary>
        private static void SetConfig(string line)
        {
            int slash = line.IndexOf('/'), eq = line.IndexOf('=');
            var config = BepInEx.Bootstrap.Chainloader.PluginInfos[SocialSystem.Plugin.PluginGuid].Instance.Config;
            var key = slash > 0 && eq > slash
                ? new BepInEx.Configuration.ConfigDefinition(line.Substring(0, slash).Trim(), line.Substring(slash + 1, eq - slash - 1).Trim())
                : null;
            if (key == null || !config.ContainsKey(key)) { Say($"no setting \"{line}\""); return; }
            config[key].SetSerializedValue(line.Substring(eq + 1));
            Say($"{key.Section}/{key.Key} = {config[key].GetSerializedValue()}");
        }

        /// <summary>"&lt;test character&gt; socialsystem_guild &lt;sub&gt; [args]": that player (never an admin) sends the admin request.</summary>
        private static void AdminAs(string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 3 || words[1] != "socialsystem_guild" || !SocialSystem.Testing.VirtualCharacters.TryGet(words[0], out var character)
                || !Enum.TryParse(words[2], true, out SocialSystem.Networking.GuildAdminAction action)) { Say("usage: :as <test character> socialsystem_guild <sub> [args]"); return; }
            SocialSystem.Testing.VirtualCharacters.Send(character, SocialSystem.Networking.ClientOp.GuildAdmin, pkg =>
            {
                pkg.Write((int)action);
                pkg.Write(words.Length - 3);
                foreach (string arg in words.Skip(3)) pkg.Write(arg);
            });
        }

        private static IEnumerable<GameObject> Active() =>
            EngineLoop.Roots().SelectMany(root => root.GetComponentsInChildren<Transform>(false)).Select(t => t.gameObject);

        private static string Label(GameObject go)
        {
            var text = go.GetComponentInChildren<Text>(false);
            if (text != null && text.text.Length > 0) return text.text;
            var tmp = go.GetComponentInChildren<TMP_Text>(false);
            return tmp != null ? tmp.text : string.Empty;
        }

        private static bool Matches(GameObject go, string what) =>
            string.Equals(go.name, what, StringComparison.OrdinalIgnoreCase)
            || string.Equals(Label(go).Trim(), what, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Presses a button, toggle or context-menu item by label or name; "right NAME" right-clicks and
        /// "double NAME" double-clicks a row.
        /// </summary>
        private static void Click(string what)
        {
            var button = PointerEventData.InputButton.Left;
            int count = 1;
            if (what.StartsWith("right ")) { button = PointerEventData.InputButton.Right; what = what.Substring(6); }
            else if (what.StartsWith("double ")) { count = 2; what = what.Substring(7); }

            if (count == 1 && button == PointerEventData.InputButton.Left && UiContextMenu.Choose(what)) return;
            var candidates = Active().Where(go => Matches(go, what)).ToList();
            foreach (var go in candidates)
            {
                var selectable = go.GetComponent<Selectable>();
                if (selectable is Button or Toggle && !selectable.IsInteractable()) continue;
                // A row's name label passes the click on to the row that holds it.
                var handler = go.GetComponent<IPointerClickHandler>() ?? (selectable == null ? go.GetComponentInParent<IPointerClickHandler>() : null);
                if (handler == null) continue;
                // The click goes straight to the handler, without the EventSystem's raycast. An
                // overlay covering the object therefore does not stop it, and the event data
                // carries no position or pressed object, unlike a real uGUI click.
                var data = new PointerEventData(EventSystem.current) { button = button, clickCount = count };
                handler.OnPointerClick(data);
                return;
            }
            Say(candidates.Count > 0 ? $"\"{what}\" cannot be pressed now" : $"nothing named \"{what}\" is showing");
        }

        /// <summary>Fills the focused (or only visible) input field and submits it with Return.</summary>
        private static void Type(string text)
        {
            var fields = Active().Select(go => go.GetComponent<InputField>()).Where(f => f != null && f.IsInteractable()).ToList();
            var field = fields.FirstOrDefault(f => f.isFocused) ?? (fields.Count == 1 ? fields[0] : fields.LastOrDefault());
            if (field == null) { Say("no input field is showing"); return; }
            field.ActivateInputField();
            field.text = text;
            Input.SimulateKeyDown(KeyCode.Return);
        }

        /// <summary>The open UI as an indented tree of active objects with their texts.</summary>
        public static string Screen()
        {
            var sb = new StringBuilder();
            foreach (var root in EngineLoop.Roots())
            {
                if (root.activeSelf && root.GetComponent<RectTransform>() != null) Describe(root.transform, 0, sb);
            }
            return sb.ToString();
        }

        private static void Describe(Transform t, int depth, StringBuilder sb)
        {
            if (!t.gameObject.activeSelf) return;
            // Objects that show nothing are left out; their children move up a step.
            string line = Line(t.gameObject);
            if (line != null) sb.Append(' ', depth * 2).AppendLine(line);
            for (int i = 0; i < t.childCount; i++) Describe(t.GetChild(i), line != null ? depth + 1 : depth, sb);
        }

        private static string Line(GameObject go)
        {
            var parts = new List<string>();
            var text = go.GetComponent<Text>();
            var tmp = go.GetComponent<TMP_Text>();
            string shown = text != null && text.enabled ? text.text : tmp != null && tmp.enabled ? tmp.text : null;
            if (!string.IsNullOrEmpty(shown)) parts.Add($"\"{shown.Replace("\n", "\\n")}\"" + Colour(text != null ? text.color : tmp.color));
            var image = go.GetComponent<Image>();
            if (image != null && image.enabled && image.color != Color.white && image.color.a > 0f && shown == null) parts.Add("image" + Colour(image.color));
            // An untinted picture (a portrait, an icon) is named by its sprite.
            else if (image != null && image.enabled && image.color == Color.white && image.sprite != null && shown == null)
                parts.Add("image " + (image.sprite.name.Length > 0 ? image.sprite.name : image.sprite.texture?.name));
            var selectable = go.GetComponent<Selectable>();
            if (selectable is Button) parts.Add(selectable.IsInteractable() ? "[button]" : "[button, disabled]");
            if (selectable is Toggle toggle) parts.Add(toggle.isOn ? "[x]" : "[ ]");
            if (selectable is InputField field) parts.Add($"[input \"{field.text}\"{(field.isFocused ? ", focused" : "")}]");
            if (selectable is Slider slider) parts.Add($"[slider {slider.value}]");
            if (go.GetComponent<Canvas>() != null || go.GetComponent<ScrollRect>() != null) parts.Add(string.Empty);
            // A panel straight on a canvas (a window) tells where it stands.
            if (parts.Count > 0 && go.transform.parent?.GetComponent<Canvas>() != null && go.transform is RectTransform rect)
                parts.Add($"at ({rect.anchoredPosition.x:0}, {rect.anchoredPosition.y:0})");
            return parts.Count == 0 ? null : go.name + " " + string.Join(" ", parts).Trim();
        }

        private static string Colour(Color c) => c == Color.white ? string.Empty : " #" + ColorUtility.ToHtmlStringRGB(c);
    }
}
