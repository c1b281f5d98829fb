#nullable enable
namespace SocialSystem.Integration;

/// <summary>
/// Reads the SkillsReworked level and prestige out of a character ZDO. The player ZDO is
/// what every peer's copy of that player carries, so these are everyone's numbers and not
/// just this machine's.
/// </summary>
internal static class ProgressionZdo
{
    public const string LevelKey = "SkillsReworked_Level";
    public const string PrestigeKey = "SkillsReworked_Prestige";
    static readonly int LevelHash = LevelKey.GetStableHashCode();
    static readonly int PrestigeHash = PrestigeKey.GetStableHashCode();

    /// <summary>Returns false for a character that has no recorded level.</summary>
    public static bool TryRead(ZDO? zdo, out int level, out int prestige)
    {
        // On a false return both values are -1.
        prestige = -1;
        if (zdo == null || !zdo.GetInt(LevelHash, out level))
        {
            level = -1;
            return false;
        }
        // A level without a prestige entry reports prestige 0. A value of -1 appears only when
        // TryRead returns false.
        if (!zdo.GetInt(PrestigeHash, out prestige)) prestige = 0;
        return true;
    }
}
