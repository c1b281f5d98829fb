namespace SocialSystem.Core.Guilds;

public static class GuildContributions
{
    public const int Min = 1;
    public const int Max = 31968;

    public const float CooldownSeconds = 5f;

    /// <summary>Största tiopotens vars tiodubbla inte överstiger en tiondel av taket, minst 1.</summary>
    public static int StepFor(int max)
    {
        // With max 31968, a tenth is 3196 and the step grows 1, 10, 100, 1000, so the result is
        // 1000. Any max below 100 gives 1.
        int step = 1;
        while (step * 10 <= max / 10)
        {
            step *= 10;
        }
        return step;
    }
}
