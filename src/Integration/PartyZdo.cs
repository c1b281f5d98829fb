#nullable enable
namespace SocialSystem.Integration;

/// <summary>
/// The party a peer is in, published as a ZDO var on their own player's ZDO, where
/// every peer can read it. Only the owner writes.
/// </summary>
internal static class PartyZdo
{
    public const string PartyIdKey = "SocialSystem_PartyId";
    /// <summary>
    /// A stable hash gives every peer the same key for the same name.
    /// </summary>
    static readonly int PartyIdHash = PartyIdKey.GetStableHashCode();

    /// <summary><c>0</c> means none.</summary>
    public static void Publish(Player player, int partyId)
    {
        var zdo = player != null && player.m_nview != null ? player.m_nview.GetZDO() : null;
        // Only the ZDO's owner writes. On every other peer this does nothing.
        if (zdo == null || !zdo.IsOwner()) return;

        // 0 is reserved for "no party", so a real party id must never be 0.
        if (partyId != 0)
        {
            zdo.Set(PartyIdHash, partyId);
            return;
        }

        // Only a previously-published membership is cleared; a ZDO that never carried one
        // is left exactly as it was rather than given an empty entry it never had.
        if (zdo.GetInt(PartyIdHash, out int existing) && existing != 0)
            zdo.Set(PartyIdHash, 0);
    }
}
