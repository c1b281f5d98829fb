/*
 * Runs the guild window as a single docked, gamepad-navigable panel that is rebuilt from the
 * client's guild state on every Refresh. Outside a guild it shows pending invitations and a
 * found-a-guild action. Inside one it shows one of three tabs: general facts, the roster, or
 * elections. Button listeners are wired once per built view, and each listener sends a request or
 * opens a dialog through SocialClient.Instance.Guild. The selected tab (_tab), the remembered dock
 * position and the contribute dialog belong to the current view. OnOpening and OnViewDestroyed
 * reset them, so each opening starts on the general tab.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using M2Core.UI;
using SocialSystem.Client;
using SocialSystem.Core.Guilds;
using SocialSystem.Localization;
using SocialSystem.UI.Gamepad;
using UnityEngine;
using UnityEngine.UI;

namespace SocialSystem.UI
{
    /// <summary>
    ///     The guild window.
    /// </summary>
    internal sealed class GuildWindow : WindowController<GuildWindowView>
    {
        /// <summary>
        /// The one instance; the constructor is private, so all callers share this window and its
        /// tab and dock state.
        /// </summary>
        public static readonly GuildWindow Instance = new GuildWindow();

        /// <summary>
        /// Null until a view is built. BuildView seeds it and OnOpening passes it by ref to
        /// WindowDocking.Dock. OnViewDestroyed clears it again.
        /// </summary>
        private Vector2? _dockedPosition;
        /// <summary>
        /// Built in Wire under the view's root, so it lives and dies with the view. Because of
        /// that, every use goes through a null check.
        /// </summary>
        private ContributeDialog _contribute;
        /// <summary>
        /// The selected page. It must be one of GuildWindowView.GeneralTab, MembersTab or
        /// ElectionTab, or Refresh's switch renders no page content.
        /// </summary>
        private int _tab;

        private GuildWindow()
        {
        }

        /// <summary>
        /// The window can open only while guild features are available and the tab system is ready.
        /// Refresh closes an open window as soon as this turns false.
        /// </summary>
        public override bool CanOpen => SocialClient.Instance.Guild.Available && ValheimTabs.Ready;
        /// <summary>
        /// A negative x equal to the guild docking offset plus the window width, with no vertical
        /// movement.
        /// </summary>
        protected override Vector2 FlyOffset => new Vector2(-(WindowDocking.GuildOffset.x + GuildWindowView.Size.x), 0);
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so the text dialog's focus counts only while the
        /// window is open.
        /// </summary>
        public override bool IsInputFocused => base.IsInputFocused || IsOpen && View.TextDialog.IsInputFocused;
        /// <summary>
        /// Either the contribute dialog (when it exists and is open) or the text dialog being open
        /// counts as an extra dialog.
        /// </summary>
        protected override bool HasExtraDialog => _contribute != null && _contribute.IsOpen || View.TextDialog.IsOpen;

        public override void Tick()
        {
            // The contribute dialog is ticked only while the window itself is open.
            if (IsOpen) _contribute?.Tick();
        }

        protected override GuildWindowView BuildView(Transform canvas)
        {
            // The docked position is computed from the fixed window size. It is stored so that
            // OnOpening can redock from it.
            var position = WindowDocking.GuildPosition(GuildWindowView.Size);
            _dockedPosition = position;
            return GuildWindowView.Build(canvas, position);
        }

        protected override void Wire(GuildWindowView view)
        {
            // The guild client is captured once here, so the invite lambda keeps using this same
            // instance for the life of the view.
            var guild = SocialClient.Instance.Guild;
            view.CloseButton.onClick.AddListener(Close);
            // The invite name dialog sends the chosen name to guild.InviteByName. IsGuildmateName
            // is passed along as its name check.
            view.InviteButton.onClick.AddListener(() => view.NameDialog.Open(
                SocialLocalization.T("socialsystem_ui_guild_invite"), guild.InviteByName,
                IsGuildmateName));
            view.MessageButton.onClick.AddListener(EditMessage);
            view.ActionButton.onClick.AddListener(OnAction);
            // The title action button and the leave button share OnAction, which picks between
            // founding, disbanding and leaving.
            view.LeaveButton.onClick.AddListener(OnAction);
            view.ContributeButton.onClick.AddListener(OpenContribute);
            view.ElectionButton.onClick.AddListener(OnElectionAction);
            // Switching tabs stores the tab and redraws the whole window.
            view.ViewTabs.Changed += ShowTab;

            _contribute = ContributeDialog.Build(view.Root.transform);
        }

        protected override void OnOpening()
        {
            // Every opening starts on the general page, whatever tab was shown last time.
            _tab = GuildWindowView.GeneralTab;
            WindowDocking.Dock(View.RootRect, ref _dockedPosition, WindowDocking.GuildPosition(GuildWindowView.Size));
        }

        protected override void OnViewDestroyed()
        {
            _dockedPosition = null;
            _contribute = null;
        }

        protected override void CloseExtraOverlays()
        {
            // Closes both overlays unconditionally; the contribute dialog may not exist yet.
            _contribute?.Close();
            View.TextDialog.Close();
        }

        protected override bool TryCloseExtraOverlay()
        {
            // Closes one overlay per call, text dialog first, and reports whether it closed
            // anything. False means nothing extra was open.
            if (View.TextDialog.IsOpen)
            {
                View.TextDialog.Close();
                return true;
            }

            if (_contribute is not { IsOpen: true }) return false;
            _contribute.Close();
            return true;
        }

        protected override void UpdateExtraDialogs(bool answering)
        {
            // Both overlays follow the same answering state as the window's other dialogs.
            _contribute?.SetGroupActive(answering);
            View.TextDialog.SetGroupActive(answering);
        }

        protected override void BindGamepadHints() => View.TextDialog.BindGamepad();
        protected override void UpdateGamepadHints(bool shown) =>
            View.ViewTabs.ShowHints(shown && SocialClient.Instance.Guild.InGuild);

        /// <summary>The triggers step through the page tabs; never while a dialog is open over the window.</summary>
        protected override void TickController()
        {
            // Stepping is skipped outside a guild because the guildless page has no tabs.
            if (SocialClient.Instance.Guild.InGuild && !HasOpenDialog) View.ViewTabs.StepWithTriggers();
        }

        protected override Selectable CollectNavigation(GamepadNavigation navigation)
        {
            // Lines are registered top to bottom in screen order. The return value only chooses
            // the initial focus.
            var head = navigation.AddLine(View.LeaveButton, View.CloseButton);
            var contribute = navigation.AddLine(View.ContributeButton);
            var message = navigation.AddLine(View.MessageButton);
            var invite = navigation.AddLine(View.InviteButton);
            var members = navigation.AddRows(View.List.Content);

            var action = navigation.AddLine(View.ActionButton);
            var election = navigation.AddLine(View.ElectionButton);
            var candidates = navigation.AddRows(View.CandidateList.Content);

            // True only in the candidacy phase. During candidacy the election button gets focus
            // ahead of the candidate rows.
            var standing = SocialClient.Instance.Guild.Election.Phase == ElectionPhase.Candidacy;
            // Focus preference runs: member rows, then the election button during candidacy, then
            // candidate rows, contribute, message, invite, action and election. The head line is
            // the last resort. For example, in candidacy with nothing returned for member rows,
            // focus lands on the election button.
            return FirstOf(members, standing ? election : null, candidates, contribute,
                message, invite, action, election, head);
        }

        /// <summary>The first of the candidates that is there.</summary>
        private static Selectable FirstOf(params Selectable[] candidates)
        {
            // Linear scan in argument order; null entries are skipped. Returns null when every
            // candidate is null.
            foreach (var candidate in candidates)
                if (candidate != null) return candidate;
            return null;
        }

        protected override void Refresh()
        {
            var view = View;
            // Guards a refresh that arrives before the view is built or after it is destroyed.
            if (view?.Root == null) return;
            // Losing availability closes the window instead of drawing stale content.
            if (!CanOpen)
            {
                Close();
                return;
            }

            var client = SocialClient.Instance;
            var guild = client.Guild;

            if (guild.InGuild)
            {
                // The election tab is hidden when elections are off. If it was selected, the
                // window falls back to the general tab so the switch below still renders a page.
                var elections = SocialConfig.GuildElectionsEnabled;
                view.ViewTabs.SetVisible(GuildWindowView.ElectionTab, elections);
                if (!elections && _tab == GuildWindowView.ElectionTab) _tab = GuildWindowView.GeneralTab;

                // The layout is set before filling, so each Refresh* method writes into the page
                // that is already arranged.
                view.Layout(true, _tab);
                switch (_tab)
                {
                    case GuildWindowView.GeneralTab:
                        RefreshGeneral(guild);
                        break;
                    case GuildWindowView.MembersTab:
                        RefreshMembers(client);
                        break;
                    case GuildWindowView.ElectionTab:
                        RefreshElection(client);
                        break;
                }

                // The same button leaves or disbands, so its tooltip follows CanDisband. OnAction
                // makes the same choice when the button is clicked.
                SocialUiFactory.AddTooltip(view.LeaveButton.gameObject, SocialLocalization.T(guild.CanDisband
                    ? "socialsystem_ui_guild_disband"
                    : "socialsystem_ui_guild_leave"));
            }
            else
            {
                // Without a guild, _tab is reset so that joining one later opens on the general
                // page.
                _tab = GuildWindowView.GeneralTab;
                RefreshInvites(guild);
            }

            // The set of visible controls may have changed, so gamepad navigation is recollected.
            InvalidateNavigation();
        }

        private void ShowTab(int tab)
        {
            // Stores the tab before Refresh so Refresh can lay out and fill the chosen page.
            _tab = tab;
            Refresh();
        }

        /// <summary>The guildless page: invitations, and founding through <see cref="OnAction" />.</summary>
        private void RefreshInvites(GuildClient guild)
        {
            // Lays out the members page with both member-specific flags off. The shared list then
            // holds invitations instead of the roster.
            View.Layout(false, GuildWindowView.MembersTab);
            View.LayoutMembers(false, false);
            View.ListHeader.text = SocialLocalization.T("socialsystem_ui_guild_invites_header");
            // Accept and decline both answer through guild.Respond, keyed by the invitation's
            // guild id.
            SocialListRenderer.RenderGuildInvites(View.List.Content, guild.Invites,
                invite => guild.Respond(invite.GuildId, true),
                invite => guild.Respond(invite.GuildId, false));

            // A founding cost of zero or below uses the caption without a price. Found builds the
            // same caption for its dialog.
            var cost = SocialConfig.GuildFoundingCost;
            SocialUiFactory.SetCaption(View.ActionButton, cost > 0
                ? SocialLocalization.Format("socialsystem_ui_guild_create_cost", cost)
                : SocialLocalization.T("socialsystem_ui_guild_create"));
        }

        /// <summary>The page about the guild itself: head, facts and the message.</summary>
        private void RefreshGeneral(GuildClient guild)
        {
            var own = guild.Guild;

            // Arranges the page for three conditions: guild levels on, a contribute dialog
            // present, and an election running.
            View.LayoutGeneral(SocialConfig.GuildLevelsEnabled, _contribute != null, guild.ElectionRunning);

            RefreshHead(guild, own);
            RefreshFacts(guild, own);

            var editable = guild.CanEditMessage;
            var hasMessage = !string.IsNullOrEmpty(own.Message);
            // An editor sees an invitation to write a message; anyone else sees a "no message"
            // text. Either appears only when the message is empty.
            var placeholder = SocialLocalization.T(editable
                ? "socialsystem_ui_guild_message_placeholder"
                : "socialsystem_ui_guild_no_message");
            // The second argument flags the placeholder case. The stored message is shown through
            // GuildDisplay.UserText.
            View.SetMessage(hasMessage ? GuildDisplay.UserText(own.Message) : placeholder, !hasMessage);
            View.MessageButton.interactable = editable;
        }

        /// <summary>The members page: the full sorted roster, online ones counted.</summary>
        private void RefreshMembers(SocialClient client)
        {
            var guild = client.Guild.Guild;
            // The invite control appears only for ranks that GuildRules allows to invite.
            View.LayoutMembers(true, GuildRules.CanInvite(client.Guild.OwnRank));

            var members = Sorted(client);
            // The local player always counts as online, whatever IsOnline says about them. Sorted
            // applies the same rule.
            var online = members.Count(member =>
                member.PlayerId == SocialClient.LocalPlayerId || client.IsOnline(member.PlayerId));
            // The header is filled with the member count, the guild's capacity from Places, and
            // the online count.
            View.ListHeader.text = SocialLocalization.Format("socialsystem_ui_guild_online_header",
                members.Count, Places(guild), online);
            SocialListRenderer.RenderGuildRoster(View.List.Content, members, client,
                member => OpenConversation(member.PlayerId),
                member => GuildMenus.Member(member, OpenConversation, View.ConfirmDialog, OnAction));
        }

        /// <summary>The election page: its phase, the last outcome, the tally, the criteria and the ballot.</summary>
        private void RefreshElection(SocialClient client)
        {
            var guild = client.Guild;
            var election = guild.Election;
            var phase = election.Phase;
            // True for any running phase, not only for the voting phase.
            var voting = phase != ElectionPhase.None;
            // Resting means no election is running and RestUntil, in Unix seconds, is still ahead
            // of the current time.
            var resting = !voting && election.RestUntil > DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            View.ShowStep(phase, resting);
            // Shows the time left while an election runs, the end of the rest while resting, and
            // nothing otherwise.
            View.ElectionTime.text = voting ? GuildDisplay.TimeLeft(election.PhaseEndsAt)
                                   : resting ? SocialLocalization.Format("socialsystem_ui_guild_election_rest_until",
                                                   GuildDisplay.Date(election.RestUntil))
                                   : string.Empty;
            // Always drawn. The flag it returns reports whether the current Jarl won the last
            // election.
            var done = ShowOutcome(election.LastElection, guild.Guild.Jarl.PlayerId);

            View.ElectionJarl.Value.text = guild.Guild.JarlName;
            View.ElectionVoters.Value.text = election.Voters.ToString();

            // The tally is shown during voting, or while idle and not resting, which is when
            // petitions are being gathered. It is hidden during candidacy and while resting.
            var showProgress = phase == ElectionPhase.Voting || (!voting && !resting);
            if (showProgress)
            {
                var counting = phase == ElectionPhase.Voting;
                // Voting shows votes out of voters; idle shows petitions out of the number needed.
                // For example, 3 petitions of 5 needed fills the bar to 0.6.
                SetTally(counting ? "socialsystem_ui_guild_election_votes" : "socialsystem_ui_guild_election_petitions",
                    counting ? election.Votes : election.Petitions,
                    counting ? election.Voters : election.PetitionsNeeded);
            }

            ShowCriteria(guild);

            View.ElectionHint.text = ElectionHint(election);
            var button = ElectionButtonKey(guild, out var buttonEnabled);
            // A null key means no button. The caption and interactable state are left unchanged,
            // and LayoutElection hides the button.
            if (button != null)
            {
                SocialUiFactory.SetCaption(View.ElectionButton, SocialLocalization.T(button));
                View.ElectionButton.interactable = buttonEnabled;
            }

            // The first flag is true only with no election running and the last election not won
            // by the current Jarl.
            View.LayoutElection(!done && phase == ElectionPhase.None, phase == ElectionPhase.Candidacy, showProgress,
                button != null, voting);

            // Ballot rows are clickable only in the voting phase, for someone on the voter list
            // who has not voted yet; an OwnVote of 0 means no vote.
            var enabled = phase == ElectionPhase.Voting && election.OnVoterList && election.OwnVote == 0;
            SocialListRenderer.RenderCandidates(View.CandidateList.Content, Candidates(guild), client,
                election.OwnVote, enabled, ConfirmVote);
        }

        /// <summary>
        ///     Shows the outcome of the last election, one row per candidate. Returns whether the current Jarl won it.
        /// </summary>
        private bool ShowOutcome(ElectionOutcome outcome, long jarlId)
        {
            // Both texts are cleared first, so a missing outcome or an unopposed one leaves no
            // stale turnout behind.
            View.ResultUnopposed.text = string.Empty;
            View.ResultTurnout.text = string.Empty;

            var shown = 0;
            var jarl = false;
            // An unopposed result shows one line naming the winner and no rows. If TryGetWinner
            // fails, nothing is shown and the method returns false.
            if (outcome is { Unopposed: true })
            {
                if (outcome.TryGetWinner(out var winner))
                {
                    View.ResultUnopposed.text = SocialLocalization.Format("socialsystem_ui_guild_election_unopposed", winner.Name);
                    jarl = winner.PlayerId == jarlId;
                }
            }
            else if (outcome is not null)
            {
                // Rows are limited by the view's fixed row pool. With 5 candidates and 3 rows,
                // only the first 3 are drawn.
                shown = Math.Min(outcome.Candidates.Count, View.ResultRows.Length);
                for (var i = 0; i < shown; i++)
                {
                    var candidate = outcome.Candidates[i];
                    var row = View.ResultRows[i];
                    var won = candidate.PlayerId == outcome.WinnerId;
                    row.Label.text = candidate.Name;
                    row.Icon.sprite = GuildDisplay.RankIcon(GuildRank.Jarl);
                    // Only the winner's row shows the Jarl icon, and only when that icon sprite
                    // exists.
                    row.Icon.gameObject.SetActive(won && row.Icon.sprite != null);

                    // Each share is taken of all votes cast, and a zero total gives empty bars.
                    // For example, 2 of 8 votes gives a fill of 0.25.
                    var share = outcome.Votes > 0 ? candidate.Votes / (float)outcome.Votes : 0f;
                    SocialUiFactory.SetBarFill(row.Bar, share);
                    row.Value.text = candidate.Votes.ToString();
                    // Becomes true if any drawn winning row belongs to the current Jarl.
                    jarl |= won && candidate.PlayerId == jarlId;
                }

                View.ResultTurnout.text = SocialLocalization.Format("socialsystem_ui_guild_election_turnout",
                    outcome.Votes, outcome.Voters);
            }

            // Passes the number of filled rows. With no outcome this is zero and the method
            // returns false.
            View.ShowResultRows(shown);
            return jarl;
        }

        /// <summary>One tally: a caption, a bar filled to how close the count is, and what the count is.</summary>
        private void SetTally(string labelKey, int count, int of)
        {
            var tally = View.ElectionTally;
            tally.Label.text = SocialLocalization.T(labelKey);

            // A zero or negative target gives an empty bar instead of a division by zero.
            SocialUiFactory.SetBarFill(tally.Bar, of > 0 ? count / (float)of : 0f);
            tally.Value.text = SocialLocalization.Format("socialsystem_ui_guild_progress", count, of);
        }

        /// <summary>Each criterion for taking part in the current phase, and whether it is met.</summary>
        private void ShowCriteria(GuildClient guild)
        {
            var election = guild.Election;
            var shown = 0;

            switch (election.Phase)
            {
                case ElectionPhase.None:
                    View.CriteriaHead.text = SocialLocalization.T("socialsystem_ui_guild_election_criteria_petition");
                    var criteria = election.Criteria;
                    // The required number of days in the guild comes from the election settings.
                    // At 0 or below the duration criterion is not listed; at exactly 1 the
                    // singular wording is used.
                    var stayed = SocialConfig.GuildSettings.Election.VoterDays;
                    // Only membership and duration carry a moment from which they will be met. The
                    // other criteria pass 0, so they never get a date.
                    SetCriterion(ref shown, SocialLocalization.T("socialsystem_ui_guild_election_criterion_member"),
                        (criteria & PetitionCriteria.Member) != 0, election.MemberFrom);
                    if (stayed > 0)
                        SetCriterion(ref shown, stayed == 1
                                ? SocialLocalization.T("socialsystem_ui_guild_election_criterion_day")
                                : SocialLocalization.Format("socialsystem_ui_guild_election_criterion_days", stayed),
                            (criteria & PetitionCriteria.LongEnough) != 0, election.LongEnoughFrom);
                    SetCriterion(ref shown, SocialLocalization.T("socialsystem_ui_guild_election_criterion_not_jarl"),
                        (criteria & PetitionCriteria.NotJarl) != 0, 0);
                    SetCriterion(ref shown, SocialLocalization.T("socialsystem_ui_guild_election_criterion_rest"),
                        (criteria & PetitionCriteria.NotResting) != 0, 0);
                    SetCriterion(ref shown,
                        SocialLocalization.Format("socialsystem_ui_guild_election_criterion_voters", GuildElections.MinPetitions),
                        (criteria & PetitionCriteria.EnoughVoters) != 0, 0);
                    break;
                case ElectionPhase.Candidacy:
                    // A Jarl who is already standing gets only a heading, and the criteria list
                    // shows zero rows.
                    if (IsStanding(election) && guild.OwnRank == GuildRank.Jarl)
                    {
                        View.CriteriaHead.text = SocialLocalization.T("socialsystem_ui_guild_election_jarl_stands");
                    }
                    else
                    {
                        View.CriteriaHead.text = SocialLocalization.T("socialsystem_ui_guild_election_criteria_stand");
                        SetCriterion(ref shown, SocialLocalization.T("socialsystem_ui_guild_election_criterion_voter"),
                            election.OnVoterList, 0);
                    }

                    break;
                default:
                    // Covers voting and any other running phase. If the recorded vote points at
                    // someone no longer on the roster, the voter criteria are shown instead, with
                    // "not voted" unmet.
                    if (election.OwnVote != 0 && guild.TryGetMember(election.OwnVote, out var voted))
                        View.CriteriaHead.text = SocialLocalization.Format("socialsystem_ui_guild_election_voted_for",
                            voted.Name);
                    else
                    {
                        View.CriteriaHead.text = SocialLocalization.T("socialsystem_ui_guild_election_criteria_vote");
                        SetCriterion(ref shown, SocialLocalization.T("socialsystem_ui_guild_election_criterion_voter"),
                            election.OnVoterList, 0);
                        SetCriterion(ref shown, SocialLocalization.T("socialsystem_ui_guild_election_criterion_not_voted"),
                            election.OwnVote == 0, 0);
                    }

                    break;
            }

            // Displays the count just filled; at most five slots are used by this method.
            View.ShowCriteria(shown);
        }

        private void SetCriterion(ref int count, string text, bool met, long metFrom)
        {
            // A criterion that is not met yet but will be from a stated moment.
            if (!met && metFrom > DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                text = SocialLocalization.Format("socialsystem_ui_guild_election_criterion_from", text,
                    GuildDisplay.Date(metFrom));
            // Writes into the next criterion slot and advances the shared counter. The
            // View.Criteria array must hold as many slots as the largest branch uses.
            View.Criteria[count++].Set(text, met);
        }

        private static string ElectionHint(GuildElectionView election) =>
            election.Phase == ElectionPhase.Voting
                ? SocialLocalization.T("socialsystem_ui_guild_election_voting_hint")
                : string.Empty;

        /// <summary>The action button's state, or null when there is no action to show.</summary>
        private static string ElectionButtonKey(GuildClient guild, out bool enabled)
        {
            var election = guild.Election;
            switch (election.Phase)
            {
                case ElectionPhase.None:
                    // Someone who has already petitioned can always withdraw, even when they could
                    // not petition now.
                    enabled = election.OwnPetition || election.CanPetition;
                    return election.OwnPetition ? "socialsystem_ui_guild_election_unpetition" : "socialsystem_ui_guild_election_petition";
                case ElectionPhase.Candidacy:
                    var standing = IsStanding(election);
                    // Standing or withdrawing needs a place on the voter list. A Jarl who is
                    // already standing gets no button at all.
                    enabled = election.OnVoterList;
                    return guild.OwnRank == GuildRank.Jarl && standing ? null
                         : standing ? "socialsystem_ui_guild_election_unstand" : "socialsystem_ui_guild_election_stand";
                default:
                    // No election button is offered while voting or in any later phase.
                    enabled = false;
                    return null;
            }
        }

        private static bool IsStanding(GuildElectionView election) =>
            election.Candidates.Contains(SocialClient.LocalPlayerId);

        /// <summary>The members standing, in the order of the candidate list.</summary>
        private static List<GuildMemberView> Candidates(GuildClient guild)
        {
            // Candidate ids with no matching roster entry are dropped, so rows can be fewer than
            // ids.
            var rows = new List<GuildMemberView>(guild.Election.Candidates.Count);
            foreach (var candidate in guild.Election.Candidates)
                if (guild.TryGetMember(candidate, out var member)) rows.Add(member);
            return rows;
        }

        private void RefreshHead(GuildClient guild, GuildView own)
        {
            View.GuildName.text = GuildDisplay.UserText(own.Name);
            // Both the name colour and the level come from the guild's total contributions.
            View.GuildName.color = GuildDisplay.NameColor(own.TotalContributed);
            View.PlaceCrown(guild.WearsCrown(own.Id));
            var level = GuildLevels.LevelFor(own.TotalContributed);
            var progress = GuildLevels.ProgressIn(own.TotalContributed);
            var needed = GuildLevels.NeededFor(own.TotalContributed);
            View.LevelText.text = SocialLocalization.Format("socialsystem_ui_guild_level", level);
            // Progress and need are measured within the current level, so the bar shows how far
            // the guild is toward the next one.
            SocialUiFactory.SetBarFill(View.LevelBar, progress / (float)needed);
            View.LevelProgress.text = SocialLocalization.Format("socialsystem_ui_guild_progress",
                GuildDisplay.ShortAmount(progress), GuildDisplay.ShortAmount(needed));
            View.MembersText.text = SocialLocalization.Format("socialsystem_ui_guild_members_count", own.Members.Count, Places(own));
        }

        /// <summary>How many members the guild may take: growing with its contributions when that is switched on.</summary>
        private static int Places(GuildView own) => GuildLevels.Capacity(own.TotalContributed, SocialConfig.GuildLevelsEnabled);

        private void RefreshFacts(GuildClient guild, GuildView own)
        {
            View.Founded.Value.text = GuildDisplay.LongDate(own.CreatedAt);
            View.Jarl.Value.text = own.JarlName;
            // Election status is read from the election view, not from the guild view.
            View.Election.Value.text = GuildDisplay.ElectionStatus(guild.Election);
        }

        /// <summary>The whole guild by rank, online members first within a rank, then by name.</summary>
        private static List<GuildMemberView> Sorted(SocialClient client) =>
            client.Guild.Guild.Members
                .OrderByDescending(member => member.Rank)
                .ThenByDescending(member => member.PlayerId == SocialClient.LocalPlayerId ||
                                            client.IsOnline(member.PlayerId))
                .ThenBy(member => member.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

        /// <summary>Opens the contribute box with the coins the character carries.</summary>
        private void OpenContribute()
        {
            var guild = SocialClient.Instance.Guild;
            // A cooling-down payment gives only a notice, so the dialog never opens mid-cooldown.
            if (guild.Payments.IsCoolingDown)
            {
                Notifications.Show("socialsystem_msg_guild_contribution_too_fast");
                return;
            }

            // At least one coin is needed. The dialog is opened with the whole carried amount and
            // sends the chosen sum through guild.Contribute.
            var amount = CoinPayments.CoinsInInventory;
            if (amount < 1)
            {
                Notifications.Show("socialsystem_msg_guild_no_coins");
                return;
            }

            _contribute?.Open(amount, guild.Contribute);
        }

        /// <summary>Opens the conversation with the given player in the social window.</summary>
        private static void OpenConversation(long playerId) => SocialWindow.Instance.OpenConversationWith(playerId);

        /// <summary>
        ///     The title button: founds a guild, or disbands or leaves the one there is, after a confirmation.
        /// </summary>
        private void OnAction()
        {
            var guild = SocialClient.Instance.Guild;
            // Outside a guild the same button founds one, which is why it is also wired as the
            // guildless action.
            if (!guild.InGuild)
            {
                Found();
                return;
            }

            var name = GuildDisplay.UserText(guild.Guild.Name);
            // Disbanding and leaving both go through the confirm dialog. The guild request runs
            // only if the player confirms.
            if (guild.CanDisband)
                View.ConfirmDialog.Open(SocialLocalization.T("socialsystem_ui_guild_disband"),
                    SocialLocalization.Format("socialsystem_ui_guild_disband_text", name),
                    guild.Disband);
            else
            {
                // A leaving Jarl is told who succeeds.
                var leaving = guild.OwnRank == GuildRank.Jarl && guild.Successor is { } successor
                    ? SocialLocalization.Format("socialsystem_ui_guild_leave_jarl_text", name, successor.Name)
                    : SocialLocalization.Format("socialsystem_ui_guild_leave_text", name);
                View.ConfirmDialog.Open(SocialLocalization.T("socialsystem_ui_guild_leave"), leaving, guild.Leave);
            }
        }

        private void Found()
        {
            var cost = SocialConfig.GuildFoundingCost;
            var caption = cost > 0
                ? SocialLocalization.Format("socialsystem_ui_guild_create_cost", cost)
                : SocialLocalization.T("socialsystem_ui_guild_create");
            // The name dialog starts empty and is capped at GuildRules.NameMax. Its confirm
            // caption shows the founding cost when there is one.
            View.TextDialog.Open(SocialLocalization.T("socialsystem_ui_guild_name_title"), string.Empty, GuildRules.NameMax,
                false, caption, null, name =>
                {
                    // The name is checked on the client first. A failing name shows the allowed
                    // length range, and Create is never called.
                    if (GuildRules.ValidateName(name) != GuildResult.Ok)
                        Notifications.Show("socialsystem_msg_guild_name_invalid", GuildRules.NameMin, GuildRules.NameMax);
                    else SocialClient.Instance.Guild.Create(name);
                });
        }

        private void EditMessage()
        {
            var guild = SocialClient.Instance.Guild;
            // Repeats the editing permission check, since the button can be clicked before a
            // Refresh disables it.
            if (!guild.CanEditMessage) return;
            // The editor is prefilled with the current message, capped at MessageMax, and saves
            // through guild.SetMessage.
            View.TextDialog.Open(SocialLocalization.T("socialsystem_ui_guild_message_title"), guild.Guild.Message,
                GuildRules.MessageMax, true,
                SocialLocalization.T("socialsystem_ui_save"), SocialLocalization.T("socialsystem_ui_guild_message_placeholder"),
                guild.SetMessage);
        }

        /// <summary>The election button petitions or stands, depending on the phase.</summary>
        private static void OnElectionAction()
        {
            var guild = SocialClient.Instance.Guild;
            var election = guild.Election;
            // Each click toggles the player's own petition or candidacy. Clicks in any other phase
            // do nothing.
            switch (election.Phase)
            {
                case ElectionPhase.None:
                    guild.Petition(!election.OwnPetition);
                    break;
                case ElectionPhase.Candidacy:
                    guild.Stand(!IsStanding(election));
                    break;
            }
        }

        /// <summary>Asks before the vote goes.</summary>
        private void ConfirmVote(GuildMemberView candidate)
        {
            // The id is captured before the dialog opens, so the vote goes to this candidate even
            // if the roster refreshes meanwhile.
            var playerId = candidate.PlayerId;
            View.ConfirmDialog.Open(SocialLocalization.T("socialsystem_ui_guild_election_vote_title"),
                SocialLocalization.Format("socialsystem_ui_guild_election_vote_text", candidate.Name),
                () => SocialClient.Instance.Guild.Vote(playerId));
        }

        /// <summary>Whether the name picked for an invitation belongs to someone in the guild already.</summary>
        private static bool IsGuildmateName(string name) => SocialClient.Instance.Guild.Guild.Members
            .Any(member => string.Equals(member.Name, name, StringComparison.OrdinalIgnoreCase));
    }
}
