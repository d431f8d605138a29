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
        internal static CharacterCreationManager Manager => ((CharacterCreationState)Game.Current.GameStateManager.ActiveState).CharacterCreationManager;

        [Fact]
        public void APickedBuildFillsInCultureBackgroundAndAgeAndBecomesTheMainHerosPlan()
        {
            GameHost.StartNewCampaign();
            Assert.Equal(new[] { "Vlandian Duelist", "Imperial Envoy" }, MBInformationManager.ActiveMultiSelection.InquiryElements.Select(e => e.Title));
            MBInformationManager.AnswerMultiSelection(true, "Vlandian Duelist");
            Assert.Equal("GalriDor - summary: Vlandian Duelist", InformationManager.ActiveInquiry.TitleText);
            Assert.Contains("Background: Landholders, Brawler, Rider, Guard, Duelist", InformationManager.ActiveInquiry.Text);
            InformationManager.AnswerInquiry(false);
            MBInformationManager.AnswerMultiSelection(true, "Vlandian Duelist");
            InformationManager.AnswerInquiry(true);

            Assert.Equal("vlandia", Hero.MainHero.Culture.StringId);
            Assert.IsType<CharacterCreationFaceGeneratorStage>(Manager.CurrentStage);
            int messages = TestGame.MessageCount;
            Manager.NextStage();
            TestGame.Tick(0.45f);
            Assert.Single(Manager.SelectedOptions);
            TestGame.Tick(0.4f);
            Assert.Equal(2, Manager.SelectedOptions.Count);
            Assert.True(TestGame.TickUntil(() => TestGame.MessagesSince(messages).Contains("BannerlordDB: background and starting age applied."), 3f));

            Assert.IsType<CharacterCreationReviewStage>(Manager.CurrentStage);
            Assert.Equal(new Dictionary<string, string>
            {
                ["narrative_parent_menu"] = "parent_landholders_option",
                ["narrative_childhood_menu"] = "childhood_brawler_option",
                ["narrative_education_menu"] = "education_rider_option",
                ["narrative_youth_menu"] = "youth_guard_option",
                ["narrative_adulthood_menu"] = "adulthood_duelist_option",
                ["narrative_age_selection_menu"] = "age_selection_young_adult_option",
            }, Manager.SelectedOptions);
            Manager.NextStage();
            Assert.Equal(20, Hero.MainHero.Age);
            Assert.Equal(101, PlanStore.GetPlan(Hero.MainHero).Id);
        }

        [Fact]
        public void SkipLeavesCreationToThePlayer()
        {
            GameHost.StartNewCampaign();
            MBInformationManager.AnswerMultiSelection(false);

            TestGame.Tick(1f);

            Assert.IsType<CharacterCreationCultureStage>(Manager.CurrentStage);
            Assert.Null(PlanStore.GetPlan(Hero.MainHero));
        }

        /// <summary>Character creation driven by the mod with this build, the player leaving the face stage.</summary>
        internal static string[] Create(CharacterBuildDto build, System.Action onFaceStage = null)
        {
            GameHost.StartNewCampaign();
            MBInformationManager.AnswerMultiSelection(false);
            int messages = TestGame.MessageCount;
            ImportSession.PendingBuild = build;
            CharacterCreationManager_ActivateStage_Patch.DriveCurrentStage(Manager, build);
            onFaceStage?.Invoke();
            Manager.NextStage();
            TestGame.Tick(3f);
            return TestGame.MessagesSince(messages);
        }

        internal static CharacterBuildDto Build(string culture, int age, string childhood) => new CharacterBuildDto
        {
            Name = "Test",
            HasCreation = true,
            Culture = culture,
            StartingAge = age,
            OriginChoices =
            {
                ["parents"] = "parent_merchants_option", ["childhood"] = childhood, ["education"] = "education_rider_option",
                ["youth"] = "youth_guard_option", ["adulthood"] = "adulthood_duelist_option",
            },
        };

        [Fact]
        public void AnOptionTheMenuLacksOrAnOddAgeStopsTheBackgroundAndRewindsIt()
        {
            string[] shown = Create(Build("empire", 20, "childhood_sailor_option"));
            Assert.Contains("GalriDor: no usable answer for 'narrative_childhood_menu' (the game does not offer this option in this menu), please choose it manually.", shown);
            Assert.Equal("narrative_parent_menu", Manager.CurrentMenu.StringId);
            Assert.IsType<CharacterCreationNarrativeStage>(Manager.CurrentStage);

            shown = Create(Build("empire", 25, "childhood_leader_option"));
            Assert.Contains("GalriDor: no usable answer for 'narrative_age_selection_menu' (no choice for this stage in the build (empty or missing)), please choose it manually.", shown);
            Assert.Equal("narrative_parent_menu", Manager.CurrentMenu.StringId);
        }

        [Fact]
        public void AnUnknownCultureIsLeftToThePlayer()
        {
            string[] shown = Create(Build("atlantis", 30, "childhood_leader_option"));

            Assert.Contains("GalriDor: unknown culture 'atlantis' in this build, skipping auto-pick.", shown);
            Assert.Equal("empire", Hero.MainHero.Culture.StringId);
            Assert.Contains("BannerlordDB: background and starting age applied.", shown);
        }
    }
}
