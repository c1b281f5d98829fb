/*
 * Extension methods on ZPackage that write and read each social message part: characters, presence
 * and looks, guild state, the directory, invites, elections, payments and vitals. Each Write has a
 * Read that consumes the same fields in the same order. Some parts nest inside others: presence
 * ends with an appearance, and invites embed a character. Reads cap list preallocation at the
 * bytes left in the package, and they map unknown rank or phase numbers to the default value.
 */
#nullable enable
using System;
using System.Collections.Generic;
using SocialSystem.Core;
using SocialSystem.Core.Guilds;
using UnityEngine;

namespace SocialSystem.Networking;

/// <summary>
/// The wire format of the social protocol. Values travel through
/// <see cref="ZPackage"/>.
/// Each encode must have a matching decode, byte for byte, in the same order —
/// there is no length or type tag, so a mismatch silently misreads every field after it.
/// </summary>
internal static class PackageCodec
{
    public static void WriteCharacter(this ZPackage pkg, CharacterRef character)
    {
        // A default CharacterRef has a null Name, so the null check keeps the string write valid.
        pkg.Write(character.PlayerId);
        pkg.Write(character.Name ?? string.Empty);
    }

    public static CharacterRef ReadCharacter(this ZPackage pkg)
    {
        long id = pkg.ReadLong();
        string name = pkg.ReadString();
        // An id of 0 passes through and gives a ref whose IsValid is false.
        return new CharacterRef(id, name);
    }

    public static void WritePresence(this ZPackage pkg, long playerId, PresenceInfo presence)
    {
        pkg.Write(playerId);
        // The enum travels as its int value and is cast straight back on read.
        pkg.Write((int)presence.Status);
        pkg.Write(presence.BiomeId);
        pkg.Write(presence.Level);
        pkg.Write(presence.Prestige);
        // The appearance comes last, so its variable length (one int or the full record) ends the
        // presence record.
        pkg.WriteAppearance(presence.Appearance);
    }

    public static void ReadPresence(this ZPackage pkg, out long playerId, out PresenceInfo presence)
    {
        playerId = pkg.ReadLong();
        var status = (PresenceStatus)pkg.ReadInt();
        int biome = pkg.ReadInt();
        int level = pkg.ReadInt();
        int prestige = pkg.ReadInt();
        var appearance = pkg.ReadAppearance();
        presence = new PresenceInfo(status, biome, level, prestige, appearance);
    }

    /// <summary>One character's look. An unknown look is a single -1.</summary>
    public static void WriteAppearance(this ZPackage pkg, Appearance appearance)
    {
        // The model slot also marks the record. An unknown look writes only -1, so Appearance.None
        // costs a single int.
        pkg.Write(appearance.IsKnown ? appearance.Model : -1);
        if (!appearance.IsKnown) return;
        pkg.Write(appearance.SkinColor);
        pkg.Write(appearance.HairColor);
        pkg.Write(appearance.HairHash);
        pkg.Write(appearance.BeardHash);
        pkg.Write(appearance.HelmetHash);
        pkg.Write(appearance.ChestHash);
        pkg.Write(appearance.ShoulderHash);
        pkg.Write(appearance.ShoulderVariant);
        pkg.Write(appearance.ShoulderQuality);
    }

    public static Appearance ReadAppearance(this ZPackage pkg)
    {
        int model = pkg.ReadInt();
        // Any negative model ends the record, matching the writer's early return.
        if (model < 0) return Appearance.None;
        var skin = pkg.ReadVector3();
        var hair = pkg.ReadVector3();
        int hairHash = pkg.ReadInt();
        int beardHash = pkg.ReadInt();
        int helmetHash = pkg.ReadInt();
        int chestHash = pkg.ReadInt();
        int shoulderHash = pkg.ReadInt();
        int shoulderVariant = pkg.ReadInt();
        int shoulderQuality = pkg.ReadInt();
        return new Appearance(model, skin, hair,
            hairHash, beardHash, helmetHash, chestHash,
            shoulderHash, shoulderVariant, shoulderQuality);
    }

