/*
 * Rebuilds the party list from scratch on each call, first destroying the old rows and emptying
 * the rows list. Outside a party, only a hint row is shown. Inside one, each member gets a view,
 * with the local player's name marked. The leader also gets promote and kick controls on the other
 * rows. Every created view goes into rows so UpdateRows can refresh health and state between
 * rebuilds. Free slots are shaded rows with no content.
 */
using System;
using System.Collections.Generic;
using SocialSystem.Client;
using SocialSystem.Core;
using SocialSystem.Localization;
using UnityEngine;
using UnityEngine.UI;
using M2Core.UI;

namespace SocialSystem.UI
{
    // The party as its leader sees it. Unlike the character list the roster is a
    // set, so it is shown whole, in the party's own order, with free slots up to
    // the cap visible as such.
    internal static class PartyListRenderer
    {
        /// <summary>
        /// Multiplies the row's alpha: an alpha of 0.8 becomes 0.32.
        /// </summary>
        private const float FreeSlotShade = 0.4f;

        private static readonly List<PartyMemberInfo> Members = new List<PartyMemberInfo>();

        public static void RenderMembers(
            RectTransform content,
            PartySnapshot party,
            List<PartyMemberView> rows,
            int maxPartySize,
            Action<CharacterRef> onPromote,
            Action<CharacterRef> onKick,
            Func<CharacterRef, IReadOnlyList<UiMenuItem>> contextMenu)
        {
            SocialUiFactory.ClearChildren(content);
            // Cleared together with the content, so UpdateRows never ticks views whose rows were
            // destroyed.
            rows.Clear();

            if (!party.IsInParty)
            {
                SocialListRenderer.AddEmptyRow(content, SocialLocalization.T("socialsystem_ui_no_party_hint"), 92f, 230f);
                SocialUiFactory.RemoveLastRowSeparator(content);
                return;
            }

            long localPlayerId = SocialClient.LocalPlayerId;
            bool isLeader = party.IsLeader(localPlayerId);

            // Refilled on every render; passing 0 here lets the local player's own row appear,
            // which isSelf then labels.
            party.CopyMembersLeaderFirst(Members, 0);

            foreach (PartyMemberInfo member in Members)
            {
                CharacterRef character = member.Character;
                bool isSelf = character.PlayerId == localPlayerId;

                RectTransform row = SocialUiFactory.CreateRow(content, "Member_" + character.PlayerId, PartyMemberView.Height);
                PartyMemberView view = PartyMemberView.Create(row, false);

                string name = isSelf ? character.Name + " (" + SocialLocalization.T("socialsystem_ui_you") + ")" : character.Name;
                view.Bind(member, party.IsLeader(character.PlayerId), name);

                GameObject actions = null;

                // The controls are the leader's and are not for one's own row;
                // promotion is offered only for a connected member.
                if (isLeader && !isSelf)
                {
                    List<RowAction> list = new List<RowAction>();
                    if (member.IsConnected)
                    {
                        // The lambdas capture this iteration's character, so each button acts on
                        // its own row's member.
                        list.Add(new RowAction(SocialIcons.Promote, SocialLocalization.T("socialsystem_ui_promote"), () => onPromote(character), true));
                    }

                    list.Add(new RowAction(SocialIcons.Cross, SocialLocalization.T("socialsystem_ui_kick"), () => onKick(character), true));

                    actions = RowActions.Create(row, list.ToArray());
                }

                // Every row gets the context menu, including one's own and rows without actions
                // (actions is null then).
                RowInteraction.Attach(row, actions, () => contextMenu(character));
                rows.Add(view);
            }

            // Free slots up to the cap.
            for (int i = Members.Count; i < maxPartySize; i++)
            {
                AddFreeSlot(content, i);
            }

            SocialUiFactory.RemoveLastRowSeparator(content);
        }

        /// <summary>
        /// Only valid for rows filled by the latest RenderMembers call.
        /// </summary>
        public static void UpdateRows(List<PartyMemberView> rows, SocialClient client)
        {
            for (int i = 0; i < rows.Count; i++)
            {
                rows[i].Tick(client);
            }
        }

        private static void AddFreeSlot(RectTransform content, int slot)
        {
            RectTransform row = SocialUiFactory.CreateRow(content, "Slot_" + slot, PartyMemberView.Height);
            // Relies on CreateRow giving the row an Image to shade.
            Image image = row.GetComponent<Image>();

            Color color = image.color;
            color.a *= FreeSlotShade;
            image.color = color;
        }
    }
}
