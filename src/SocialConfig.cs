/*
 * Holds every setting of the mod as BepInEx config entries and exposes them as static read-only
 * properties. Bind must run once at startup. It creates the entries through an OrderedConfig that
 * receives the sync sink, and wires selected entries' SettingChanged to the static events. Until
 * Bind has run, each property falls back to a hard-coded value equal to the default passed to
 * Bind, so early readers see what a fresh config file would hold. Properties read the entry on
 * every access, so callers always get the current value.
 */
using System;
using BepInEx.Configuration;
using M2Core.Config;
using SocialSystem.Client;
using SocialSystem.Core;
using SocialSystem.Core.Guilds;
using SocialSystem.UI.Gamepad;
using UnityEngine;

namespace SocialSystem
{
    internal static class SocialConfig
    {
        /// <summary>
        /// Shared by the Bind default and the property fallback, so both stay equal.
        /// </summary>
        private const int DefaultGuildFoundingCost = 500;
        private const int DefaultCrownBonusCarryWeight = 25;

        /// <summary>
        /// Each event is raised with no arguments from the SettingChanged of its entry or entries
        /// in Bind. Entries without an event are picked up only when their property is next read.
        /// </summary>
        public static event Action InviteFilterChanged;

        public static event Action ShowGuildNamesChanged;

        public static event Action GuildLevelsChanged;

        public static event Action GuildElectionsChanged;

        public static event Action GuildsEnabledChanged;

        /// <summary>
        /// Raised both by the crown bonus switch and by its carry weight.
        /// </summary>
        public static event Action CrownBonusChanged;

        public static ConfigEntry<KeyCode> OpenWindowKey { get; private set; }

        public static ConfigEntry<KeyCode> OpenPartyWindowKey { get; private set; }

        public static ConfigEntry<KeyCode> OpenGuildWindowKey { get; private set; }

        /// <summary>
        /// Controller bindings are created by ControllerBinding.Bind directly on the config file,
        /// not through OrderedConfig.
        /// </summary>
        public static ControllerBinding OpenWindowController { get; private set; }

        public static ControllerBinding OpenPartyWindowController { get; private set; }

        public static ControllerBinding OpenGuildWindowController { get; private set; }

        /// <summary>
        /// Null until Bind runs; every property below covers that case with ?. and ??.
        /// </summary>
        private static ConfigEntry<int> _maxPartySize;
        private static ConfigEntry<float> _inviteTimeout;
        private static ConfigEntry<bool> _sharePartyPositions;
        private static ConfigEntry<float> _rejoinMinutes;
        private static ConfigEntry<bool> _listOnlinePlayers;
        private static ConfigEntry<bool> _guildsEnabled;
        private static ConfigEntry<bool> _guildCreateAdminOnly;
        private static ConfigEntry<int> _guildNewcomerDays;
        private static ConfigEntry<int> _guildInviteDays;
        private static ConfigEntry<int> _guildKicksPerDay;
        private static ConfigEntry<bool> _guildLevelsEnabled;
        private static ConfigEntry<int> _guildFoundingCost;
        private static ConfigEntry<int> _guildDailyContributionCap;
        private static ConfigEntry<bool> _electionsEnabled;
        private static ConfigEntry<int> _electionRequestShare;
        private static ConfigEntry<int> _electionCandidacyDays;
        private static ConfigEntry<int> _electionVotingDays;
        private static ConfigEntry<int> _electionRestStayDays;
        private static ConfigEntry<int> _electionRestChangeDays;
        private static ConfigEntry<int> _electionVoterDays;
        private static ConfigEntry<bool> _crownBonusEnabled;
        private static ConfigEntry<int> _crownBonusCarryWeight;
        private static ConfigEntry<bool> _showPartyOnMap;
        private static ConfigEntry<float> _autoAwayMinutes;
        private static ConfigEntry<bool> _showPartyHud;
        private static ConfigEntry<bool> _showHealthNumbers;
        private static ConfigEntry<float> _partyHudOffsetX;
        private static ConfigEntry<float> _partyHudOffsetY;
        private static ConfigEntry<float> _partyHudScale;
        private static ConfigEntry<bool> _highlightPartyMembers;
        private static ConfigEntry<InviteFilter> _partyInvitesFrom;
        private static ConfigEntry<bool> _showGuildNames;

