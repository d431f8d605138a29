/*
 * Steps through a PolicySetRun one change at a time, handing each change that needs the player's
 * vote to the game's decision window. All state is static, so only one run can be active. Advance
 * applies changes without a vote directly and stops at the first change that needs one: it adds
 * that decision to the kingdom, notes the influence and opens the window. Tick then waits for the
 * decision to leave the kingdom and for the UI to close. It records the result and calls Advance
 * again. Finish clears everything before calling back.
 */
using System;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Election;
using TaleWorlds.Library;

namespace BLCharacterImport
{
    /// <summary>
    /// Runs a policy set one decision at a time through the game's own
    /// decision window, so the player casts each vote. Ruler actions and
    /// changes without a vote to cast are applied directly.
    /// </summary>
    internal static class ManualPolicyRun
    {
        private static PolicySetRun _run;
        private static Action<PolicySetRunResult> _finished;
        /// <summary>
        /// If null, the decision is still added but no window is opened.
        /// </summary>
        private static Action<KingdomDecision> _openWindow;
        /// <summary>
        /// A null delegate counts as not busy.
        /// </summary>
        private static Func<bool> _windowBusy;
        private static PolicyAction _action;
        private static KingdomDecision _decision;
        /// <summary>
        /// Influence when the decision was proposed. The drop from this value at completion is
        /// recorded as spent, including any other change to influence in the meantime.
        /// </summary>
        private static float _influenceBefore;

        public static bool IsActive => _run != null;

        public static void Start(PolicySetRun run, Action<KingdomDecision> openWindow, Func<bool> windowBusy, Action<PolicySetRunResult> finished)
        {
            // A second Start while a run is active is ignored, and its finished callback is never
            // called.
            if (_run != null) return;
            _run = run;
            _openWindow = openWindow;
            _windowBusy = windowBusy;
            _finished = finished;
            Advance();
        }

        /// <summary>Called by the owning behavior's tick until completion.</summary>
        public static void Tick()
        {
            // Nothing is awaited before the first decision is proposed or after Finish.
            if (_run == null || _decision == null)
                return;

            try
            {
                var kingdom = Clan.PlayerClan.Kingdom;
                // The decision stays in UnresolvedDecisions until the game resolves it, so its
                // presence means the vote is still pending.
                bool stillOpen = kingdom.UnresolvedDecisions.Any(d => d == _decision);
                if (stillOpen)
                {
                    if (_decision.ShouldBeCancelled())
                    {
                        // A decision that should be cancelled is dropped and
                        // counted as not applied.
                        kingdom.RemoveDecision(_decision);
                        Complete(false);
                    }
                    return;
                }

                // Wait until the decision window and any inquiry are closed
                // before moving on.
                if (_windowBusy?.Invoke() == true || InformationManager.IsAnyInquiryActive())
                    return;

                // A change counts as applied when the policy's presence differs from Repeal. For
                // example, a repeal with the policy now absent gives false != true, which is
                // applied.
                Complete(kingdom.ActivePolicies.Contains(_action.Policy) != _action.Repeal);
            }
            catch (System.Exception ex)
            {
                ImportLog.Write("policy manual tick error: " + ex);
                // An error ends the whole run, not just the current step.
                _run.Result.StopReason = "error: " + ex.Message;
                Finish();
            }
        }

        internal static string Describe()
        {
            // Returns state flags for diagnostics, or a fixed string when no run is active.
            if (_run == null) return "nieaktywny";
            var kingdom = Clan.PlayerClan.Kingdom;
            bool stillOpen = _decision != null && kingdom != null && kingdom.UnresolvedDecisions.Any(d => d == _decision);
            return $"stillOpen={stillOpen}, cancelled={_decision?.ShouldBeCancelled() ?? false}, windowBusy={_windowBusy?.Invoke() ?? false}, inquiry={InformationManager.IsAnyInquiryActive()}";
        }

        private static void Complete(bool applied)
        {
            // Record also counts the step toward the run's step limit and puts a policy that was
            // not applied on the skip list.
            _run.Record(_action, applied, _influenceBefore - Clan.PlayerClan.Influence);
            _decision = null;
            _action = null;
            Advance();
        }

        private static void Advance()
        {
            try
            {
                var next = _run.Next();
                while (next != null)
                {
                    // Ruler actions and actions with no votes go through the executor at once,
                    // with no window, and the loop moves on to the next action.
                    if (KingdomPolicyPlanner.IsPlayerRuler(Clan.PlayerClan.Kingdom) || next.Votes.Count == 0)
                    {
                        // No vote for the player to cast: applied directly.
                        _run.Apply(next);
                        next = _run.Next();
                        continue;
                    }

                    _action = next;
                    _influenceBefore = Clan.PlayerClan.Influence;
                    _decision = new KingdomPolicyDecision(Clan.PlayerClan, next.Policy, next.Repeal);
                    // Added before the window opens so that Tick can track it through
                    // UnresolvedDecisions.
                    Clan.PlayerClan.Kingdom.AddDecision(_decision, false);
                    _openWindow?.Invoke(_decision);
                    return;
                }
                // Next returned null, so the target is reached or the run is stuck. PolicySetRun
                // has already set any stop reason.
                Finish();
            }
            catch (System.Exception ex)
            {
                ImportLog.Write("policy manual run error: " + ex);
                _run.Result.StopReason = "error: " + ex.Message;
                Finish();
            }
        }

        private static void Finish()
        {
            // The callback and result are read before the fields are cleared, and the callback
            // runs last, so it can start a new run.
            var callback = _finished;
            var result = _run.Result;
            _run = null;
            _finished = null;
            _openWindow = null;
            _windowBusy = null;
            _action = null;
            _decision = null;
            callback?.Invoke(result);
        }
    }
}
