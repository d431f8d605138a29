using System;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Election;

namespace BLCharacterImport
{
    /// <summary>
    /// Runs a kingdom policy change the same way the game does after a vote,
    /// without the human decision (PlayerVote.Tick): the player's own weight
    /// goes into the outcomes, NPC clans pile on the decision themselves during
    /// setup, then the election settles and the change is applied.
    /// </summary>
    internal static class KingdomPolicyExecutor
    {
        /// <summary>Why policies cannot be changed right now, or null when they can.</summary>
        public static string BlockReason()
        {
            var player = Clan.PlayerClan;
            var kingdom = player.Kingdom;
            if (kingdom == null) return "You are not in a kingdom.";
            if (player.IsUnderMercenaryService) return "Mercenaries cannot propose policies.";
            // Decisions that ought to be cancelled do not block the run.
            if (kingdom.UnresolvedDecisions.Any(decision => !decision.ShouldBeCancelled()))
                return "The kingdom has an open decision. Resolve it first.";
            return null;
        }

        public static PolicySetRunResult Run(System.Collections.Generic.IList<PolicyObject> target,
                                             System.Collections.Generic.List<string> unknownIds)
        {
            var run = new PolicySetRun(target, unknownIds);
            // A blocked run returns before any step, with an empty plan and only the reason set.
            var blocked = BlockReason();
            if (blocked != null)
            {
                run.Result.StopReason = blocked;
                return run.Result;
            }

            // Runs until Next returns null, which covers the target being reached, being stuck, or
            // hitting the step cap.
            for (var action = run.Next(); action != null; action = run.Next())
                run.Apply(action);
            return run.Result;
        }

        /// <summary>
        /// One vote, run to completion. Returns whether the policy now matches
        /// what was asked for.
        /// </summary>
        internal static bool Execute(Kingdom kingdom, PolicyAction action)
        {
            var player = Clan.PlayerClan;
            // A new decision object each time, so nothing carries over from the costing pass in
            // Evaluate.
            var decision = new KingdomPolicyDecision(player, action.Policy, action.Repeal);
            // Added before the election runs, as the game does for a proposal.
            kingdom.AddDecision(decision, false);
            try
            {
                var election = new KingdomElection(decision);
                election.StartElection();
                if (!election.IsCancelled)
                {
                    // A single-clan decision has no support to cast, so the player's weight is
                    // only added when other clans vote.
                    if (!decision.IsSingleClanDecision())
                    {
                        // The player's chosen side gets extra weight here,
                        // like PlayerVote.Tick does it.
                        var enforced = election.PossibleOutcomes.First(KingdomPolicyPlanner.IsEnforced);
                        election.OnPlayerSupport(enforced, action.PlayerWeight);
                    }
                    // Must run after OnPlayerSupport so the player's weight is included in the
                    // count.
                    election.DetermineOfficialSupport();   // includes the player in the count
                    election.ApplySelection();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed; the result is still read from the active
                // policies below.
                ImportLog.Write("policy step error (" + action.Policy.StringId + "): " + ex);
            }
            finally
            {
                // A cancelled election may leave the decision behind.
                if (kingdom.UnresolvedDecisions.Any(d => d == decision))
                    kingdom.RemoveDecision(decision);
            }

            // Success is read from the kingdom's state: an enactment needs the policy active, a
            // repeal needs it gone.
            bool applied = kingdom.ActivePolicies.Contains(action.Policy) != action.Repeal;
            ImportLog.Write("policy " + (action.Repeal ? "repeal " : "enact ") + action.Policy.StringId
                            + ": " + (applied ? "applied" : "NOT applied")
                            + ", cost " + action.TotalCost
                            + " (proposal " + action.ProposalCost + ", support " + action.SupportCost
                            + ", override " + action.OverrideCost + ")");
            return applied;
        }
    }
}
