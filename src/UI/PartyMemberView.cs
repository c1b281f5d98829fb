// PartyMemberView.cs - one party member row: avatar, name, level, health bar (or reservation
//                      countdown), ready indicator and the leader crown.
using SocialSystem.Client;
using SocialSystem.Core;
using UnityEngine;
using UnityEngine.UI;

namespace SocialSystem.UI
{
    /// <summary>
    /// Row of the party window - avatar with number, name, health bar (or reservation), ready
    /// indicator and the leader crown.
    /// </summary>
    internal sealed class PartyMemberView
    {
        /// <summary>
        /// Public row height; the window lays rows out with it. The constants below fix the
        /// columns: the avatar spans 8 to 40 (x 8, size 32), text starts at 48, and the 170-wide
        /// bar ends at 218, before the ready indicator at 228.
        /// </summary>
        public const float Height = 46f;
        private const float AvatarSize = 32f;
        private const float TextLeft = 48f;
        private const float CrownSize = 14f;
        private const float BarWidth = 170f;
        private const float BarHeight = 14f;
        private const float ReadySize = 18f;
        /// <summary>
        /// Right end of the name column: 48 + 116 = 164. It is also the x the level text is placed
        /// at. Bind keeps the name's x plus width at this value.
        /// </summary>
        private const float NameRight = 164f;

        /// <summary>Inactive name text (Valheim grey #999999) for a disconnected member's real name.</summary>
        private static readonly Color InactiveNameColor = new Color(0.6f, 0.6f, 0.6f);

        /// <summary>Thin dark outline behind bright text so it stays legible over bright avatars.</summary>
        private static readonly Color TextOutlineColor = new Color(0f, 0f, 0f, 0.85f);

        /// <summary>Narrower than the content area to leave a margin before the ready indicator.</summary>
        public const float Width = 256f;
        /// <summary>
        /// Widgets made once in Create. Bind and Tick only change their text, colour, position or
        /// visibility.
        /// </summary>
        private readonly AvatarView _avatar;
        private readonly Image _crown;
        private readonly Text _name;
        private readonly Text _level;
        private readonly HealthBar _health;
        private readonly Text _reservation;
        private readonly Text _reservationTime;
        private readonly ReadyIndicator _ready;
        /// <summary>
        /// Member this row shows. It is 0 until the first Bind, and Tick looks up presence with it.
        /// </summary>
        private long _playerId;
        private string _characterName;
        /// <summary>
        /// Compared against Time.unscaledTime in UpdateReservation, so it is a time on that clock,
        /// in seconds.
        /// </summary>
        private float _reservedUntil;
        /// <summary>
        /// The four _avatar fields hold the values last passed to _avatar.Set. Tick calls Set again
        /// only when one of them differs from the current presence.
        /// </summary>
        private string _avatarName;
        private PresenceStatus _avatarStatus;
        private int _avatarPrestige = PresenceInfo.UnknownLevel;
        /// <summary>
        /// Colour chosen in Bind. Tick applies it only while the member counts as active; otherwise
        /// the name is grey.
        /// </summary>
        private Color _nameColor = Color.white;
        /// <summary>
        /// Starts true to match Create, which hides the reservation text. Bind then toggles widgets
        /// only when a member's state differs.
        /// </summary>
        private bool _connected = true;
        private Appearance _avatarAppearance = Appearance.None;
        // -2147483648 matches no real value, so the first Tick always draws the level text.
        private int _shownLevel = int.MinValue;
        /// <summary>
        /// The countdown is clamped to 0 or more, so -1 never matches it and forces the next
        /// UpdateReservation to write the text.
        /// </summary>
        private int _shownSeconds = -1;

        /// <summary>
        /// Only stores the widgets; rows are built through Create.
        /// </summary>
        private PartyMemberView(
            AvatarView avatar,
            Image crown,
            Text name,
            Text level,
            HealthBar health,
            Text reservation,
            Text reservationTime,
            ReadyIndicator ready)
        {
            _avatar = avatar;
            _crown = crown;
            _name = name;
            _level = level;
            _health = health;
            _reservation = reservation;
            _reservationTime = reservationTime;
            _ready = ready;
        }

