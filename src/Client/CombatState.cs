using UnityEngine;

namespace SocialSystem.Client
{
    /// <summary>Whether the player is in a fight, for the locked chat channels.</summary>
    internal static class CombatState
    {
        /// <summary>For how long after the player's own last attack they still count as fighting.</summary>
        private const float AfterOwnAttackSeconds = 10f;
        /// <summary>For how long after combat stops before the channels open again.</summary>
        private const float GraceSeconds = 3f;

        /// <summary>
        /// Negative infinity means no combat until the first time a fight is seen.
        /// </summary>
        private static float _lastCombatTime = float.NegativeInfinity;

        /// <summary><c>m_lastCombatTimer</c> is vanilla's own measure of how recently the player last fought
        /// something, so it is the same judgement made locally.</summary>
        public static bool IsInCombat
        {
            get
            {
                var player = Player.m_localPlayer;
                // Being targeted, or having fought within the last 10 seconds, refreshes the mark.
                // A dead player never refreshes it.
                if (player != null && !player.IsDead() && (player.IsTargeted() || player.m_lastCombatTimer < AfterOwnAttackSeconds))
                    _lastCombatTime = Time.unscaledTime;
                // Unscaled time keeps the grace period unchanged by the time scale. A mark set at
                // 100 s keeps the channels locked until 103 s.
                return Time.unscaledTime - _lastCombatTime < GraceSeconds;
            }
        }
    }
}
