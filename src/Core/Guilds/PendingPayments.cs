/*
 * Each opened payment gets the next number from an increasing counter and is held until TryClose
 * takes it out again by that number; Clear empties the table and ends any cooldown.
 */
using System.Collections.Generic;

namespace SocialSystem.Core.Guilds
{
    /// <summary>Payments that were sent and still wait for an answer, with a short cooldown between two of them.</summary>
    public sealed class PendingPayments
    {
        private const float CooldownSeconds = 5f;

        private readonly Dictionary<int, (int Amount, bool Contribution)> _open = new Dictionary<int, (int Amount, bool Contribution)>();
        private int _nextId = 1;
        private float _lastOpenedAt = float.NegativeInfinity;

        public bool IsCoolingDown(float now) => now - _lastOpenedAt < CooldownSeconds;

        public bool TryOpen(int amount, bool contribution, float now, out int id)
        {
            id = 0;
            // The cooldown is checked before an id is drawn, so a refused open uses no number.
            // Opened at 10 s, a try at 14 s is refused (4 < 5), one at 15 s goes through.
            if (IsCoolingDown(now)) return false;
            id = _nextId++;
            _open[id] = (amount, contribution);
            _lastOpenedAt = now;
            return true;
        }

        public bool TryClose(int id, out int amount, out bool contribution)
        {
            // An unknown id leaves the tuple at its default, so it reports amount 0 and
            // contribution false.
            var found = _open.TryGetValue(id, out var payment) && _open.Remove(id);
            amount = payment.Amount;
            contribution = payment.Contribution;
            return found;
        }

        public void Clear()
        {
            _open.Clear();
            // The counter is not reset, so ids issued after Clear do not repeat earlier ones.
            _lastOpenedAt = float.NegativeInfinity;
        }
    }
}
