namespace SocialSystem.Networking
{
    /// <summary>An amount tagged with an id; <see cref="None"/> is the empty value.</summary>
    internal readonly struct GuildPayment
    {
        /// <summary>
        /// Both values are fixed at construction and cannot change later.
        /// </summary>
        public GuildPayment(int id, int amount) { Id = id; Amount = amount; }
        public int Id { get; }
        public int Amount { get; }
        public static readonly GuildPayment None = new(0, 0);
    }
}
