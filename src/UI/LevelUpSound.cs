using UnityEngine;

namespace SocialSystem.UI
{
    // Vanilla's level-up sound without the visual effects.
    //
    // The source effect is the player's skill level-up EffectList; only the
    // element whose prefab is sfx_levelup is copied into a list of its own.
    internal static class LevelUpSound
    {
        private const string SoundPrefab = "sfx_levelup";

        private static EffectList _sound;

        public static void Play()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            if (_sound == null)
            {
                // The lookup is cached once found. While nothing is found it is retried on every
                // Play.
                _sound = Find(player.m_skillLevelupEffects);
            }

            if (_sound == null)
            {
                return;
            }

            // Local only: the spawned prefab's network view is not initialised.
            ZNetView.m_forceDisableInit = true;
            // The finally clears the static flag even if Create throws. Otherwise every later
            // spawn would skip network view init.
            try
            {
                _sound.Create(player.transform.position, Quaternion.identity, player.transform);
            }
            finally
            {
                ZNetView.m_forceDisableInit = false;
            }
        }

        private static EffectList Find(EffectList levelUp)
        {
            if (levelUp?.m_effectPrefabs == null)
            {
                return null;
            }

            foreach (EffectList.EffectData data in levelUp.m_effectPrefabs)
            {
                if (data.m_prefab != null && data.m_prefab.name == SoundPrefab)
                {
                    // The list holds that element alone, so the visual effects of the source list
                    // are never spawned.
                    return new EffectList { m_effectPrefabs = new[] { data } };
                }
            }

            return null;
        }
    }
}