        /// <summary>
        /// Builds every widget of a row under parent, anchored middle-left except the time text.
        /// When outlined is true, the texts also get a dark Outline.
        /// </summary>
        public static PartyMemberView Create(Transform parent, bool outlined)
        {
            var left = SocialUiFactory.MiddleLeft;

            var avatar = AvatarView.Create(
                parent,
                left,
                new Vector2(8f, 0f),
                AvatarSize);

            // Crown shares the name's line at x 48. Bind shows it and pushes the name right for
            // the leader.
            var crown = SocialUiFactory.CreateImage(
                parent,
                "Crown",
                SocialUiFactory.AccentColor,
                left,
                new Vector2(TextLeft, 9f),
                new Vector2(CrownSize, CrownSize),
                SocialIcons.Crown);
            // Starts hidden, so Bind's activeSelf check shows it on the first Bind of a leader.
            crown.gameObject.SetActive(false);

            var name = SocialUiFactory.CreateText(
                parent,
                "Name",
                string.Empty,
                15,
                Color.white,
                TextAnchor.MiddleLeft,
                left,
                new Vector2(TextLeft, 9f),
                new Vector2(116f, 20f));

            // Level text right of the name, shrunk to fit its column.
            var level = SocialUiFactory.CreateText(
                parent,
                "Level",
                string.Empty,
                13,
                SocialUiFactory.MutedTextColor,
                TextAnchor.MiddleRight,
                left,
                new Vector2(NameRight, 9f),
                new Vector2(54f, 20f));
            // Long level labels shrink to the 54-wide column instead of spilling over the name.
            SocialUiFactory.ShrinkToFit(level);

            // The health bar and the reservation text share the lower line (y -9); Bind shows
            // exactly one of them, depending on connection.
            var health = HealthBar.Create(
                parent,
                left,
                new Vector2(TextLeft, -9f),
                BarWidth,
                BarHeight);

            var reservation = SocialUiFactory.CreateText(
                parent,
                "Reservation",
                string.Empty,
                13,
                SocialUiFactory.MutedTextColor,
                TextAnchor.MiddleLeft,
                left,
                new Vector2(TextLeft, -9f),
                new Vector2(BarWidth, ReadySize));

            // Child of the reservation text with the same width and right alignment. The M:SS
            // countdown sits at the right end of that line and hides together with it.
            var reservationTime = SocialUiFactory.CreateText(
                reservation.transform,
                "Time",
                string.Empty,
                13,
                SocialUiFactory.MutedTextColor,
                TextAnchor.MiddleRight,
                SocialUiFactory.MiddleRight,
                Vector2.zero,
                new Vector2(BarWidth, ReadySize));

            // At x 228, right of the bar's end at 218.
            var ready = ReadyIndicator.Create(
                parent,
                left,
                new Vector2(228f, 0f),
                ReadySize);

            // Hidden because _connected starts true.
            reservation.gameObject.SetActive(false);

            // Thin outline behind the name, the level and the reservation texts.
            if (outlined)
            {
                AddOutline(name);
                AddOutline(level);
                AddOutline(reservation);
                AddOutline(reservationTime);
            }

            var view = new PartyMemberView(avatar, crown, name, level, health, reservation, reservationTime, ready);
            // Fills the disconnected label and resets the shown-value caches, so the first Tick
            // writes level and countdown.
            view.InvalidateTexts();
            return view;
        }

