using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.CampaignSystem.Election;
using TaleWorlds.CampaignSystem.Election.Supporter;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.Core;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.Library;
using TaleWorlds.ScreenSystem;
using SandBox.GauntletUI;
using Xunit;

namespace BLCharacterImport.Tests
{
    /// <summary>
    /// Kingdom policy sets: the panel, cost planning, vote choice and step order for enacting a
    /// set.
    /// </summary>
    public class KingdomTests
    {
        /// <summary>
        /// The target active set. Starting from Feudal Inheritance and Land Tax, it enacts three
        /// policies and repeals Land Tax.
        /// </summary>
        private static readonly PolicyObject[] SenateSet = { DefaultPolicies.Senate, DefaultPolicies.MilitaryCoronae, DefaultPolicies.Citizenship, DefaultPolicies.FeudalInheritance };

        /// <summary>
        /// policy_wergild is in the set but not in this game, so it is skipped. The 220 influence
        /// matches the panel's estimate.
        /// </summary>
        private const string SenateSetDone = "GalriDor: set Senate and Coronae: enacted Senate, Military Coronae, Citizenship; repealed Land Tax; not in this game version, skipped: policy_wergild. Spent 220 influence.";

        /// <summary>The player opens the kingdom screen's policy tab; returns the screen and the panel's movie once the sets are in.</summary>
        private static (GauntletKingdomScreen Screen, GauntletMovieIdentifier Panel) OpenPolicies()
        {
            Game.Current.GameStateManager.PushState(new KingdomState());
            var screen = (GauntletKingdomScreen)ScreenManager.TopScreen;
            screen.DataSource.Policy.Show = true;
            GauntletMovieIdentifier panel = null;
            // Waits until the panel movie exists and its button shows the first set's name, which
            // means the sets have loaded.
            Assert.True(TestGame.TickUntil(() => (panel = PlanPickerTests.Movies(screen).FirstOrDefault(m => m.MovieName == "BLDBPolicySets")) != null
                && ((KingdomPolicySetsVM)panel.DataSource).SetButtonText == "Senate and Coronae"));
            TestGame.Tick(0.1f);
            return (screen, panel);
        }

        /// <summary>
        /// Joins trimmed lines with "|" so one assertion can match neighbouring widgets in order.
        /// </summary>
        private static string Flat(GauntletMovieIdentifier movie) => string.Join("|", movie.Write().Split('\n').Select(line => line.Trim()));

        /// <summary>
        /// Takes every step the run offers until Next returns null, and returns the labels in
        /// order.
        /// </summary>
        private static List<string> RunAll(PolicySetRun run)
        {
            var steps = new List<string>();
            for (PolicyAction action = run.Next(); action != null; action = run.Next())
            {
                steps.Add(action.Label);
                run.Apply(action);
            }
            return steps;
        }

        [Fact]
        public void ThePanelListsTheSetsShowsTheirDetailsAndEnactsOneByVotes()
        {
            TestGame.NewCampaign();
            (GauntletKingdomScreen screen, GauntletMovieIdentifier panel) = OpenPolicies();
            Assert.Contains("Parameter.SelectorDataSource=\"[Senate and Coronae] | Commons First\"", panel.Write());
            InformationManager.ShowInquiry(new InquiryData("Other", "", true, false, "Ok", null, null, null));
            TestGame.Tick(0.1f);
            // The panel hides while another inquiry is open.
            Assert.Contains("BLDBPolicySetsRoot (hidden)", panel.Write());
            InformationManager.AnswerInquiry(true);
            TestGame.Tick(0.1f);

            panel.Click("DetailsButton");
            GauntletMovieIdentifier info = PlanPickerTests.Movies(screen).Single(m => m.MovieName == "BLDBPolicyInfo");
            string summary = info.Write();
            // 220 of the 300 influence held.
            foreach (string line in new[] { "Enact 3, repeal 1.", "Estimated cost: 220 influence.", "You have 300 influence.", "Cost perks: none active." })
                Assert.Contains(line, summary);
            info.Click("PoliciesTab");
            // Citizenship costs 70: a 50 proposal plus 20 for a slightly-favor vote.
            Assert.Contains("Text=\"Enact\"|TextWidget Text=\"Citizenship\"|TextWidget Text=\"70 influence\"|TextWidget Text=\"proposal 50, your vote: Slightly favor\"", Flat(info));
            info.Click("PerksTab");
            Assert.Contains("Text=\"Firebrand\"|TextWidget Text=\"not owned\"", Flat(info));
            info.Click("CloseButton");
            Assert.DoesNotContain(info, PlanPickerTests.Movies(screen));
            TestGame.Tick(0.1f);

            int messages = TestGame.MessageCount;
            panel.Click("RefreshButton");
            // Refreshing reloads both sets before enacting.
            Assert.True(TestGame.TickUntil(() => TestGame.MessagesSince(messages).Contains("BannerlordDB: policy sets refreshed (2).")));
            Assert.True(panel.Click("EnactButton"));

            Assert.Contains(SenateSetDone, TestGame.MessagesSince(messages));
            // Compared order-insensitively, since the run order differs from the set's order.
            Assert.Equal(SenateSet.OrderBy(p => p.StringId), Clan.PlayerClan.Kingdom.ActivePolicies.OrderBy(p => p.StringId));
            Game.Current.GameStateManager.PopState();
        }

