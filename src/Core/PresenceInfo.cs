/*
 * Immutable snapshot of a player's status, biome, level, prestige and appearance. Snapshots are
 * compared field by field to detect changes.
 */
namespace SocialSystem.Core;

public readonly struct PresenceInfo
{
    public static readonly PresenceInfo Offline = new PresenceInfo(PresenceStatus.Offline, 0, UnknownLevel, UnknownLevel);

    /// <summary>
    /// Level and prestige use -1 when unknown. HasLevel accepts any non-negative level.
    /// </summary>
    public const int UnknownLevel = -1;

    public readonly PresenceStatus Status;
    public readonly int BiomeId;
    public readonly int Level;
    public readonly int Prestige;
    public readonly Appearance Appearance;

    public PresenceInfo(PresenceStatus status, int biomeId, int level, int prestige)
        : this(status, biomeId, level, prestige, Appearance.None)
    { }

    public PresenceInfo(PresenceStatus status, int biomeId, int level, int prestige, Appearance appearance)
    {
        Status = status;
        BiomeId = biomeId;
        Level = level;
        Prestige = prestige;
        Appearance = appearance;
    }

    /// <summary>
    /// Away counts as online, the same as Online.
    /// </summary>
    public bool IsOnline => Status == PresenceStatus.Online || Status == PresenceStatus.Away;

    public bool HasLevel => Level >= 0;

    /// <summary>
    /// Every field, Appearance included, must match, so any single change makes two snapshots
    /// differ.
    /// </summary>
    public bool Matches(PresenceInfo other)
        => Status == other.Status && BiomeId == other.BiomeId && Level == other.Level && Prestige == other.Prestige
            && Appearance.Equals(other.Appearance);
}