        /// <summary>
        /// Copies the member's data into the row. Plain fields are assigned every call; widgets are
        /// toggled or moved only when state changes.
        /// </summary>
        public void Bind(PartyMemberInfo member, bool isLeader, string displayName)
        {
            // A row reused for another player resets the countdown cache, so the time is rewritten
            // even when the seconds happen to match.
            if (_playerId != member.Character.PlayerId)
            {
                _playerId = member.Character.PlayerId;
                _shownSeconds = -1;
            }
            _characterName = member.Character.Name;
            _reservedUntil = member.ReservedUntil;
            _name.text = displayName;
            _nameColor = _playerId == SocialClient.LocalPlayerId
                ? SocialUiFactory.OwnNameColor
                : Color.white;
            // Connected shows the health bar; disconnected shows the reservation text and
            // countdown instead.
            if (_connected != member.IsConnected)
            {
                _connected = member.IsConnected;
                _health.SetVisible(_connected);
                _reservation.gameObject.SetActive(!_connected);
            }
            // Leader moves the name to x 66 with width 164 - 66 = 98, clearing the crown.
            // Non-leader gets x 48 and width 116. The name column still ends at NameRight either
            // way.
            if (_crown.gameObject.activeSelf != isLeader)
            {
                _crown.gameObject.SetActive(isLeader);
                var x = isLeader ? 66f : TextLeft;
                var rect = _name.rectTransform;
                rect.anchoredPosition = new Vector2(x, rect.anchoredPosition.y);
                rect.sizeDelta = new Vector2(NameRight - x, rect.sizeDelta.y);
            }
        }

        /// <summary>
        /// Rewrites the localized disconnected label. It also resets _shownLevel and _shownSeconds
        /// to values that match nothing, so Tick and UpdateReservation redraw both texts.
        /// </summary>
        public void InvalidateTexts()
        {
            _reservation.text = Localization.SocialLocalization.T("socialsystem_ui_disconnected");
            _shownLevel = int.MinValue;
            _shownSeconds = -1;
        }

        /// <summary>
        /// Redraws only what changed for this member: avatar, level, health or countdown, ready
        /// state and name colour.
        /// </summary>
        public void Tick(SocialClient client)
        {
            var presence = client.GetMemberPresence(_playerId);
            if (_avatarName != _characterName ||
                _avatarStatus != presence.Status ||
                _avatarPrestige != presence.Prestige ||
                !_avatarAppearance.Equals(presence.Appearance))
            {
                _avatarName = _characterName;
                _avatarStatus = presence.Status;
                _avatarPrestige = presence.Prestige;
                _avatarAppearance = presence.Appearance;
                _avatar.Set(_characterName, presence.Status, presence.Prestige, presence.Appearance);
            }
            if (_shownLevel != presence.Level)
            {
                _shownLevel = presence.Level;
                _level.text = PresenceDisplay.LevelLabel(presence.Level);
            }

            // The name keeps its own colour only while the health bar reports the member as active;
            // otherwise it is greyed out.
            var active = false;
            // Only a connected member can be active, via the health bar's result. A disconnected
            // one runs the countdown, and the name stays grey.
            if (_connected)
            {
                active = _health.Update(_playerId, client);
            }
            else
            {
                UpdateReservation();
            }
            _ready.Update(client, _playerId);
            _name.color = active ? _nameColor : InactiveNameColor;
        }

        /// <summary>M:SS is recomputed only when the second changes.</summary>
        private void UpdateReservation()
        {
            // Rounds up and clamps at 0. For example, reserved until 100 with unscaledTime 24.3
            // gives ceil(75.7) = 76, shown as "1:16"; after expiry it shows "0:00".
            var seconds = Mathf.Max(0, Mathf.CeilToInt(_reservedUntil - Time.unscaledTime));
            if (seconds == _shownSeconds)
            {
                return;
            }
            _shownSeconds = seconds;
            _reservationTime.text = string.Format("{0}:{1:00}", seconds / 60, seconds % 60);
        }

        /// <summary>
        /// Offsets the black copy one unit right and one down, giving a thin shadow edge.
        /// </summary>
        private static void AddOutline(Text text)
        {
            var outline = text.gameObject.AddComponent<Outline>();
            outline.effectColor = TextOutlineColor;
            outline.effectDistance = new Vector2(1f, -1f);
        }
    }
}