    public static void WritePayment(this ZPackage pkg, GuildPayment payment)
    {
        pkg.Write(payment.Id);
        pkg.Write(payment.Amount);
    }

    /// <summary>
    /// C# evaluates arguments left to right, so the id is read before the amount, matching the
    /// write order.
    /// </summary>
    public static GuildPayment ReadPayment(this ZPackage pkg)
        => new GuildPayment(pkg.ReadInt(), pkg.ReadInt());

    /// <summary>
    /// Header, then the member rows, then who left. One shape serves the full
    /// snapshot and the deltas.
    /// </summary>
    public static void WriteGuildState(this ZPackage pkg, GuildView head, bool full,
        IReadOnlyList<GuildMemberView> rows, IReadOnlyList<long> removed)
    {
        // The header order is id, full flag, name, message, total and creation time. The reader at
        // 595-597 depends on this exact order.
        pkg.Write(head.Id);
        pkg.Write(full);
        pkg.Write(head.Name ?? string.Empty);
        pkg.Write(head.Message ?? string.Empty);
        pkg.Write(head.TotalContributed);
        pkg.Write(head.CreatedAt);
        // The row count comes before the rows, and each row has seven fields.
        pkg.Write(rows.Count);
        foreach (var m in rows)
        {
            pkg.Write(m.PlayerId);
            pkg.Write(m.Name ?? string.Empty);
            pkg.Write((int)m.Rank);
            pkg.Write(m.JoinedAt);
            pkg.Write(m.LastSeen);
            pkg.Write(m.Contributed);
            pkg.Write(m.Level);
        }
        // Departed member ids follow the rows as a counted run of longs.
        pkg.Write(removed.Count);
        foreach (long id in removed) pkg.Write(id);
    }

    public static void ReadGuildState(this ZPackage pkg, out bool full, out GuildView head,
        out List<GuildMemberView> rows, out List<long> removed)
    {
        int id = pkg.ReadInt();
        full = pkg.ReadBool();
        // This relies on left-to-right argument evaluation. Name, message, total and creation time
        // are read in the order they were written, so reordering the constructor's parameters
        // would misread them.
        head = new GuildView(id, pkg.ReadString(), pkg.ReadString(), pkg.ReadLong(), pkg.ReadLong());
        int count = pkg.ReadInt();
        // Capacity only sizes the list. The loop still runs count times. A count of 1,000,000 with
        // 40 bytes left reserves 40, and a negative count reserves 0 and skips the loop.
        rows = new List<GuildMemberView>(Capacity(pkg, count));
        for (int i = 0; i < count; i++)
        {
            long player = pkg.ReadLong();
            string name = pkg.ReadString();
            // A rank outside 0 to 3 becomes the default rank, and the rest of the row is still
            // read.
            var rank = ReadRank(pkg);
            long joined = pkg.ReadLong();
            long lastSeen = pkg.ReadLong();
            long contributed = pkg.ReadLong();
            int level = pkg.ReadInt();
            rows.Add(new GuildMemberView(player, name, rank, joined, lastSeen, contributed, level));
        }
        int removedCount = pkg.ReadInt();
        removed = new List<long>(Capacity(pkg, removedCount));
        for (int i = 0; i < removedCount; i++) removed.Add(pkg.ReadLong());
    }

    /// <summary>Every guild's standing, with each member's id and rank.</summary>
    public static void WriteGuildDirectory(this ZPackage pkg, bool available,
        IReadOnlyCollection<Guild> guilds)
    {
        // The availability flag comes first, then each guild's id, name, total, member count and
        // one id and rank pair per member.
        pkg.Write(available);
        pkg.Write(guilds.Count);
        foreach (var guild in guilds)
        {
            pkg.Write(guild.Id);
            pkg.Write(guild.Name ?? string.Empty);
            pkg.Write(guild.TotalContributed);
            pkg.Write(guild.Members.Count);
            foreach (var m in guild.Members)
            {
                pkg.Write(m.PlayerId);
                pkg.Write((int)m.Rank);
            }
        }
    }

