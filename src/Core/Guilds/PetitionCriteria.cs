using System;

namespace SocialSystem.Core.Guilds
{
    /// <summary>The conditions a member meets to petition for an election; All when every one holds.</summary>
    [Flags]
    public enum PetitionCriteria
    {
        None = 0,
        Member = 1,
        LongEnough = 2,
        NotJarl = 4,
        NotResting = 8,
        EnoughVoters = 16,
        All = Member | LongEnough | NotJarl | NotResting | EnoughVoters
    }
}
