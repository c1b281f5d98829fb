/*
 * Saves and loads a world's guild book in a fixed binary layout. Write emits a header, the
 * version, the world id and the next id. It then writes each guild with its members and election
 * state, then the open invites and the day's contributions. Read walks the same fields in the same
 * order and rebuilds the book through GuildBook.FromParts, so a field added on one side must be
 * added at the same spot on the other, with Version raised. Every count and text length read is
 * checked against a ceiling before use, and malformed or truncated input ends as
 * InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SocialSystem.Core.Guilds
{
    /// <summary>
    /// Everything about guilds that a world has to keep - its guilds, their members, whose invite is out,
    /// and who has contributed what today - written together with the world's id.
    /// The layout is written out deliberately rather than taken from a generic serializer; <see cref="Read"/>
    /// accepts only the current <see cref="Version"/>.
    /// </summary>
    public static class GuildFile
    {
        /// <summary>
        /// Read refuses any file whose version differs from this one, older ones included, so
        /// raising it makes every existing file unreadable by this code.
        /// </summary>
        public const int Version = 4;

        /// <summary>
        /// Ceilings for counts read from the file; a count outside zero to its ceiling is rejected
        /// before a list of that size is reserved. MaxMembers also bounds petitions, voters,
        /// candidates, votes and the numbers stored in an outcome.
        /// </summary>
        private const int MaxGuilds = 100000;
        private const int MaxMembers = 1000;
        private const int MaxInvites = 2000000;
        private const int MaxDailyContributions = 100000000;
        /// <summary>
        /// Text limits are in UTF-8 bytes, not characters: four bytes per char is a generous bound,
        /// so a 24-char guild name may take up to 96 bytes on disk.
        /// </summary>
        private const int MaxUtf8BytesPerChar = 4;
        private const int MaxNameBytes = GuildRules.NameMax * MaxUtf8BytesPerChar;
        private const int MaxMessageBytes = GuildRules.MessageMax * MaxUtf8BytesPerChar;
        private const int MaxCharacterNameBytes = GuildRules.CharacterNameMax * MaxUtf8BytesPerChar;
        private const int MaxPlatformIdBytes = 256;

        /// <summary>
        /// Seven ASCII bytes that open every file; Read compares them before reading anything else.
        /// </summary>
        private static readonly byte[] Header = Encoding.ASCII.GetBytes("SSGUILD");

        public static void Write(Stream stream, GuildBook book, long worldUid)
        {
            // leaveOpen is true, so disposing the writer flushes it but leaves the stream to the
            // caller; the same holds for the reader in Read.
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write(Header);
                writer.Write(Version);
                writer.Write(worldUid);
                writer.Write(book.NextId);
                writer.Write(book.Guilds.Count);
                foreach (Guild guild in book.Guilds)
                {
                    writer.Write(guild.Id);
                    // Null texts are written as empty strings, so they read back as empty, not
                    // null. Each string goes out with BinaryWriter's 7-bit length prefix, which
                    // ReadText decodes.
                    writer.Write(guild.Name ?? string.Empty);
                    writer.Write(guild.Message ?? string.Empty);
                    writer.Write(guild.CreatedAt);
                    writer.Write(guild.TotalContributed);
                    writer.Write(guild.KickDay);
                    writer.Write(guild.KicksToday);
                    writer.Write(guild.Members.Count);
                    foreach (GuildMember member in guild.Members)
                    {
                        writer.Write(member.PlayerId);
                        writer.Write(member.Name ?? string.Empty);
                        writer.Write(member.PlatformId ?? string.Empty);
                        writer.Write((int)member.Rank);
                        writer.Write(member.JoinedAt);
                        writer.Write(member.LastSeen);
                        writer.Write(member.Contributed);
                        // Member fields must keep this order: Read pulls LastSeen, Contributed and
                        // Level in this sequence through the member's object initializer.
                        writer.Write(member.Level);
                    }
                    // The election follows the members because Read checks each candidate against
                    // the members already read.
                    WriteElection(writer, guild);
                }
                writer.Write(book.Invites.Count);
                foreach (GuildInvite invite in book.Invites)
                {
                    writer.Write(invite.GuildId);
                    writer.Write(invite.PlayerId);
                    writer.Write(invite.InviterId);
                    writer.Write(invite.ExpiresAt);
                    // No null fallback is needed here: GuildInvite's constructor already turns a
                    // null platform id into an empty string.
                    writer.Write(invite.PlatformId);
                }
                writer.Write(book.DailyContributions.Count);
                foreach (KeyValuePair<string, DailyContribution> pair in book.DailyContributions)
                {
                    writer.Write(pair.Key);
                    writer.Write(pair.Value.Day);
                    writer.Write(pair.Value.Amount);
                }
            }
        }

        public static GuildBook Read(Stream stream, out long worldUid)
        {
            try
            {
                using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
                {
                    // ReadBytes returns fewer bytes at the end of the stream instead of throwing,
                    // and Same then fails on length, so a file shorter than the header is reported
                    // as not a guild file.
                    byte[] header = reader.ReadBytes(Header.Length);
                    if (!Same(header, Header))
                    {
                        throw new InvalidDataException("not a guild file");
                    }
                    int version = reader.ReadInt32();
                    if (version != Version)
                    {
                        throw new InvalidDataException($"unknown guild file version {version}");
                    }
                    // The out value is set here; if reading fails later, the caller gets the
                    // exception and no book.
                    worldUid = reader.ReadInt64();
                    int nextId = reader.ReadInt32();

                    int guildCount = Count(reader, MaxGuilds);
                    var guilds = new List<Guild>(guildCount);
                    for (var g = 0; g < guildCount; g++)
                    {
                        int id = reader.ReadInt32();
                        string name = ReadText(reader, MaxNameBytes);
                        string message = ReadText(reader, MaxMessageBytes);
                        // Object initializer assignments run in text order, so CreatedAt (the
                        // constructor argument), TotalContributed, KickDay and KicksToday are read
                        // in the order Write wrote them; reordering these lines changes what the
                        // file means.
                        var guild = new Guild(id, name, reader.ReadInt64())
                        {
                            Message = message,
                            TotalContributed = reader.ReadInt64(),
                            KickDay = reader.ReadInt64(),
                            KicksToday = reader.ReadInt32()
                        };
                        int members = Count(reader, MaxMembers);
                        int jarls = 0;
                        for (var m = 0; m < members; m++)
                        {
                            long playerId = reader.ReadInt64();
                            string memberName = ReadText(reader, MaxCharacterNameBytes);
                            string platformId = ReadText(reader, MaxPlatformIdBytes);
                            int rank = reader.ReadInt32();
                            // This range check relies on Newcomer and Jarl being the lowest and
                            // highest rank values.
                            if (rank < (int)GuildRank.Newcomer || rank > (int)GuildRank.Jarl)
                            {
                                throw new InvalidDataException($"unknown rank {rank}");
                            }
                            if (rank == (int)GuildRank.Jarl)
                            {
                                jarls++;
                            }
                            long joinedAt = reader.ReadInt64();
                            var member = new GuildMember(playerId, memberName, platformId, (GuildRank)rank, joinedAt)
                            {
                                LastSeen = reader.ReadInt64(),
                                Contributed = reader.ReadInt64(),
                                Level = reader.ReadInt32()
                            };
                            guild.Members.Add(member);
                        }
                        // Exactly one Jarl is required per guild; a guild with none or with two is
                        // rejected as a whole file.
                        if (jarls != 1)
                        {
                            throw new InvalidDataException($"guild {id} has {jarls} Jarls");
                        }
                        // Runs after the member loop so that candidate ids can be checked against
                        // this guild's members.
                        ReadElection(reader, guild);
                        guilds.Add(guild);
                    }

                    int inviteCount = Count(reader, MaxInvites);
                    var invites = new List<GuildInvite>(inviteCount);
                    for (var i = 0; i < inviteCount; i++)
                    {
                        // Constructor arguments are evaluated left to right, matching the write
                        // order: guild id, player id, inviter id, expiry, platform id.
                        invites.Add(new GuildInvite(reader.ReadInt32(), reader.ReadInt64(),
                            reader.ReadInt64(), reader.ReadInt64(), ReadText(reader, MaxPlatformIdBytes)));
                    }

                    int todayCount = Count(reader, MaxDailyContributions);
                    var today = new List<KeyValuePair<string, DailyContribution>>();
                    for (var c = 0; c < todayCount; c++)
                    {
                        today.Add(new KeyValuePair<string, DailyContribution>(ReadText(reader, MaxPlatformIdBytes),
                            new DailyContribution(reader.ReadInt64(), reader.ReadInt64())));
                    }
                    return GuildBook.FromParts(nextId, guilds, invites, today);
                }
            }
            catch (EndOfStreamException ex)
            {
                // A file cut off mid-field ends as the same InvalidDataException type as other
                // malformed input, with the original kept as the inner exception.
                throw new InvalidDataException("guild file is cut off", ex);
            }
        }

        private static void WriteElection(BinaryWriter writer, Guild guild)
        {
            // Rest time, last outcome and petitions are written whether or not an election runs; a
            // bool then marks whether a running election follows.
            writer.Write(guild.ElectionRestUntil);
            WriteOutcome(writer, guild.LastElection);
            writer.Write(guild.Petitions.Count);
            foreach (string platformId in guild.Petitions)
            {
                writer.Write(platformId);
            }
            GuildElection election = guild.Election;
            writer.Write(election != null);
            if (election == null) return;
            writer.Write((int)election.Phase);
            writer.Write(election.PhaseStartedAt);
            writer.Write(election.Voters.Count);
            foreach (string platformId in election.Voters)
            {
                writer.Write(platformId);
            }
            writer.Write(election.Candidates.Count);
            foreach (long playerId in election.Candidates)
            {
                writer.Write(playerId);
            }
            writer.Write(election.Votes.Count);
            foreach (KeyValuePair<string, long> vote in election.Votes)
            {
                writer.Write(vote.Key);
                writer.Write(vote.Value);
            }
        }

        private static void ReadElection(BinaryReader reader, Guild guild)
        {
            guild.ElectionRestUntil = reader.ReadInt64();
            guild.LastElection = ReadOutcome(reader);
            int petitionCount = Count(reader, MaxMembers);
            for (var i = 0; i < petitionCount; i++)
            {
                guild.Petitions.Add(ReadText(reader, MaxPlatformIdBytes));
            }
            if (!reader.ReadBoolean()) return;
            int phase = reader.ReadInt32();
            // Only Candidacy and Voting are accepted for a running election; any other stored
            // phase, None included, is rejected.
            if (phase != (int)ElectionPhase.Candidacy && phase != (int)ElectionPhase.Voting)
            {
                throw new InvalidDataException($"unknown election phase {phase}");
            }
            // The constructor argument is PhaseStartedAt, read right after the phase, as Write
            // wrote it.
            var election = new GuildElection(reader.ReadInt64()) { Phase = (ElectionPhase)phase };
            int voters = Count(reader, MaxMembers);
            for (var i = 0; i < voters; i++)
            {
                election.Voters.Add(ReadText(reader, MaxPlatformIdBytes));
            }
            int candidates = Count(reader, MaxMembers);
            for (var i = 0; i < candidates; i++)
            {
                long playerId = reader.ReadInt64();
                // Candidates must already be members of this guild; Leader and Outcome would
                // otherwise skip such ids.
                if (guild.Find(playerId) == null)
                {
                    throw new InvalidDataException($"candidate {playerId} is no member");
                }
                election.Candidates.Add(playerId);
            }
            int votes = Count(reader, MaxMembers);
            for (var i = 0; i < votes; i++)
            {
                election.Votes[ReadText(reader, MaxPlatformIdBytes)] = reader.ReadInt64();
            }
            guild.Election = election;
        }

        private static void WriteOutcome(BinaryWriter writer, ElectionOutcome outcome)
        {
            // A leading bool marks whether a last outcome exists; ReadOutcome returns null when it
            // is false.
            writer.Write(outcome != null);
            if (outcome == null) return;
            writer.Write(outcome.Candidates.Count);
            foreach (CandidateVotes candidate in outcome.Candidates)
            {
                writer.Write(candidate.PlayerId);
                writer.Write(candidate.Name ?? string.Empty);
                writer.Write(candidate.Votes);
            }
            writer.Write(outcome.WinnerId);
            writer.Write(outcome.Voters);
            writer.Write(outcome.Votes);
            writer.Write(outcome.Unopposed);
        }

        private static ElectionOutcome ReadOutcome(BinaryReader reader)
        {
            if (!reader.ReadBoolean()) return null;
            int count = Count(reader, MaxMembers);
            var candidates = new List<CandidateVotes>(count);
            for (var i = 0; i < count; i++)
            {
                // Each candidate's vote count is read through Count, so a stored count below zero
                // or above MaxMembers is rejected like any list length.
                candidates.Add(new CandidateVotes(reader.ReadInt64(), ReadText(reader, MaxCharacterNameBytes),
                    Count(reader, MaxMembers)));
            }
            // Arguments run left to right: winner id, voter count, vote count, then the unopposed
            // flag, as WriteOutcome wrote them.
            return new ElectionOutcome(candidates, reader.ReadInt64(), Count(reader, MaxMembers),
                Count(reader, MaxMembers), reader.ReadBoolean());
        }

        /// <summary>
        /// Reads a string as BinaryWriter.Write(string) stores it: a 7-bit encoded byte length,
        /// then that many UTF-8 bytes, with a ceiling checked before the bytes are read. Each
        /// length byte adds its low seven bits, and a set high bit means another byte follows; for
        /// example 0xAC then 0x02 gives 44 + 2·128 = 300.
        /// </summary>
        private static string ReadText(BinaryReader reader, int maxBytes)
        {
            var length = 0;
            var shift = 0;
            byte next;
            do
            {
                // Five length bytes are allowed (shifts 0 to 28); a sixth would shift past the
                // int, so it is refused.
                if (shift > 28)
                {
                    throw new InvalidDataException("broken text length");
                }
                next = reader.ReadByte();
                length |= (next & 0x7F) << shift;
                shift += 7;
            }
            while ((next & 0x80) != 0);
            // The fifth byte can set bit 31 and make the length negative, which this check catches
            // together with lengths above the ceiling.
            if (length < 0 || length > maxBytes)
            {
                throw new InvalidDataException($"implausible text length {length}");
            }
            // ReadBytes stops short at the end of the stream; turning that into
            // EndOfStreamException lets Read report it as a cut-off file.
            byte[] bytes = reader.ReadBytes(length);
            if (bytes.Length < length)
            {
                throw new EndOfStreamException();
            }
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Reads an int32 count and accepts it only within zero to max, so a corrupt count fails
        /// here rather than reserving a huge list.
        /// </summary>
        private static int Count(BinaryReader reader, int max)
        {
            int count = reader.ReadInt32();
            if (count < 0 || count > max)
            {
                throw new InvalidDataException($"implausible count {count}");
            }
            return count;
        }

        /// <summary>
        /// Byte-wise equality of two arrays, comparing lengths first.
        /// </summary>
        private static bool Same(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            for (var i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i]) return false;
            }
            return true;
        }
    }
}
