using System.Collections.Generic;
using SocialSystem.Core;
using UnityEngine;

namespace SocialSystem.Testing
{
    // A fake character that acts like a connected player from the server's
    // point of view: it has the same identity a player would and can receive
    // friend requests and party invitations. It has no body or input.
    internal sealed class VirtualCharacter
    {
        /// <summary>
        /// Prefabs are referenced by the stable hash of their name.
        /// </summary>
        private static int Hash(string prefabName) => prefabName.GetStableHashCode();

        // Picked by name so test characters tend to look different from
        // each other.
        private static readonly Appearance[] Looks =
        {
            new Appearance(0, new Vector3(1f, 1f, 1f), new Vector3(0.9f, 0.7f, 0.4f), Hash("Hair3"), Hash("Beard5"),
                0, 0, 0, 0, 0),
            new Appearance(0, new Vector3(0.85f, 0.7f, 0.6f), new Vector3(0.6f, 0.25f, 0.1f), Hash("Hair8"), Hash("Beard12"),
                Hash("HelmetBronze"), Hash("ArmorBronzeChest"), Hash("CapeTrollHide"), 0, 1),
            new Appearance(1, new Vector3(0.75f, 0.6f, 0.5f), new Vector3(0.25f, 0.15f, 0.1f), Hash("Hair14"), 0,
                0, Hash("ArmorLeatherChest"), Hash("CapeDeerHide"), 0, 1),
        };

        public VirtualCharacter(CharacterRef character, long sessionId, int mapSlot)
        {
            Character = character;
            SessionId = sessionId;
            MapSlot = mapSlot;
            // Masking with int.MaxValue clears the sign bit, so a negative hash still gives an
            // index from 0 to 2. The same name always gets the same look.
            Appearance = Looks[(character.Name.GetStableHashCode() & int.MaxValue) % Looks.Length];
        }

        public Appearance Appearance { get; }
        public CharacterRef Character { get; }
        public long SessionId { get; }
        public int MapSlot { get; }
        public bool IsOnline { get; set; }

        /// <summary>
        /// A new character starts with status online, auto-accepting, at level 10 and with full
        /// health.
        /// </summary>
        public PresenceStatus Status { get; set; } = PresenceStatus.Online;
        public bool AutoAccept { get; set; } = true;
        public int Prestige { get; set; }
        // Stands in for the real client's level report.
        public int Level { get; set; } = 10;
        public MemberVitals Vitals { get; set; } = new MemberVitals(100f, 100f, false);
        public HashSet<long> Friends { get; } = new HashSet<long>();

        /// <summary>
        /// Each of these is cleared by the accept or decline command that answers it.
        /// </summary>
        public CharacterRef? PendingFriendRequest { get; set; }
        public CharacterRef? PendingPartyInvite { get; set; }
        public int? PendingGuildInvite { get; set; }
        public int? PendingReadyCheck { get; set; }
    }
}
