using M2Core.Content;
using SocialSystem.Core;
using SocialSystem.Core.Guilds;
using UnityEngine;

namespace SocialSystem.Client
{
    /// <summary>
    /// Coins that were taken out locally but must go back on the server's word.
    ///
    /// Paying takes coins out of the inventory and asks the server to count them. Remembering what was asked
    /// for and honouring the server's answer means a rejected coin lands back in the payer's own inventory.
    /// </summary>
    internal sealed class CoinPayments
    {
        /// <summary>
        /// This item name is used to count, take and give coins alike.
        /// </summary>
        public const string Coins = "Coins";

        private readonly PendingPayments _pending = new PendingPayments();
        private int _owed;

        public bool IsCoolingDown => _pending.IsCoolingDown(Time.time);

        /// <summary>Coins the local player has right now. Never cached, inventories come and go.</summary>
        public static int CoinsInInventory
            => Player.m_localPlayer != null ? ItemCosts.Count(Player.m_localPlayer.GetInventory(), Coins) : 0;

        /// <summary>
        /// Takes <paramref name="amount"/> Coins. Gives the payment id to send with the request, or returns
        /// false when there are not enough coins to pay or a payment was opened too recently.
        /// </summary>
        public bool TryPay(int amount, bool contribution, out int paymentId)
        {
            paymentId = 0;
            var player = Player.m_localPlayer;
            // Coins are checked before a payment is opened, so running short does not start the
            // cooldown.
            if (player == null || amount <= 0 || !ItemCosts.Has(player.GetInventory(), Coins, amount)) return false;
            if (!_pending.TryOpen(amount, contribution, Time.time, out paymentId)) return false;
            // If the take fails after opening, the record is dropped so that nothing is ever
            // refunded for coins that were never taken. The cooldown still runs.
            if (!ItemCosts.TryTake(player.GetInventory(), Coins, amount))
            {
                _pending.TryClose(paymentId, out _, out _);
                paymentId = 0;
                return false;
            }

            // The profile is saved right after the coins leave, so the saved inventory does not
            // still hold them.
            Game.instance.SavePlayerProfile(false, false);
            return true;
        }

        /// <summary>
        /// Closes a payment and takes back anything the server would not accept. Owed coins are paid out
        /// through <see cref="PayOwed"/>.
        /// </summary>
        public bool Settle(int paymentId, bool accepted, out int amount, out bool contribution)
        {
            // An unknown or already settled id returns false and refunds nothing, so a repeated
            // answer cannot return coins twice.
            if (!_pending.TryClose(paymentId, out amount, out contribution)) return false;
            if (!accepted)
            {
                // Refusals add up. With no local player they wait here until a later PayOwed.
                _owed += amount;
                PayOwed();
            }

            return true;
        }

        /// <summary>
        /// Puts coins the server refused back into the inventory, as soon as there is a local player to take them.
        /// </summary>
        public void PayOwed()
        {
            var player = Player.m_localPlayer;
            if (_owed <= 0 || player == null) return;
            var owed = _owed;
            // The amount is cleared before the coins are handed out, so it is paid once even if a
            // later PayOwed comes before this one finishes.
            _owed = 0;
            var left = ItemCosts.Give(player, Coins, owed);
            Game.instance.SavePlayerProfile(false, false);
            Notifications.Show(left > 0
                ? "socialsystem_msg_guild_payment_dropped" // the rest is on the ground
                : "socialsystem_msg_guild_payment_returned", owed);
        }

        public void Reset()
        {
            // Owed coins are forgotten here, not returned.
            _pending.Clear();
            _owed = 0;
        }
    }
}
