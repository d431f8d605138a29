/*
 * Covers the build picker that opens when a campaign starts. Picking a build shows a summary
 * inquiry, and accepting it sets the culture. The build then answers each narrative menu of
 * character creation on a timer, ending on the review stage with the build stored as the main
 * hero's plan. Skipping leaves creation to the player. A menu option the game lacks, an age with
 * no option, or an unknown culture each stop or narrow the automatic part with a message.
 */
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CharacterCreationContent;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using Xunit;

namespace BLCharacterImport.Tests
{
    public class CharacterCreationTests
    {
        [Fact]
        public void APickedBuildFillsInCultureBackgroundAndAgeAndBecomesTheMainHerosPlan()
        {
            GameHost.StartNewCampaign();
            Assert.Equal(new[] { "Vlandian Duelist", "Imperial Envoy" }, MBInformationManager.ActiveMultiSelection.InquiryElements.Select(e => e.Title));
            MBInformationManager.AnswerMultiSelection(true, "Vlandian Duelist");
            Assert.Equal("GalriDor - summary: Vlandian Duelist", InformationManager.ActiveInquiry.TitleText);
            Assert.Contains("Background: Landholders, Brawler, Rider, Guard, Duelist", InformationManager.ActiveInquiry.Text);
            // Declining the summary returns to the build list, so the same build is picked again
            // and then confirmed.
            InformationManager.AnswerInquiry(false);
            MBInformationManager.AnswerMultiSelection(true, "Vlandian Duelist");
            InformationManager.AnswerInquiry(true);

            Assert.Equal("vlandia", Hero.MainHero.Culture.StringId);
            // The culture is applied at once, but the flow halts at the face generator for the
            // player.
            Assert.IsType<CharacterCreationFaceGeneratorStage>(TestGame.Manager.CurrentStage);
            int messages = TestGame.MessageCount;
            TestGame.Manager.NextStage();
            // Menus are answered one at a time with a pause: one answer after 0.45 seconds, a
            // second after 0.4 more, and the rest within the 3-second wait below.
            TestGame.Tick(0.45f);
            Assert.Single(TestGame.Manager.SelectedOptions);
            TestGame.Tick(0.4f);
            Assert.Equal(2, TestGame.Manager.SelectedOptions.Count);
            Assert.True(TestGame.TickUntil(() => TestGame.MessagesSince(messages).Contains("BannerlordDB: background and starting age applied."), 3f));

            Assert.IsType<CharacterCreationReviewStage>(TestGame.Manager.CurrentStage);
            Assert.Equal(new Dictionary<string, string>
            {
                ["narrative_parent_menu"] = "parent_landholders_option",
                ["narrative_childhood_menu"] = "childhood_brawler_option",
                ["narrative_education_menu"] = "education_rider_option",
                ["narrative_youth_menu"] = "youth_guard_option",
                ["narrative_adulthood_menu"] = "adulthood_duelist_option",
                ["narrative_age_selection_menu"] = "age_selection_young_adult_option",
            }, TestGame.Manager.SelectedOptions);
            TestGame.Manager.NextStage();
            // Leaving the review stage finishes creation, with the build's age and id set on the
            // hero.
            Assert.Equal(20, Hero.MainHero.Age);
            Assert.Equal(101, PlanStore.GetPlan(Hero.MainHero).Id);
        }

        [Fact]
        public void SkipLeavesCreationToThePlayer()
        {
            GameHost.StartNewCampaign();
            MBInformationManager.AnswerMultiSelection(false);

            // A full second of ticks gives any delayed step time to run before the asserts.
            TestGame.Tick(1f);

            Assert.IsType<CharacterCreationCultureStage>(TestGame.Manager.CurrentStage);
            Assert.Null(PlanStore.GetPlan(Hero.MainHero));
        }

        [Fact]
        public void AnOptionTheMenuLacksOrAnOddAgeStopsTheBackgroundAndRewindsIt()
        {
            string[] shown = TestGame.Create(TestGame.Build("empire", 20, "childhood_sailor_option"));
            Assert.Contains("GalriDor: no usable answer for 'narrative_childhood_menu' (the game does not offer this option in this menu), please choose it manually.", shown);
            // After the failure the manager is rewound to the first narrative menu rather than
            // left at the failing one.
            Assert.Equal("narrative_parent_menu", TestGame.Manager.CurrentMenu.StringId);
            Assert.IsType<CharacterCreationNarrativeStage>(TestGame.Manager.CurrentStage);

            // Age 25 leaves the age menu without a choice in the build, which is reported the same
            // way and also rewinds.
            shown = TestGame.Create(TestGame.Build("empire", 25, "childhood_leader_option"));
            Assert.Contains("GalriDor: no usable answer for 'narrative_age_selection_menu' (no choice for this stage in the build (empty or missing)), please choose it manually.", shown);
            Assert.Equal("narrative_parent_menu", TestGame.Manager.CurrentMenu.StringId);
        }

        [Fact]
        public void AnUnknownCultureIsLeftToThePlayer()
        {
            string[] shown = TestGame.Create(TestGame.Build("atlantis", 30, "childhood_leader_option"));

            Assert.Contains("GalriDor: unknown culture 'atlantis' in this build, skipping auto-pick.", shown);
            // The culture stays as it was, while the background and age are still applied.
            Assert.Equal("empire", Hero.MainHero.Culture.StringId);
            Assert.Contains("BannerlordDB: background and starting age applied.", shown);
        }
    }
}