    public static Dictionary<long, GuildDirectoryEntry> ReadGuildDirectory(this ZPackage pkg,
        out bool available, out Dictionary<int, GuildDirectoryGuild> guilds)
    {
        available = pkg.ReadBool();
        // Membership is flattened to one entry per player. When a player id appears under two
        // guilds, the later guild overwrites the earlier one.
        var byPlayer = new Dictionary<long, GuildDirectoryEntry>();
        int count = pkg.ReadInt();
        guilds = new Dictionary<int, GuildDirectoryGuild>(Capacity(pkg, count));
        for (int i = 0; i < count; i++)
        {
            int id = pkg.ReadInt();
            // Name and total are read in argument order, right after the id. A repeated guild id
            // replaces the earlier entry.
            guilds[id] = new GuildDirectoryGuild(id, pkg.ReadString(), pkg.ReadLong());
            int members = pkg.ReadInt();
            for (int j = 0; j < members; j++)
            {
                long player = pkg.ReadLong();
                var rank = ReadRank(pkg);
                // The player's guild id and rank are stored, but not their name.
                byPlayer[player] = new GuildDirectoryEntry(id, rank);
            }
        }
        return byPlayer;
    }

    /// <summary>
    /// Each invite is a guild id, guild name, the inviter as a character record (id then name), and
    /// an expiry.
    /// </summary>
    public static void WriteGuildInvites(this ZPackage pkg, IReadOnlyList<GuildInviteView> invites)
    {
        pkg.Write(invites.Count);
        foreach (var invite in invites)
        {
            pkg.Write(invite.GuildId);
            pkg.Write(invite.GuildName ?? string.Empty);
            pkg.WriteCharacter(invite.Inviter);
            pkg.Write(invite.ExpiresAt);
        }
    }

    public static List<GuildInviteView> ReadGuildInvites(this ZPackage pkg)
    {
        int count = pkg.ReadInt();
        var invites = new List<GuildInviteView>(Capacity(pkg, count));
        for (int i = 0; i < count; i++)
        {
            int guildId = pkg.ReadInt();
            string guildName = pkg.ReadString();
            var inviter = pkg.ReadCharacter();
            long expiresAt = pkg.ReadLong();
            invites.Add(new GuildInviteView(guildId, guildName, inviter, expiresAt));
        }
        return invites;
    }

    public static void WriteGuildElection(this ZPackage pkg, GuildElectionView view)
    {
        // Scalar fields come first, then the counted candidate ids, the voter and vote figures,
        // and the optional last outcome at the end.
        pkg.Write(view.GuildId);
        pkg.Write((int)view.Phase);
        pkg.Write(view.PhaseEndsAt);
        pkg.Write(view.RestUntil);
        pkg.Write(view.Petitions);
        pkg.Write(view.PetitionsNeeded);
        pkg.Write(view.OwnPetition);
        pkg.Write((int)view.Criteria);
        pkg.Write(view.MemberFrom);
        pkg.Write(view.LongEnoughFrom);
        pkg.Write(view.Candidates.Count);
        foreach (long id in view.Candidates) pkg.Write(id);
        pkg.Write(view.Voters);
        pkg.Write(view.Votes);
        pkg.Write(view.OnVoterList);
        pkg.Write(view.OwnVote);
        pkg.WriteElectionOutcome(view.LastElection);
    }

    static void WriteElectionOutcome(this ZPackage pkg, ElectionOutcome? outcome)
    {
        // The presence flag comes first. A missing outcome is one bool with no body.
        pkg.Write(outcome != null);
        if (outcome == null) return;
        pkg.Write(outcome.Candidates.Count);
        foreach (var candidate in outcome.Candidates)
        {
            pkg.Write(candidate.PlayerId);
            pkg.Write(candidate.Name ?? string.Empty);
            pkg.Write(candidate.Votes);
        }
        pkg.Write(outcome.WinnerId);
        pkg.Write(outcome.Voters);
        pkg.Write(outcome.Votes);
        pkg.Write(outcome.Unopposed);
    }