        [Fact]
        public void WithManualVotesEachStepWaitsForThePlayersVoteInTheDecisionWindow()
        {
            TestGame.NewCampaign();
            TestGame.Settings.AutoPolicyVotes = false;
            try
            {
                (GauntletKingdomScreen screen, GauntletMovieIdentifier panel) = OpenPolicies();
                int messages = TestGame.MessageCount;
                panel.Click("EnactButton");
                // Four votes, one for each step: three enactments and the Land Tax repeal.
                for (int votes = 0; votes < 4; votes++)
                {
                    Assert.True(TestGame.TickUntil(() => screen.DataSource.Decision.IsActive, 2f));
                    Assert.True(ManualPolicyRun.IsActive);
                    TestGame.Tick(0.05f);
                    Assert.Contains("BLDBPolicySetsRoot (hidden)", panel.Write());
                    var decision = (KingdomPolicyDecision)screen.DataSource.Decision.CurrentDecision;
                    // Citizenship needs the slightly-favor vote, and the other steps pass with a
                    // neutral vote.
                    screen.DataSource.Decision.CastVote(true, decision.Policy == DefaultPolicies.Citizenship ? SupportWeights.SlightlyFavor : SupportWeights.StayNeutral);
                    // An inquiry opened after the vote holds the next step back until the player answers it.
                    InformationManager.ShowInquiry(new InquiryData("Other", "", true, false, "Ok", null, null, null));
                    TestGame.Tick(0.2f);
                    // Casting the vote closes the decision window.
                    Assert.False(screen.DataSource.Decision.IsActive);
                    InformationManager.AnswerInquiry(true);
                }
                Assert.True(TestGame.TickUntil(() => !ManualPolicyRun.IsActive, 2f));
                Assert.Contains(SenateSetDone, TestGame.MessagesSince(messages));
                Game.Current.GameStateManager.PopState();
            }
            finally
            {
                // Votes are restored to automatic for later tests.
                TestGame.Settings.AutoPolicyVotes = true;
            }
        }

        [Fact]
        public void ABlockedKingdomIsReportedAndLeftAsItWas()
        {
            TestGame.NewCampaign();
            (_, GauntletMovieIdentifier panel) = OpenPolicies();
            Kingdom kingdom = Clan.PlayerClan.Kingdom;
            Clan.PlayerClan.IsUnderMercenaryService = true;
            int messages = TestGame.MessageCount;

            panel.Click("EnactButton");

            // A mercenary clan cannot propose policies, so nothing is enacted and no influence is
            // spent.
            Assert.Contains("GalriDor: set Senate and Coronae: nothing changed; not in this game version, skipped: policy_wergild. Spent 0 influence. Stopped: Mercenaries cannot propose policies.", TestGame.MessagesSince(messages));
            // The kingdom keeps the policies it started with.
            Assert.Equal(new[] { DefaultPolicies.FeudalInheritance, DefaultPolicies.LandTax }, kingdom.ActivePolicies);
            Clan.PlayerClan.IsUnderMercenaryService = false;
            kingdom.AddDecision(new KingdomPolicyDecision(kingdom.RulingClan, DefaultPolicies.Senate), true);
            // An open decision also blocks the run, as does having no kingdom.
            Assert.Equal("The kingdom has an open decision. Resolve it first.", KingdomPolicyExecutor.BlockReason());
            Clan.PlayerClan.Kingdom = null;
            Assert.Equal("You are not in a kingdom.", KingdomPolicyExecutor.BlockReason());
            Game.Current.GameStateManager.PopState();
        }

