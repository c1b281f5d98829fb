/*
 * Each Tick either hides the overlay or brings it up to date with the party. Tick first checks the
 * setting, party membership, the local player and the Hud. It then builds the root lazily under
 * the Hud's root object, applies the configured offset and scale, and copies the members leader
 * first into Others, passing the local player's id. Frames form a pool, one per list index: they
 * are added as needed, never destroyed by Tick, and hidden when surplus. Register must be called
 * for localisation changes to reach the frames' texts.
 */
using System.Collections.Generic;
using SocialSystem.Client;
using SocialSystem.Core;
using SocialSystem.Localization;
using UnityEngine;

namespace SocialSystem.UI
{
    // The party shown over the world, without the communication panel.
    // Parent: Hud.m_rootObject - game content, hidden when the player hides
    // the interface. Local-only, never replicated.
    internal static class PartyHud
    {
        /// <summary>
        /// Frame i sits at y = -i * (46 + 4), so the third frame (index 2) starts 100 units below
        /// the root's top.
        /// </summary>
        private const float FrameSpacing = 4f;
        private const float FrameHeight = 46f;

        /// <summary>
        /// Null until EnsureBuilt runs; Destroy sets it back to null.
        /// </summary>
        private static RectTransform _root;

        private static readonly List<Frame> Frames = new List<Frame>();

        /// <summary>
        /// Refilled on every Tick rather than allocated anew.
        /// </summary>
        private static readonly List<PartyMemberInfo> Others = new List<PartyMemberInfo>();

        private sealed class Frame
        {
            public GameObject Root;
            public PartyMemberView View;
        }

        // The frames' texts are rebuilt when the catalogue changes.
        public static void Register()
        {
            // The handler walks Frames as it stands when fired, so frames built after registration
            // are covered as well.
            Localization.SocialLocalization.Updated += () =>
            {
                foreach (Frame frame in Frames)
                {
                    frame.View.InvalidateTexts();
                }
            };
        }

        public static void Tick()
        {
            SocialClient client = SocialClient.Instance;
            PartySnapshot party = client.Party;

            bool shows = SocialConfig.ShowPartyHud && party.IsInParty && Player.m_localPlayer != null && Hud.instance != null;
            if (!shows)
            {
                // Hidden rather than destroyed, so the frames are reused when the party shows
                // again.
                if (_root != null && _root.gameObject.activeSelf)
                {
                    _root.gameObject.SetActive(false);
                }

                return;
            }

            // False while the Hud has no root object; nothing is drawn on this tick.
            if (!EnsureBuilt())
            {
                return;
            }

            if (!_root.gameObject.activeSelf)
            {
                _root.gameObject.SetActive(true);
            }

            // Reapplied on every tick, so changed settings take effect without a rebuild.
            _root.anchoredPosition = SocialConfig.PartyHudOffset;
            _root.localScale = new Vector3(SocialConfig.PartyHudScale, SocialConfig.PartyHudScale, 1f);

            party.CopyMembersLeaderFirst(Others, SocialClient.LocalPlayerId);
            EnsureFrameCount(Others.Count);

            for (int i = 0; i < Others.Count; i++)
            {
                PartyMemberInfo member = Others[i];
                PartyMemberView view = Frames[i].View;
                // Bound again each tick, since after a roster change frame i may stand for a
                // different member.
                view.Bind(member, party.IsLeader(member.Character.PlayerId), member.Character.Name);
                view.Tick(client);
            }
        }

        public static void Destroy()
        {
            if (_root != null)
            {
                Object.Destroy(_root.gameObject);
            }

            _root = null;
            Frames.Clear();
        }

        private static bool EnsureBuilt()
        {
            Transform parent = Hud.instance.m_rootObject != null ? Hud.instance.m_rootObject.transform : null;
            if (parent == null)
            {
                return false;
            }

            // A root under a different parent, or one Unity has destroyed, fails this test and is
            // rebuilt; Destroy also clears Frames, so old frames are never reused under the new
            // root.
            if (_root != null && _root.parent == parent)
            {
                return true;
            }

            Destroy();

            GameObject go = new GameObject("SocialSystem_PartyHud", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            _root = (RectTransform)go.transform;

            // Anchored at the middle of the left edge with a top-left pivot, so frames stack
            // downward from there; the root's own height stays 0.
            _root.anchorMin = SocialUiFactory.MiddleLeft;
            _root.anchorMax = SocialUiFactory.MiddleLeft;
            _root.pivot = SocialUiFactory.TopLeft;
            _root.sizeDelta = new Vector2(PartyMemberView.Width, 0f);

            return true;
        }

        private static void EnsureFrameCount(int count)
        {
            // The pool only grows; frames beyond count are switched off in the loop below.
            while (Frames.Count < count)
            {
                Frames.Add(BuildFrame(Frames.Count));
            }

            for (int i = 0; i < Frames.Count; i++)
            {
                bool active = i < count;
                if (Frames[i].Root.activeSelf != active)
                {
                    Frames[i].Root.SetActive(active);
                }
            }
        }

        private static Frame BuildFrame(int index)
        {
            GameObject go = new GameObject("Member_" + index, typeof(RectTransform));
            go.transform.SetParent(_root, false);
            SocialUiFactory.Place(go, SocialUiFactory.TopLeft, new Vector2(0f, -index * (FrameHeight + FrameSpacing)), new Vector2(PartyMemberView.Width, FrameHeight));

            return new Frame
            {
                Root = go,
                View = PartyMemberView.Create(go.transform, true)
            };
        }
    }
}