    static ElectionOutcome? ReadElectionOutcome(this ZPackage pkg)
    {
        // A false flag means no outcome was sent, and the reader returns null without reading
        // further.
        if (!pkg.ReadBool()) return null;
        int count = pkg.ReadInt();
        var candidates = new List<CandidateVotes>(Capacity(pkg, count));
        for (int i = 0; i < count; i++)
            candidates.Add(new CandidateVotes(pkg.ReadLong(), pkg.ReadString(), pkg.ReadInt()));
        long winnerId = pkg.ReadLong();
        int voters = pkg.ReadInt();
        int votes = pkg.ReadInt();
        bool unopposed = pkg.ReadBool();
        return new ElectionOutcome(candidates, winnerId, voters, votes, unopposed);
    }

    public static GuildElectionView ReadGuildElection(this ZPackage pkg)
    {
        int guildId = pkg.ReadInt();
        var phase = ReadPhase(pkg);
        long phaseEndsAt = pkg.ReadLong();
        long restUntil = pkg.ReadLong();
        int petitions = pkg.ReadInt();
        int petitionsNeeded = pkg.ReadInt();
        bool ownPetition = pkg.ReadBool();
        // Only the five known flags (All) are kept, so a sender's higher flags are dropped. For
        // example, 37 reads as 5.
        var criteria = (PetitionCriteria)(pkg.ReadInt() & (int)PetitionCriteria.All);
        long memberFrom = pkg.ReadLong();
        long longEnoughFrom = pkg.ReadLong();
        int candidateCount = pkg.ReadInt();
        var candidates = new List<long>(Capacity(pkg, candidateCount));
        for (int i = 0; i < candidateCount; i++) candidates.Add(pkg.ReadLong());
        int voters = pkg.ReadInt();
        int votes = pkg.ReadInt();
        bool onVoterList = pkg.ReadBool();
        long ownVote = pkg.ReadLong();
        var outcome = pkg.ReadElectionOutcome();
        return new GuildElectionView(guildId, phase, phaseEndsAt, restUntil, petitions, petitionsNeeded,
            ownPetition, criteria, memberFrom, longEnoughFrom, candidates, voters, votes, onVoterList, ownVote, outcome);
    }

    /// <summary>
    /// Room to reserve for a counted run: every element takes at least one byte, so a count
    /// larger than what is left in the package is never reserved in full.
    /// </summary>
    static int Capacity(ZPackage pkg, int count)
        => Math.Max(0, Math.Min(count, pkg.Size() - pkg.GetPos()));

    /// <summary>A member with a rank the build has not heard of reads as the default one.</summary>
    static GuildRank ReadRank(ZPackage pkg)
    {
        // Ranks 0 to 3 are kept. Any other value, such as 7, reads as the rank with value 0.
        int rank = pkg.ReadInt();
        return rank is >= 0 and <= 3 ? (GuildRank)rank : default(GuildRank);
    }

    static ElectionPhase ReadPhase(ZPackage pkg)
    {
        int phase = pkg.ReadInt();
        // Phases 0 to 2 are kept. Any other value reads as the phase with value 0.
        return phase is >= 0 and <= 2 ? (ElectionPhase)phase : default(ElectionPhase);
    }

    public static void WriteVitals(this ZPackage pkg, MemberVitals vitals)
    {
        // Values are written exactly as held. Nothing is clamped here, and MemberVitals.Sanitized
        // is what bounds them.
        pkg.Write(vitals.Health);
        pkg.Write(vitals.MaxHealth);
        pkg.Write(vitals.IsDead);
    }

    public static MemberVitals ReadVitals(this ZPackage pkg)
    {
        float health = pkg.ReadSingle();
        float maxHealth = pkg.ReadSingle();
        bool isDead = pkg.ReadBool();
        // The result carries whatever numbers arrived, including NaN or a health above its
        // maximum.
        return new MemberVitals(health, maxHealth, isDead);
    }
}
