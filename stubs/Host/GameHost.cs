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
            for (int i = 0; i < count; i++) EngineLoop.RunFrame(FrameSeconds);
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
                    ZInput.PressButton(rest);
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
                case ":save":
                    ZNet.instance?.Save();
                    Game.instance?.SavePlayerProfile(false);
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
                var handler = go.GetComponent<IPointerClickHandler>();
                if (handler == null) continue;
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
            var selectable = go.GetComponent<Selectable>();
            if (selectable is Button) parts.Add(selectable.IsInteractable() ? "[button]" : "[button, disabled]");
            if (selectable is Toggle toggle) parts.Add(toggle.isOn ? "[x]" : "[ ]");
            if (selectable is InputField field) parts.Add($"[input \"{field.text}\"{(field.isFocused ? ", focused" : "")}]");
            if (selectable is Slider slider) parts.Add($"[slider {slider.value}]");
            if (go.GetComponent<Canvas>() != null || go.GetComponent<ScrollRect>() != null) parts.Add(string.Empty);
            return parts.Count == 0 ? null : go.name + " " + string.Join(" ", parts).Trim();
        }

        private static string Colour(Color c) => c == Color.white ? string.Empty : " #" + ColorUtility.ToHtmlStringRGB(c);
    }
}
