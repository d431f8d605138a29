// Stand-in of the game's API: kingdom decisions, their costs and elections (TaleWorlds.CampaignSystem.Election).
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.CampaignSystem.Election.Supporter;

namespace TaleWorlds.CampaignSystem.Election.Supporter
{
    /// <summary>
    /// The game's SupportWeights has a Choose value ahead of StayNeutral, so its numbers run one
    /// higher than these; here StayNeutral is 0 and FullyPush 3, and both the SupportCosts index
    /// and the support points added in OnPlayerSupport rely on that.
    /// </summary>
    public enum SupportWeights
    {
        StayNeutral,
        SlightlyFavor,
        StronglyFavor,
        FullyPush,
    }
}

namespace TaleWorlds.CampaignSystem.Election
{
    public abstract class DecisionOutcome
    {
        public float TotalSupportPoints { get; internal set; }
    }

    public abstract class KingdomDecision
    {
        protected KingdomDecision(Clan proposerClan)
        {
            ProposerClan = proposerClan;
            Kingdom = proposerClan.Kingdom;
        }

        public Clan ProposerClan { get; }
        public Kingdom Kingdom { get; }

        public abstract bool ShouldBeCancelled();

        public bool IsSingleClanDecision() => Kingdom.Clans.Count() == 1;

        public abstract int GetProposalInfluenceCost();

        public abstract int GetInfluenceCostOfSupport(Clan clan, SupportWeights supportWeight);

        /// <summary>The outcomes, the one that leaves things as they are first.</summary>
        internal abstract List<DecisionOutcome> DetermineInitialCandidates();

        /// <summary>How much a clan wants an outcome, by its stance; 0 when it does not care.</summary>
        internal abstract int DetermineSupport(Clan clan, DecisionOutcome outcome);

        internal abstract void ApplyChosenOutcome(DecisionOutcome chosenOutcome);
    }

    public class KingdomPolicyDecision : KingdomDecision
    {
        private static readonly int[] SupportCosts = { 0, 20, 50, 100 };
        private readonly PolicyObject _policy;
        private readonly bool _isInvertedDecision;

        public KingdomPolicyDecision(Clan proposerClan, PolicyObject policy, bool isInvertedDecision = false) : base(proposerClan)
        {
            _policy = policy;
            _isInvertedDecision = isInvertedDecision;
        }

        public sealed class PolicyDecisionOutcome : DecisionOutcome
        {
            internal PolicyDecisionOutcome(bool shouldDecisionBeEnforced)
            {
                ShouldDecisionBeEnforced = shouldDecisionBeEnforced;
            }

            public bool ShouldDecisionBeEnforced { get; }
        }

        public PolicyObject Policy => _policy;

        public bool IsInvertedDecision => _isInvertedDecision;

        /// <summary>Enacting a policy already in force, or repealing one that is not, is moot.</summary>
        public override bool ShouldBeCancelled() => Kingdom.ActivePolicies.Contains(_policy) != _isInvertedDecision;

        public override int GetProposalInfluenceCost() => Discounted(50, ProposerClan, DefaultPerks.Charm.Firebrand);

        public override int GetInfluenceCostOfSupport(Clan clan, SupportWeights supportWeight) =>
            Discounted(SupportCosts[(int)supportWeight], clan, DefaultPerks.Charm.FlexibleEthics);

        private static int Discounted(int cost, Clan clan, PerkObject perk) =>
            clan.Leader != null && clan.Leader.GetPerkValue(perk) ? (int)Math.Round(cost * (1 - perk.PrimaryBonus)) : cost;

        internal override List<DecisionOutcome> DetermineInitialCandidates() =>
            new List<DecisionOutcome> { new PolicyDecisionOutcome(false), new PolicyDecisionOutcome(true) };

        internal override int DetermineSupport(Clan clan, DecisionOutcome outcome)
        {
            int wantsInForce = _policy.SupportOf(clan.Stance);
            int wantsEnforced = _isInvertedDecision ? -wantsInForce : wantsInForce;
            bool enforced = ((PolicyDecisionOutcome)outcome).ShouldDecisionBeEnforced;
            return Math.Max(0, enforced ? wantsEnforced : -wantsEnforced);
        }

        internal override void ApplyChosenOutcome(DecisionOutcome chosenOutcome)
        {
            if (!((PolicyDecisionOutcome)chosenOutcome).ShouldDecisionBeEnforced)
                return;
            if (_isInvertedDecision)
                Kingdom.RemovePolicy(_policy);
            else
                Kingdom.AddPolicy(_policy);
        }
    }

    /// <summary>
    /// A vote on a decision: NPC clans back the outcome their stance wants, the player may add support, the
    /// outcome with most support wins (a tie keeps things as they are), and a ruling player may override it
    /// for influence.
    /// </summary>
    public class KingdomElection
    {
        private readonly KingdomDecision _decision;
        private DecisionOutcome _playerChoice;
        private DecisionOutcome _winner;

        public KingdomElection(KingdomDecision decision)
        {
            _decision = decision;
            PossibleOutcomes = decision.DetermineInitialCandidates();
        }

        public List<DecisionOutcome> PossibleOutcomes { get; }

        public bool IsCancelled { get; private set; }

        public void StartElection()
        {
            IsCancelled = _decision.ShouldBeCancelled();
            if (!IsCancelled)
                SetupResultWithoutPlayerSupport();
        }

        public void SetupResultWithoutPlayerSupport()
        {
            foreach (DecisionOutcome outcome in PossibleOutcomes)
                outcome.TotalSupportPoints = _decision.Kingdom.Clans
                    .Where(clan => clan != Clan.PlayerClan)
                    .Sum(clan => _decision.DetermineSupport(clan, outcome));
        }

        public void OnPlayerSupport(DecisionOutcome decisionOutcome, SupportWeights supportWeight)
        {
            Clan.PlayerClan.Influence -= _decision.GetInfluenceCostOfSupport(Clan.PlayerClan, supportWeight);
            decisionOutcome.TotalSupportPoints += (int)supportWeight;
            _playerChoice = decisionOutcome;
        }

        public void DetermineOfficialSupport()
        {
            _winner = PossibleOutcomes[0];
            foreach (DecisionOutcome outcome in PossibleOutcomes)
                if (outcome.TotalSupportPoints > _winner.TotalSupportPoints)
                    _winner = outcome;
        }

        public void ApplySelection()
        {
            if (_winner == null)
                DetermineOfficialSupport();
            DecisionOutcome chosen = _winner;
            if (_decision.Kingdom.RulingClan == Clan.PlayerClan && _playerChoice != null && _playerChoice != _winner)
            {
                int overrideCost = Campaign.Current.Models.ClanPoliticsModel
                    .GetInfluenceRequiredToOverrideKingdomDecision(_winner, _playerChoice, _decision);
                if (Clan.PlayerClan.Influence >= overrideCost)
                {
                    Clan.PlayerClan.Influence -= overrideCost;
                    chosen = _playerChoice;
                }
            }
            _decision.ApplyChosenOutcome(chosen);
            _decision.Kingdom.RemoveDecision(_decision);
        }
    }
}
