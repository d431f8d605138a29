/*
 * Works out which policy changes the player's kingdom needs to reach a target set, and what each
 * vote is expected to cost. BuildActions compares the active policies with the target and costs
 * each difference through Evaluate. Evaluate builds a throwaway decision and election that are
 * never added to the kingdom, so the support counts it reads come from the other clans alone. The
 * resulting figures are estimates, and a run calls BuildActions again before each step because
 * every change moves them. CostPerkNotes produces display text only and is not used in any cost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.CampaignSystem.Election;
using TaleWorlds.CampaignSystem.Election.Supporter;

namespace BLCharacterImport
{
    /// <summary>
    /// A change the import wants in the player's kingdom, with what the vote
    /// for it is expected to cost.
    /// </summary>
    public sealed class PolicyAction
    {
        public PolicyObject Policy;
        public bool Repeal;
        public int ProposalCost;
        public int SupportCost;
        public int OverrideCost;
        /// <summary>
        /// Set false only when the player is not the ruler and no support weight makes the enforced
        /// outcome win. Ruler actions always stay feasible.
        /// </summary>
        public bool Feasible;
        /// <summary>
        /// Holds one entry per player vote option when the player is not the ruler, and stays empty
        /// for the ruler. ManualPolicyRun applies empty-vote actions directly.
        /// </summary>
        public readonly List<PolicyVote> Votes = new List<PolicyVote>();
        /// <summary>
        /// Stays StayNeutral when no weight wins or when the player is the ruler.
        /// </summary>
        public SupportWeights PlayerWeight = SupportWeights.StayNeutral;

        /// <summary>
        /// At most one of SupportCost and OverrideCost is set. For example, a non-ruler with a
        /// proposal cost of 50 and a support cost of 30 totals 80.
        /// </summary>
        public int TotalCost => ProposalCost + SupportCost + OverrideCost;
        public string Label => (Repeal ? "Repeal " : "Enact ") + Policy.Name;
    }

    /// <summary>
    /// One possible player weight, with its influence cost and whether it is expected to carry the
    /// vote.
    /// </summary>
    public sealed class PolicyVote
    {
        public SupportWeights Weight;
        public int Cost;
        public bool Wins;

        public string Label
        {
            get
            {
                // Any weight not listed, StayNeutral included, reads "Stay neutral".
                switch (Weight)
                {
                    case SupportWeights.SlightlyFavor: return "Slightly favor";
                    case SupportWeights.StronglyFavor: return "Strongly favor";
                    case SupportWeights.FullyPush: return "Fully push";
                    default: return "Stay neutral";
                }
            }
        }
    }

    internal static class KingdomPolicyPlanner
    {
        public static List<PolicyAction> BuildActions(Kingdom kingdom, IList<PolicyObject> target)
        {
            var actions = new List<PolicyAction>();
            foreach (var policy in target)
                if (!kingdom.ActivePolicies.Contains(policy))
                    actions.Add(Evaluate(policy, repeal: false));

            foreach (var policy in kingdom.ActivePolicies.ToList())
                if (!target.Contains(policy))
                    actions.Add(Evaluate(policy, repeal: true));

            return actions;
        }

        /// <summary>
        /// Ordered weakest to strongest. Evaluate takes the first winning weight, so this order
        /// decides which weight is chosen.
        /// </summary>
        private static readonly SupportWeights[] PlayerVoteOptions =
        {
            SupportWeights.StayNeutral,
            SupportWeights.SlightlyFavor,
            SupportWeights.StronglyFavor,
            SupportWeights.FullyPush,
        };

        public static bool IsPlayerRuler(Kingdom kingdom)
            => kingdom != null && kingdom.RulingClan == Clan.PlayerClan;

        /// <summary>
        /// Counts only a policy outcome flagged for enforcement. The other outcome of the same
        /// decision is the one that leaves things as they are.
        /// </summary>
        public static bool IsEnforced(DecisionOutcome outcome)
            => outcome is KingdomPolicyDecision.PolicyDecisionOutcome enforcement
               && enforcement.ShouldDecisionBeEnforced;

        /// <summary>
        /// Costs a policy decision the way the game charges for it, without
        /// opening a vote. The outcomes are set up without the player's support.
        /// As ruler, the cost is overriding the outcome with the most support
        /// when it is not the enforced one; otherwise each support weight is
        /// tried in order and the first that makes the enforced outcome win
        /// is chosen.
        /// </summary>
        public static PolicyAction Evaluate(PolicyObject policy, bool repeal)
        {
            var player = Clan.PlayerClan;
            var decision = new KingdomPolicyDecision(player, policy, repeal);
            var action = new PolicyAction
            {
                Policy = policy,
                Repeal = repeal,
                ProposalCost = decision.GetProposalInfluenceCost(),
                Feasible = true,
            };

            var election = new KingdomElection(decision);
            // Fills in the outcome support without the player's share; the player's weight is
            // added by hand below.
            election.SetupResultWithoutPlayerSupport();
            var possible = election.PossibleOutcomes.ToList();
            // First throws if no outcome matches, which would end Evaluate with an exception.
            var enforced = possible.First(IsEnforced);
            var notEnforced = possible.First(outcome => !IsEnforced(outcome));

            if (IsPlayerRuler(decision.Kingdom))
            {
                // The ruler decides: if the best-supported outcome is not the
                // enforced one, overriding it costs extra.
                var winner = possible[0];
                // The comparison is strict, so on a tie the earlier outcome, starting with
                // possible[0], stays the winner.
                foreach (var outcome in possible)
                    if (outcome.TotalSupportPoints > winner.TotalSupportPoints)
                        winner = outcome;

                // When the enforced outcome already leads, the override cost stays 0 and the
                // action costs only the proposal.
                if (winner != enforced)
                    action.OverrideCost = Campaign.Current.Models.ClanPoliticsModel
                        .GetInfluenceRequiredToOverrideKingdomDecision(winner, enforced, decision);
                return action;
            }

            foreach (var weight in PlayerVoteOptions)
            {
                int cost = decision.GetInfluenceCostOfSupport(player, weight);
                // The bonus is the weight's distance from StayNeutral in the enum, clamped at 0,
                // so StayNeutral adds nothing. With 10 points for enforcement and 12 against, a
                // weight needs a bonus above 2.
                int bonus = Math.Max(0, (int)weight - (int)SupportWeights.StayNeutral);
                // A tie counts as a loss.
                bool wins = enforced.TotalSupportPoints + bonus > notEnforced.TotalSupportPoints;
                action.Votes.Add(new PolicyVote { Weight = weight, Cost = cost, Wins = wins });
            }

            // Picks the first weight that wins in option order, which is not necessarily the
            // lowest cost.
            var chosen = action.Votes.FirstOrDefault(vote => vote.Wins);
            // If nothing wins, SupportCost stays 0 and PlayerWeight stays neutral, but
            // PolicySetRun skips the action because it is not feasible.
            action.Feasible = chosen != null;
            if (chosen != null)
            {
                action.PlayerWeight = chosen.Weight;
                action.SupportCost = chosen.Cost;
            }
            return action;
        }

        /// <summary>Perks and policies that lower the cost of the player's policy changes.</summary>
        public static List<string> CostPerkNotes(Kingdom kingdom)
        {
            var notes = new List<string>();
            var leader = Clan.PlayerClan.Leader;
            if (leader.GetPerkValue(DefaultPerks.Charm.Firebrand))
                notes.Add("Firebrand: proposals -" + Percent(DefaultPerks.Charm.Firebrand.PrimaryBonus) + "%");
            if (leader.GetPerkValue(DefaultPerks.Charm.FlexibleEthics))
                notes.Add("Flexible Ethics: support -" + Percent(DefaultPerks.Charm.FlexibleEthics.PrimaryBonus) + "%");
            // The 20% is fixed text, not read from the game, and appears only while the player
            // rules.
            if (IsPlayerRuler(kingdom) && kingdom.ActivePolicies.Contains(DefaultPolicies.RoyalPrivilege))
                notes.Add("Royal Privilege: overriding -20%");
            return notes;
        }

        /// <summary>
        /// Uses the absolute value, so a bonus of -0.2 gives 20.
        /// </summary>
        private static int Percent(float bonus) => (int)Math.Round(Math.Abs(bonus) * 100f);
    }
}
