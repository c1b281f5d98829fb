using SocialSystem.Core;
using UnityEngine;

namespace SocialSystem.Client
{
    /// <summary>
    /// The carry weight a guild crown adds, held as a status effect.
    ///
    /// A status effect gives the player a modifier it owns, so the bonus can be taken away by one place
    /// deciding it is no longer due.
    /// </summary>
    internal static class CrownBonus
    {
        public const string EffectName = "SocialSystem_GuildCrown";
        /// <summary>
        /// The hash is the key for Get, Add and Remove on the status effect manager, so it must
        /// always come from this same name.
        /// </summary>
        private static readonly int EffectHash = EffectName.GetStableHashCode();

        private static SE_Stats _effect;
        /// <summary>
        /// The icon is only asked for the first time the effect is added, not at Register.
        /// </summary>
        private static System.Func<Sprite> _icon;

        public static void Register(System.Func<Sprite> icon)
        {
            _icon = icon;
            _effect = ScriptableObject.CreateInstance<SE_Stats>();
            _effect.name = EffectName;
            _effect.m_name = "$socialsystem_se_guild_crown";
            _effect.m_tooltip = "$socialsystem_se_guild_crown_tooltip";
            _effect.m_ttl = 0; // no expiry, Apply removes it when it is no longer due

            M2Core.Content.ObjectDbContent.AddStatusEffect(_effect);

            // Both events only call Apply, which sets the effect to match the wanted bonus, so
            // running it again changes nothing further.
            SocialClient.Instance.Changed += Apply;
            SocialConfig.CrownBonusChanged += Apply;
        }

        /// <summary>The carry weight this client should have added right now, 0 when none of it is wanted.</summary>
        private static int WantedBonus()
        {
            if (!SocialConfig.CrownBonusEnabled) return 0;
            var guild = SocialClient.Instance.Guild;
            // All three conditions are needed. A guild state that is not Available gives no bonus.
            return guild.Available && guild.InGuild && guild.WearsCrown(guild.Guild.Id)
                ? SocialConfig.CrownBonusCarryWeight
                : 0;
        }

        /// <summary>Adds, resizes or removes the effect so that it matches what this character currently wears.</summary>
        private static void Apply()
        {
            var player = Player.m_localPlayer;
            // With no player or a dead one nothing changes. The effect is only brought up to date
            // by a later Apply.
            if (player == null || player.IsDead()) return;

            var manager = player.GetSEMan();
            var amount = WantedBonus();
            var current = manager.GetStatusEffect(EffectHash) as SE_Stats;

            // A zero or negative carry weight from the config counts as no bonus and removes the
            // effect.
            if (amount <= 0)
            {
                if (current != null) manager.RemoveStatusEffect(EffectHash, true);
                return;
            }

            if (current == null)
            {
                if (_effect.m_icon == null) _effect.m_icon = _icon?.Invoke();
                current = manager.AddStatusEffect(EffectHash) as SE_Stats;
            }

            // An effect that is already there is resized in place, so a config change alters the
            // amount without the effect being added again.
            if (current != null) current.m_addMaxCarryWeight = amount;
        }
    }
}
