/*
 * Entry point of the mod. On load it binds the settings to a server-synced config, hooks config
 * and world-save events, registers localization, UI pieces and chat commands, and then applies all
 * Harmony patches in the assembly. Each frame it drives the loopback networking, the server and
 * client logic, and then the input and window code, in a fixed order. On unload it removes its own
 * patches.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using M2Core.Commands;
using M2Core.Config;
using ServerSync;
using SocialSystem.Client;
using SocialSystem.Integration;
using SocialSystem.Localization;
using SocialSystem.Networking;
using SocialSystem.Server;
using SocialSystem.Testing;
using SocialSystem.UI;
using SocialSystem.UI.Gamepad;

namespace SocialSystem
{
    /// <summary>
    /// SocialSystem: parties, guilds, friends and direct chat.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "M2Valheim.SocialSystem";
        public const string PluginName = "SocialSystem";
        public const string PluginVersion = "2.0.0";

        internal static ManualLogSource Log;

        /// <summary>
        /// This sync object reaches the config through ServerSyncSink. ModRequired makes the mod
        /// mandatory for connecting clients, and IsLocked locks the synced entries to the server's
        /// values.
        /// </summary>
        internal static readonly ConfigSync Sync = new ConfigSync(PluginGuid)
        {
            DisplayName = PluginName,
            CurrentVersion = PluginVersion,
            // 2.0.x speak one protocol; different major/minor mean a different wire format.
            MinimumRequiredVersion = ModVersion.SameMinorMinimum(PluginVersion),
            ModRequired = true,
            IsLocked = true
        };

        private static Harmony _harmony;

        private void Awake()
        {
            Log = Logger;

            SocialConfig.Bind(Config, new ServerSyncSink(Sync));
            // SocialConfig raises this event from the invite filter entry's SettingChanged, so
            // each change the player makes is handed to SocialClient.SendInviteFilter.
            SocialConfig.InviteFilterChanged += SocialClient.Instance.SendInviteFilter;
            ZNet.WorldSaveStarted += GuildPersistence.OnWorldSaveStarted;

            SocialLocalization.Register();
            SocialFeedback.Register();
            SocialWindows.RegisterAll();
            PartyHud.Register();
            GuildNameTags.Register();
            CrownBonus.Register(() => SocialIcons.GuildCrown);

            ModCommand.Register(
                new DirectMessageCommand(),
                new ReplyCommand(),
                new PartyChatCommand(),
                new GuildChatCommand(),
                new GuildAdminCommand(),
                new FakeCharacterCommand());

            // Patching runs last, after config, events and registrations are in place. The
            // instance is kept so that OnDestroy can unpatch with the same id.
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll();

            Log.LogInfo($"{PluginName} {PluginVersion} loaded.");
        }

        private void Update()
        {
            SocialRpc.FlushLoopback();

            // Only the instance that runs the world ticks the server; a host runs both this tick
            // and the client tick in the same frame. The server uses scaled delta time and the
            // client uses unscaled, so client timers keep running while the time scale is zero.
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                SocialServer.Instance.Tick(UnityEngine.Time.deltaTime);
            }

            SocialClient.Instance.Tick(UnityEngine.Time.unscaledDeltaTime);

            SocialInput.Update();
            SocialPrompts.Tick();
            ValheimTextInput.Tick();
            SocialWindows.TickAll();
            PartyHud.Tick();
            WindowInput.Tick();
            WindowGamepad.Tick();
        }

        private void OnDestroy()
        {
            try
            {
                // UnpatchAll with this plugin's id removes only the patches made under it. A failure
                // is logged and not rethrown, so shutdown carries on.
                _harmony?.UnpatchAll(PluginGuid);
            }
            catch (Exception e)
            {
                Log?.LogWarning($"Unpatch failed: {e}");
            }
        }
    }
}
