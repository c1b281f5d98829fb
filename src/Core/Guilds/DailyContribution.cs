/*
 * Pairs a day number with the amount spent on that day.
 */
namespace SocialSystem.Core.Guilds;

public readonly struct DailyContribution
{
    public DailyContribution(long day, long amount)
    {
        Day = day;
        Amount = amount;
    }

    public long Day { get; }

    public long Amount { get; }
}
