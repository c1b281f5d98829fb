using System.Collections.Generic;
using SocialSystem.Client;
using SocialSystem.Core;
using UnityEngine;
using UnityEngine.UI;

namespace SocialSystem.UI
{
    // The vanilla nameplates and map pins recoloured: a party member's name in a
    // highlight colour instead. Applied every update, since both the setting and
    // the roster can change between two updates, which is the reason for nothing
    // being cached.
    internal static class PartyHighlight
    {
        public static readonly Color PartyColor = new Color(0.62f, 0.71f, 1f); // the roster's blue

        private static readonly Color VanillaPinColor = Color.white;
        /// <summary>
        /// Read once and never reset, so a fallback of white sticks for the whole session.
        /// </summary>
        private static Color? _vanillaNameColor;

        // Colours are written only when they change.
        public static void ApplyToEnemyHud(EnemyHud hud)
        {
            PartySnapshot party = SocialClient.Instance.Party;
            bool highlight = SocialConfig.HighlightPartyMembers && party.IsInParty;

            foreach (EnemyHud.HudData data in hud.m_huds.Values)
            {
                // Only players with a name text are coloured; other characters keep their colour.
                if (data.m_name == null || !(data.m_character is Player player))
                {
                    continue;
                }

                Color color = highlight && party.Contains(player.GetPlayerID())
                    ? PartyColor
                    : VanillaNameColor(hud);

                if (data.m_name.color != color)
                {
                    data.m_name.color = color;
                }
            }
        }

        public static void ApplyToMinimap(Minimap map)
        {
            List<Minimap.PinData> pins = map.m_playerPins;
            List<ZNet.PlayerInfo> infos = map.m_tempPlayerInfo;

            // The pins and the player infos are matched by index; when they do not
            // agree, nothing is coloured.
            if (pins.Count != infos.Count)
            {
                return;
            }

            PartySnapshot party = SocialClient.Instance.Party;
            bool highlight = SocialConfig.HighlightPartyMembers && party.IsInParty;

            for (int i = 0; i < pins.Count; i++)
            {
                Minimap.PinData pin = pins[i];
                if (pin.m_iconElement == null)
                {
                    continue;
                }

                Color color = highlight && IsPartyMember(party, infos[i])
                    ? PartyColor
                    : VanillaPinColor;

                if (pin.m_iconElement.color != color)
                {
                    pin.m_iconElement.color = color;
                }

                if (pin.m_NamePinData?.PinNameText != null && pin.m_NamePinData.PinNameText.color != color)
                {
                    pin.m_NamePinData.PinNameText.color = color;
                }
            }
        }

        private static bool IsPartyMember(PartySnapshot party, ZNet.PlayerInfo info)
        {
            // The local session id, skipped so the player's own pin is never coloured.
            long sessionId = ZNet.GetUID();
            foreach (PartyMemberInfo member in party.Members)
            {
                if (member.SessionId == sessionId)
                {
                    continue; // the local player
                }

                // Without a character id the match is by exact name; otherwise the id's user ID is
                // compared with the member's session id.
                bool isThem = info.m_characterID.IsNone()
                    ? string.Equals(info.m_name, member.Character.Name)
                    : info.m_characterID.UserID == member.SessionId;

                if (isThem)
                {
                    return true;
                }
            }

            return false;
        }

        // The vanilla player name colour, read once from the HUD's player template.
        private static Color VanillaNameColor(EnemyHud hud)
        {
            if (_vanillaNameColor.HasValue)
            {
                return _vanillaNameColor.Value;
            }

            TMPro.TextMeshProUGUI source = hud.m_baseHudPlayer != null
                ? hud.m_baseHudPlayer.transform.Find("Name")?.GetComponent<TMPro.TextMeshProUGUI>()
                : null;

            _vanillaNameColor = source != null ? source.color : Color.white;
            return _vanillaNameColor.Value;
        }
    }
}