        [Fact]
        public void TheCheapestAffordableStepGoesFirstEnactmentsBeforeRepealsUntilTheInfluenceRunsOut()
        {
            TestGame.NewCampaign();
            // Enactments come before the repeal, cheapest first.
            Assert.Equal(new[] { "Enact Senate", "Enact Military Coronae", "Repeal Land Tax", "Enact Citizenship" },
                RunAll(new PolicySetRun(SenateSet, new List<string>())));

            TestGame.NewCampaign();
            Clan.PlayerClan.Influence = 60;
            var run = new PolicySetRun(SenateSet, new List<string>());
            Assert.Equal(new[] { "Enact Senate" }, RunAll(run));
            // Senate costs 50 of the 60 influence. The next step also costs 50, so the run stops
            // with 10 left.
            Assert.Equal("Not enough influence for the next step: it costs 50, you have 10.", run.Result.StopReason);
        }

        [Fact]
        public void RoyalPrivilegeGoesFirstForARulerOnlyWhenAnotherChangeNeedsAnOverride()
        {
            TestGame.NewCampaign();
            Clan.PlayerClan.Kingdom.RulingClan = Clan.PlayerClan;
            var target = new List<PolicyObject> { DefaultPolicies.Senate, DefaultPolicies.RoyalPrivilege, DefaultPolicies.FeudalInheritance, DefaultPolicies.LandTax };
            // Without a change that needs an override, Royal Privilege keeps its place in the
            // order.
            Assert.Equal("Enact Senate", new PolicySetRun(target, new List<string>()).Next().Label);

            target.Add(DefaultPolicies.CouncilOfTheCommons);
            PolicyAction first = new PolicySetRun(target, new List<string>()).Next();
            // Council of the Commons needs a 130 override on its own, so Royal Privilege, at 70,
            // is enacted first.
            Assert.Equal(("Enact Royal Privilege", 70), (first.Label, first.OverrideCost));
            Assert.Equal(130, KingdomPolicyPlanner.Evaluate(DefaultPolicies.CouncilOfTheCommons, false).OverrideCost);
            Clan.PlayerClan.Influence = 1000;
            RunAll(new PolicySetRun(target, new List<string>()));
            Assert.Contains(DefaultPolicies.CouncilOfTheCommons, Clan.PlayerClan.Kingdom.ActivePolicies);
        }

        [Fact]
        public void ALordCastsTheCheapestWinningVoteAndAStepNoVoteWinsIsLeftOutAndNotRetriedOnceFailed()
        {
            TestGame.NewCampaign();
            PolicyAction citizenship = KingdomPolicyPlanner.Evaluate(DefaultPolicies.Citizenship, false);
            // A slightly-favor vote wins Citizenship: 20 for support on top of the 50 proposal.
            Assert.Equal((SupportWeights.SlightlyFavor, 20, 70), (citizenship.PlayerWeight, citizenship.SupportCost, citizenship.TotalCost));
            Assert.Equal(SupportWeights.StronglyFavor, KingdomPolicyPlanner.Evaluate(DefaultPolicies.ForgivenessOfDebts, false).PlayerWeight);
            Assert.False(KingdomPolicyPlanner.Evaluate(DefaultPolicies.CouncilOfTheCommons, false).Feasible);
            Assert.False(KingdomPolicyPlanner.Evaluate(DefaultPolicies.FeudalInheritance, true).Feasible);
            Hero.MainHero.HeroDeveloper.AddPerk(DefaultPerks.Charm.Firebrand);
            Hero.MainHero.HeroDeveloper.AddPerk(DefaultPerks.Charm.FlexibleEthics);
            // With the two charm perks, the proposal drops from 50 to 40 and support from 20 to
            // 16.
            Assert.Equal((40, 16), (KingdomPolicyPlanner.Evaluate(DefaultPolicies.Citizenship, false).ProposalCost, KingdomPolicyPlanner.Evaluate(DefaultPolicies.Citizenship, false).SupportCost));

            var run = new PolicySetRun(new[] { DefaultPolicies.CouncilOfTheCommons, DefaultPolicies.Senate, DefaultPolicies.FeudalInheritance, DefaultPolicies.LandTax }, new List<string>());
            PolicyAction senate = run.Next();
            // Senate is recorded as failed. It is not retried, and Council of the Commons cannot
            // pass, so no step is left.
            run.Record(senate, false, 0);
            Assert.Null(run.Next());
            Assert.Equal(new[] { "Enact Senate" }, run.Result.Failed);
            Assert.Equal("These changes cannot pass the vote: Enact Council of the Commons.", run.Result.StopReason);
        }
    }
}
