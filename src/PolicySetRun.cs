using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;

namespace BLCharacterImport
{
    /// <summary>
    /// One import session driving the kingdom toward a target set of policies.
    /// The session proposes one policy at a time and re-evaluates the remaining
    /// changes after every step, because each vote changes costs and the
    /// active policies.
    /// </summary>
    internal sealed class PolicySetRun
    {
        /// <summary>
        /// Caps Record calls, so a session stops after 64 attempted steps even if every vote keeps
        /// changing the plan.
        /// </summary>
        private const int MaxSteps = 64;

        private readonly IList<PolicyObject> _target;
        /// <summary>
        /// Policies whose step did not come out as asked; they are left out of every later plan in
        /// this session.
        /// </summary>
        private readonly HashSet<PolicyObject> _failed = new HashSet<PolicyObject>();
        private int _steps;

        public PolicySetRun(IList<PolicyObject> target, List<string> unknownIds)
        {
            _target = target;
            Result = new PolicySetRunResult();
            Result.UnknownIds.AddRange(unknownIds);
        }

        public PolicySetRunResult Result { get; }

        /// <summary>
        /// The next policy to move on, or null when the kingdom has reached
        /// the target or is stuck (cost or feasibility).
        ///
        /// 1. Royal Privilege, when the player is the ruler, it is affordable
        ///    and another pending change needs an override.
        ///
        /// 2. Otherwise the cheapest affordable change wins, enactments before
        ///    repeals at equal cost.
        ///
        /// Costs are re-read on each call because an earlier step may have
        /// changed them.
        /// </summary>
        public PolicyAction Next()
        {
            // Only Record advances the step count, so Next alone never reaches this limit.
            if (_steps >= MaxSteps) return null;   // self-check against a plan that never settles

            var kingdom = Clan.PlayerClan.Kingdom;
            // Rebuilt on every call: the active set, influence and NPC support may all differ
            // after the last vote.
            var pending = KingdomPolicyPlanner.BuildActions(kingdom, _target)
                .Where(action => !_failed.Contains(action.Policy))
                .ToList();
            if (pending.Count == 0) return null;   // reached the target

            // Infeasible actions never get picked; they only show up in the stop reason.
            var affordable = pending
                .Where(action => action.Feasible && action.TotalCost <= Clan.PlayerClan.Influence)
                .ToList();

            // Ties on cost put enactments first because Repeal maps to 1 and sorts after 0.
            var next = RoyalPrivilegeFirst(pending, affordable, kingdom)
                       ?? affordable.OrderBy(action => action.TotalCost)
                           .ThenBy(action => action.Repeal ? 1 : 0)
                           .FirstOrDefault();
            // A null result with pending changes means stuck, so the reason is recorded; reaching
            // the target leaves StopReason untouched.
            if (next == null) Result.StopReason = Describe(pending);
            return next;
        }

        internal static PolicyAction RoyalPrivilegeFirst(
            List<PolicyAction> pending, List<PolicyAction> affordable, Kingdom kingdom)
        {
            // Only a ruling player pays override costs, so the Royal Privilege rule has no effect
            // for anyone else.
            if (kingdom == null || !KingdomPolicyPlanner.IsPlayerRuler(kingdom)) return null;

            var rp = affordable.FirstOrDefault(action =>
                action.Policy == DefaultPolicies.RoyalPrivilege && !action.Repeal);
            if (rp == null) return null;

            // Royal Privilege goes first only when some other pending change would pay an
            // override, since it lowers that cost.
            bool stranded = pending.Any(action =>
                action.Policy != DefaultPolicies.RoyalPrivilege && action.OverrideCost > 0);
            return stranded ? rp : null;
        }

        public void Apply(PolicyAction action)
        {
            // The cost is measured from the actual drop in influence, not the planned TotalCost.
            float influenceBefore = Clan.PlayerClan.Influence;
            bool applied = KingdomPolicyExecutor.Execute(Clan.PlayerClan.Kingdom, action);
            Record(action, applied, influenceBefore - Clan.PlayerClan.Influence);
        }

        public void Record(PolicyAction action, bool applied, float spent)
        {
            _steps++;
            // Spending is rounded per step, so the total can drift from the summed raw drops by up
            // to half a point a step.
            Result.InfluenceSpent += (int)Math.Round(spent);
            if (applied)
                (action.Repeal ? Result.Repealed : Result.Enacted).Add(action.Policy.Name.ToString());
            else
            {
                Result.Failed.Add(action.Label);
                _failed.Add(action.Policy);   // not retried again in this session
            }
        }

        /// <summary>
        /// Names the cheapest feasible change when influence is short; with nothing feasible, lists
        /// every pending change.
        /// </summary>
        private static string Describe(List<PolicyAction> pending)
        {
            var cheapest = pending.Where(action => action.Feasible).OrderBy(action => action.TotalCost).FirstOrDefault();
            return cheapest != null
                ? "Not enough influence for the next step: it costs " + cheapest.TotalCost
                  + ", you have " + (int)Clan.PlayerClan.Influence + "."
                : "These changes cannot pass the vote: " + string.Join(", ", pending.Select(action => action.Label)) + ".";
        }
    }
}
