/*
 * Shows a guild name, and for some guilds a crown, above players' name plates. AddToTemplate adds
 * an empty tag with a hidden crown to the player HUD template. OnHudCreated finds that tag in each
 * new HUD through the reflected m_gui field, records it per Player and fills it. All recorded tags
 * are re-applied when the directory version changes or a related config toggle fires, and entries
 * whose player or text was destroyed are pruned first. Register hooks those events; Clear drops
 * every entry and resets the version.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using SocialSystem.Client;
using SocialSystem.Core.Guilds;
using SocialSystem.Localization;
using UnityEngine;
using UnityEngine.UI;

namespace SocialSystem.UI
{
    // Название гильдии над головой игрока: цвет по вкладу гильдии и корона там, где её носят.
    // Данные — снапшот справочника клиента: теги перечитываются, когда меняется DirectoryVersion.
    internal static class GuildNameTags
    {
        private const string TagName = "SocialSystem_GuildName";
        private const string CrownName = "Crown";
        private const float SizeFactor = 0.8f;
        private const float CrownGap = 4f;
        private const float CrownScale = 1.25f;

        /// <summary>
        /// Keyed by Player. Each Tag holds the cloned text and crown from that player's HUD.
        /// </summary>
        private static readonly Dictionary<Player, Tag> _tags = new Dictionary<Player, Tag>();
        /// <summary>
        /// A reusable scratch list, so pruning never removes from the dictionary while iterating
        /// it.
        /// </summary>
        private static readonly List<Player> _gone = new List<Player>();
        /// <summary>
        /// The last directory version applied; Clear resets it to -1.
        /// </summary>
        private static int _shownVersion = -1;

        /// <summary>
        /// Looked up once from the runtime type of the first hudData and reused for later calls.
        /// </summary>
        private static FieldInfo _guiField;

        public static void Register()
        {
            SocialClient.Instance.Changed += OnClientChanged;
            SocialConfig.ShowGuildNamesChanged += RefreshAll;
            SocialConfig.GuildLevelsChanged += RefreshAll;
            SocialConfig.GuildsEnabledChanged += RefreshAll;
        }

        // Тег — клон текста имени в шаблоне HUD игрока: меньше и выше имени.
        public static void AddToTemplate(GameObject playerHud)
        {
            TMPro.TMP_Text sourceText = playerHud != null
                ? playerHud.transform.Find("Name")?.GetComponent<TMPro.TMP_Text>() : null;
            // Skips when the HUD has no Name text or already has a tag, so repeated calls add only
            // one tag.
            if (sourceText == null || sourceText.transform.parent.Find(TagName) != null) return;

            GameObject tag = UnityEngine.Object.Instantiate(sourceText.gameObject, sourceText.transform.parent, false);
            tag.name = TagName;
            TMPro.TMP_Text text = tag.GetComponent<TMPro.TMP_Text>();
            text.text = string.Empty;
            text.enableAutoSizing = false;
            // Example: a 20-point name gives a 16-point tag, raised by 20 units.
            text.fontSize = sourceText.fontSize * SizeFactor;
            RectTransform rect = (RectTransform)tag.transform;
            rect.anchoredPosition += new Vector2(0f, sourceText.fontSize);

            // Корона — маленькая картинка рядом с названием.
            GameObject crown = new GameObject(CrownName, typeof(RectTransform), typeof(Image));
            crown.transform.SetParent(tag.transform, false);
            Image image = crown.GetComponent<Image>();
            image.sprite = SocialIcons.GuildCrown;
            image.color = Color.white;
            image.raycastTarget = false;
            RectTransform crownRect = (RectTransform)crown.transform;
            // Anchoring at the tag's pivot makes the crown's anchoredPosition measured from the
            // same point as the text's local bounds used in Apply.
            crownRect.anchorMin = crownRect.anchorMax = rect.pivot;
            crownRect.pivot = new Vector2(0.5f, 0.5f);
            // The crown is a square 1.25 times the tag's font size, so 20 units for a 16-point
            // tag.
            crownRect.sizeDelta = new Vector2(text.fontSize * CrownScale, text.fontSize * CrownScale);
            crown.SetActive(false);
        }

        public static void OnHudCreated(Player player, object hudData)
        {
            if (player == null || hudData == null) return;
            if (_guiField == null) _guiField = AccessTools.Field(hudData.GetType(), "m_gui");
            GameObject gui = _guiField?.GetValue(hudData) as GameObject;
            Transform tag = gui != null ? gui.transform.Find(TagName) : null;
            if (tag == null) return;

            TMPro.TMP_Text text = tag.GetComponent<TMPro.TMP_Text>();
            Tag entry = new Tag(player, text, tag.Find(CrownName)?.GetComponent<Image>());
            // Pruning also runs here, because HUDs are destroyed without any notification.
            ForgetDestroyed();
            // Replaces any earlier entry for the same player.
            _tags[player] = entry;
            Apply(entry);
        }

        public static void Clear()
        {
            _tags.Clear();
            _shownVersion = -1;
        }

        private static void OnClientChanged()
        {
            int version = SocialClient.Instance.Guild.DirectoryVersion;
            // Client changes that leave the directory version the same are ignored.
            if (version == _shownVersion) return;
            _shownVersion = version;
            RefreshAll();
        }

        private static void RefreshAll()
        {
            ForgetDestroyed();
            foreach (Tag entry in _tags.Values) Apply(entry);
        }

        // HUD игрока уничтожается без события — уничтоженные записи чистятся лениво.
        private static void ForgetDestroyed()
        {
            _gone.Clear();
            foreach (KeyValuePair<Player, Tag> pair in _tags)
                if (pair.Key == null || pair.Value.Text == null) _gone.Add(pair.Key);
            foreach (Player player in _gone) _tags.Remove(player);
        }

        private static void Apply(Tag tag)
        {
            GuildClient guild = SocialClient.Instance.Guild;
            string guildText = string.Empty;
            bool crown = false;
            GuildDirectoryEntry membership;
            GuildDirectoryGuild info;
            // Falls back to empty text and no crown when names are off, guilds are unavailable, or
            // the player or guild is missing from the directory. In that case the colour keeps its
            // last value.
            if (SocialConfig.ShowGuildNames && guild.Available
                && guild.TryGetGuildOf(tag.Player.GetPlayerID(), out membership) && guild.TryGetGuildInfo(membership.GuildId, out info))
            {
                guildText = GuildDisplay.UserText(info.Name);
                tag.Text.color = GuildDisplay.NameColor(info.TotalContributed);
                crown = guild.WearsCrown(info.Id);
            }
            tag.Text.text = guildText;
            if (tag.Crown == null) return;
            tag.Crown.gameObject.SetActive(crown);
            if (crown)
            {
                // Границы текста известны только после обновления меша.
                tag.Text.ForceMeshUpdate();
                Bounds bounds = tag.Text.textBounds;
                float width = tag.Crown.rectTransform.sizeDelta.x;
                // Example: text ending at x 50 with a 20-wide crown puts the crown's centre at 50
                // + 4 + 10 = 64, level with the middle of the text.
                tag.Crown.rectTransform.anchoredPosition =
                    new Vector2(bounds.max.x + CrownGap + width / 2f, bounds.center.y);
            }
        }

        private sealed class Tag
        {
            public Tag(Player player, TMPro.TMP_Text text, Image crown)
            {
                Player = player;
                Text = text;
                Crown = crown;
            }

            public Player Player { get; }
            public TMPro.TMP_Text Text { get; }
            public Image Crown { get; }
        }
    }
}