        /// <summary>Minutes without input after which 'Online' turns into 'Away'. 0 = never.</summary>
        public static float AutoAwayMinutes => _autoAwayMinutes?.Value ?? 5f;

        /// <summary>
        /// Before Bind this is 8. Afterwards it is whatever the entry holds, which BepInEx keeps
        /// within 2 to 10.
        /// </summary>
        public static int MaxPartySize => _maxPartySize?.Value ?? 8;

        public static float InviteTimeoutSeconds => _inviteTimeout?.Value ?? 60f;

        public static bool SharePartyPositions => _sharePartyPositions?.Value ?? true;

        public static float RejoinMinutes => _rejoinMinutes?.Value ?? 5f;

        /// <summary>
        /// Derived on each read: the default 5 minutes gives 300 seconds, and 0 gives 0, which the
        /// setting's description defines as leaving the party at once.
        /// </summary>
        public static float RejoinSeconds => RejoinMinutes * 60f;
        public static bool ListOnlinePlayers => _listOnlinePlayers?.Value ?? true;
        public static bool GuildsEnabled => _guildsEnabled?.Value ?? true;
        public static bool GuildCreateAdminOnly => _guildCreateAdminOnly?.Value ?? false;

        /// <summary>
        /// Builds a new GuildSettings on every access from the current entry values. A caller that
        /// keeps one holds a snapshot and won't see later changes. The contribution cap falls back
        /// to 0, the value the setting describes as no limit.
        /// </summary>
        public static GuildSettings GuildSettings => new GuildSettings(
            _guildNewcomerDays?.Value ?? 7,
            _guildInviteDays?.Value ?? 7,
            _guildKicksPerDay?.Value ?? 2,
            GuildLevelsEnabled,
            _guildDailyContributionCap?.Value ?? 0,
            GuildElectionSettings);

        /// <summary>
        /// The fallbacks come from ElectionSettings.Default, the same object Bind uses for its
        /// defaults, so unbound and freshly bound values match.
        /// </summary>
        private static ElectionSettings GuildElectionSettings => new ElectionSettings(
            GuildElectionsEnabled,
            _electionRequestShare?.Value ?? ElectionSettings.Default.PetitionPercent,
            _electionCandidacyDays?.Value ?? ElectionSettings.Default.CandidacyDays,
            _electionVotingDays?.Value ?? ElectionSettings.Default.VotingDays,
            _electionRestStayDays?.Value ?? ElectionSettings.Default.RestStayDays,
            _electionRestChangeDays?.Value ?? ElectionSettings.Default.RestChangeDays,
            _electionVoterDays?.Value ?? ElectionSettings.Default.VoterDays);

        public static bool GuildElectionsEnabled => _electionsEnabled?.Value ?? ElectionSettings.Default.Enabled;

        public static int GuildFoundingCost => _guildFoundingCost?.Value ?? DefaultGuildFoundingCost;
        public static bool CrownBonusEnabled => _crownBonusEnabled?.Value ?? true;
        public static int CrownBonusCarryWeight => _crownBonusCarryWeight?.Value ?? DefaultCrownBonusCarryWeight;

        public static bool GuildLevelsEnabled => _guildLevelsEnabled?.Value ?? true;
        public static bool ShowPartyOnMap => _showPartyOnMap?.Value ?? true;
        public static bool ShowPartyHud => _showPartyHud?.Value ?? true;
        public static bool ShowHealthNumbers => _showHealthNumbers?.Value ?? true;
        /// <summary>
        /// Combines two float entries. The defaults are 20 from the left edge and 350 above the
        /// vertical center.
        /// </summary>
        public static Vector2 PartyHudOffset => new Vector2(_partyHudOffsetX?.Value ?? 20f, _partyHudOffsetY?.Value ?? 350f);
        public static float PartyHudScale => _partyHudScale?.Value ?? 1f;
        public static bool HighlightPartyMembers => _highlightPartyMembers?.Value ?? true;
        /// <summary>
        /// InviteFilter is an enum, so ?. yields a nullable value and ?? Everyone covers the
        /// unbound case.
        /// </summary>
        public static InviteFilter PartyInvitesFrom => _partyInvitesFrom?.Value ?? InviteFilter.Everyone;
        public static bool ShowGuildNames => _showGuildNames?.Value ?? true;

        /// <summary>
        /// Must be called once before the getters reflect the config file. Entries are created
        /// party first, then interface, then guilds, and the number prefixes in the section names
        /// order the sections by name.
        /// </summary>
        public static void Bind(ConfigFile config, IConfigSyncSink sync)
        {
            // OrderedConfig gets the sink here, and each entry's synced argument decides whether
            // the entry is tied to it.
            var c = new OrderedConfig(config, sync);

            // With an AcceptableValueRange, BepInEx clamps any value outside 2 to 10 into that
            // range, whether it comes from the file or is set later.
            _maxPartySize = c.Bind(
                "1 - Party", "Max party size", 8,
                "Maximum number of characters in one party.",
                synced: true, new AcceptableValueRange<int>(2, 10));

            _inviteTimeout = c.Bind(
                "1 - Party", "Invitation timeout", 60f,
                "Seconds a party invitation stays valid.",
                synced: true, new AcceptableValueRange<float>(10f, 300f));

            _sharePartyPositions = c.Bind(
                "1 - Party", "Share positions with party", true,
                "If true, party members always see each other on the map,\n" +
                "independent of the vanilla 'visible to other players' toggle (which still controls visibility for everyone else).",
                synced: true);

            // Because the range starts at 0, the setting can switch the rejoin grace off.
            // RejoinSeconds converts the minutes to seconds.
            _rejoinMinutes = c.Bind(
                "1 - Party", "Rejoin time (minutes)", 5f,
                "Minutes a party member who lost connection keeps their spot. Reconnecting within that time puts them\n" +
                "straight back into the party; the spot counts towards the party size. 0 = leave the party immediately.",
                synced: true, new AcceptableValueRange<float>(0f, 30f));

            _listOnlinePlayers = c.Bind(
                "1 - Party", "List online players", true,
                "If true, the dialogs for adding a friend and inviting to the party list the characters who are online,\n" +
                "so one can be picked instead of typing the name. If false, names have to be typed\n" +
                "(for servers that do not want to show who is online).",
                synced: true);

            // No synced argument is given here, so OrderedConfig's default applies.
            _showPartyOnMap = c.Bind(
                "2 - Interface", "Show party members on map", true,
                "If true, party members shared by the server are shown on your map.");

            // Passed synced: false, unlike the party rules above. The range is 0 to 60 minutes.
            _autoAwayMinutes = c.Bind(
                "2 - Interface", "Auto away after minutes", 5f,
                "Minutes without keyboard, mouse or controller button input after which 'Online' turns into 'Away'.\n" +
                "Any input switches back to 'Online'. 0 = never.",
                synced: false, new AcceptableValueRange<float>(0f, 60f));

            OpenWindowKey = c.Bind("2 - Interface", "Open social window", KeyCode.O, "Key that opens and closes the social window.");

            OpenPartyWindowKey = c.Bind("2 - Interface", "Open party window", KeyCode.P, "Key that opens and closes the party window.");

            // The key is the keyboard entry's name plus a trailing space. Without that space, both
            // entries would have the same name in the same section.
            OpenWindowController = ControllerBinding.Bind(
                config, "2 - Interface", "Open social window ", "opens and closes the social window", ControllerButton.Y, true);

            // Defaults to ControllerButton.None, unlike the social window, which defaults to Y.
            OpenPartyWindowController = ControllerBinding.Bind(
                config, "2 - Interface", "Open party window ", "opens and closes the party window", ControllerButton.None, true);

            _showPartyHud = c.Bind(
                "2 - Interface", "Show party HUD", true,
                "If true, the other party members are shown on the left side of the screen (avatar, name, level and health bar).");

            _showHealthNumbers = c.Bind(
                "2 - Interface", "Show health numbers", true,
                "If true, the health bars of party members (party HUD and party window) show the current health as a number,\n" +
                "like your own health bar.");

            // X ranges from 0 to 1500 and is measured from the left screen edge. Y, below, is
            // relative to the vertical center and may be negative.
            _partyHudOffsetX = c.Bind(
                "2 - Interface", "Party HUD offset X", 20f,
                "Distance of the party HUD from the left screen edge.",
                synced: false, new AcceptableValueRange<float>(0f, 1500f));

            _partyHudOffsetY = c.Bind(
                "2 - Interface", "Party HUD offset Y", 350f,
                "Position of the party HUD's top edge relative to the vertical screen center (positive = up).",
                synced: false, new AcceptableValueRange<float>(-800f, 800f));

            _partyHudScale = c.Bind(
                "2 - Interface", "Party HUD scale", 1f,
                "Size of the party HUD (1 = default). The HUD grows to the right and downwards from its position.",
                synced: false, new AcceptableValueRange<float>(0.5f, 2f));

            _highlightPartyMembers = c.Bind(
                "2 - Interface", "Highlight party members", true,
                "If true, names above party members and their map markers are shown in the party color.");

            // The enum default is Everyone. A change raises InviteFilterChanged on the next line,
            // which the plugin wires to the client.
            _partyInvitesFrom = c.Bind(
                "2 - Interface", "Accept party invites from", InviteFilter.Everyone,
                "Who may send you party invitations: Everyone, Friends (friends who have you on their list too, and members of your\n" +
                "guild) or Nobody.\n" +
                "Invitations and ready checks are never shown while you are in combat; they appear once the fight is over.");
            // The discards drop sender and event args, so subscribers get no arguments and must
            // read PartyInvitesFrom for the new value.
            _partyInvitesFrom.SettingChanged += (_, _) => InviteFilterChanged?.Invoke();

            OpenGuildWindowKey = c.Bind(
                "2 - Interface", "Open guild window", KeyCode.J,
                "Key that opens and closes the guild window.");

            // Uses a trailing-space key like the other controller entries and defaults to
            // ControllerButton.None.
            OpenGuildWindowController = ControllerBinding.Bind(
                config, "2 - Interface", "Open guild window ", "opens and closes the guild window", ControllerButton.None, true);

            _showGuildNames = c.Bind(
                "2 - Interface", "Show guild names above players", true,
                "If true, the guild of other players is shown above their name (like their name: within 10 m, not while they sneak).");
            _showGuildNames.SettingChanged += (_, _) => ShowGuildNamesChanged?.Invoke();

            _guildsEnabled = c.Bind(
                "3 - Guilds", "Guilds enabled", true,
                "If true, players can found and join guilds on this server.",
                synced: true);
            _guildsEnabled.SettingChanged += (_, _) => GuildsEnabledChanged?.Invoke();

            _guildCreateAdminOnly = c.Bind(
                "3 - Guilds", "Only admins found guilds", false,
                "If true, only server admins (adminlist.txt) and the host can found a guild.",
                synced: true);

            // 0 is allowed here, meaning members right away. Invitation days start at 1, so an
            // invitation lasts at least one day.
            _guildNewcomerDays = c.Bind(
                "3 - Guilds", "Newcomer days", 7,
                "Real days (not in-game days) after which a newcomer becomes a member by itself. Officers can promote earlier.\n" +
                "Newcomers see only names and ranks of the other members. 0 = new members are members right away.",
                synced: true, new AcceptableValueRange<int>(0, 60));

            _guildInviteDays = c.Bind(
                "3 - Guilds", "Invitation days", 7,
                "Real days (not in-game days) a guild invitation waits, also for players who are offline.",
                synced: true, new AcceptableValueRange<int>(1, 60));

            _guildKicksPerDay = c.Bind(
                "3 - Guilds", "Kicks per day", 2,
                "How many members and officers a guild can remove per real day (UTC). Newcomers don't count. 0 = no limit.",
                synced: true, new AcceptableValueRange<int>(0, 20));

            // This value goes into GuildSettings and is also read on its own through
            // GuildLevelsEnabled. Changing it raises GuildLevelsChanged.
            _guildLevelsEnabled = c.Bind(
                "3 - Guilds", "Guild levels enabled", true,
                "If true, members contribute coins to raise their guild's level: more places, and the guild with the most contributions\n" +
                "wears the crown. If false, nobody can contribute, every guild has the most places, and there is no crown and no\n" +
                "milestone color.",
                synced: true);
            _guildLevelsEnabled.SettingChanged += (_, _) => GuildLevelsChanged?.Invoke();

            _guildFoundingCost = c.Bind(
                "3 - Guilds", "Founding cost (coins)", DefaultGuildFoundingCost,
                "Coins it costs to found a guild. 0 = free. At most what fits into an inventory.",
                synced: true, new AcceptableValueRange<int>(0, 31968));

            // The default 0 is the no-limit value; otherwise the cap can go up to one million
            // coins a day.
            _guildDailyContributionCap = c.Bind(
                "3 - Guilds", "Daily contribution limit per account", 0,
                "Coins one account (all its characters) may contribute per real day (UTC). 0 = no limit.\n" +
                "Slows down coins brought from single-player worlds or from restored character backups.",
                synced: true, new AcceptableValueRange<int>(0, 1_000_000));

            // One copy of the defaults feeds every election entry, and the same defaults serve as
            // the getters' fallbacks.
            var electionDefaults = ElectionSettings.Default;
            // Turning elections off raises GuildElectionsChanged. Any GuildSettings built
            // afterwards carries the new switch inside its ElectionSettings.
            _electionsEnabled = c.Bind(
                "3 - Guilds", "Guild elections enabled", electionDefaults.Enabled,
                "If true, members can request an election for Jarl, stand and vote. If false, the Jarl only changes by handing\n" +
                "over the lead or by an admin; a running election ends with the Jarl staying, and requests are dropped.",
                synced: true);
            _electionsEnabled.SettingChanged += (_, _) => GuildElectionsChanged?.Invoke();

            // Only the percent is stored here, as an integer from 10 to 100.
            _electionRequestShare = c.Bind(
                "3 - Guilds", "Election request share", electionDefaults.PetitionPercent,
                "Percent of the voters whose secret requests start an election for Jarl, rounded up.\n" +
                "At least 2 requests are always needed. The Jarl can't request one.",
                synced: true, new AcceptableValueRange<int>(10, 100));

            // Candidacy and voting days both range from 1 to 14, so neither phase can be zero days
            // long.
            _electionCandidacyDays = c.Bind(
                "3 - Guilds", "Election candidacy days", electionDefaults.CandidacyDays,
                "Real days (not in-game days) in which voters can stand for Jarl once an election begins. The Jarl always stands.\n" +
                "Without a challenger the election ends then.",
                synced: true, new AcceptableValueRange<int>(1, 14));

            _electionVotingDays = c.Bind(
                "3 - Guilds", "Election voting days", electionDefaults.VotingDays,
                "Real days the secret voting lasts; the votes are counted then.\n" +
                "It ends earlier only once everyone on the list of voters has voted.",
                synced: true, new AcceptableValueRange<int>(1, 14));

            // Rest days may be 0, which leaves no pause after an election. The two rest values
            // apply to different outcomes: the Jarl stays, or a new Jarl takes over.
            _electionRestStayDays = c.Bind(
                "3 - Guilds", "Election rest days when the Jarl stays", electionDefaults.RestStayDays,
                "Real days without requests and without a new election after one in which the Jarl stayed.",
                synced: true, new AcceptableValueRange<int>(0, 365));

            _electionRestChangeDays = c.Bind(
                "3 - Guilds", "Election rest days after a new Jarl", electionDefaults.RestChangeDays,
                "Real days without requests and without a new election after one that made a new Jarl.",
                synced: true, new AcceptableValueRange<int>(0, 365));

            _electionVoterDays = c.Bind(
                "3 - Guilds", "Election voter membership days", electionDefaults.VoterDays,
                "Real days since joining the guild before members and officers may request an election, stand and vote;\n" +
                "newcomers never may. 0 = right away.",
                synced: true, new AcceptableValueRange<int>(0, 60));

            // CrownBonusChanged fires from this switch and from the carry weight below, so one
            // handler covers both.
            _crownBonusEnabled = c.Bind(
                "3 - Guilds", "Crown bonus enabled", true,
                "If true, the members of the guild that wears the crown carry a little more, shown as a status effect.\n" +
                "Without guild levels there is no crown and so no bonus.",
                synced: true);
            _crownBonusEnabled.SettingChanged += (_, _) => CrownBonusChanged?.Invoke();

            _crownBonusCarryWeight = c.Bind(
                "3 - Guilds", "Crown bonus carry weight", DefaultCrownBonusCarryWeight,
                "Carry weight the crown adds for every member of the guild that wears it. 0 = no bonus.",
                synced: true, new AcceptableValueRange<int>(0, 150));
            // This is the second source of CrownBonusChanged, so a handler can't tell which of the
            // two settings changed.
            _crownBonusCarryWeight.SettingChanged += (_, _) => CrownBonusChanged?.Invoke();
        }
    }
}
