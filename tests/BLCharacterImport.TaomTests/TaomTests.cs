/*
 * Runs career plans against the TAOM career services. Each test starts a campaign whose main hero
 * is a knight of a given level, stores a plan through PlanStore, then reads the choices back from
 * ICareerDataService and the log. Choices are taken in plan order and stop at the first one the
 * career rules refuse, and the log gives the reason. Two further tests cover the build picker
 * opened at campaign start and a build race the player changes during creation.
 */
using System.Collections.Generic;
using System.Linq;
using TAOM;
using TAOM.Features.CareerSystem;
using TAOM.Features.FactionMap;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using Xunit;

namespace BLCharacterImport.Tests
{
    public class TaomTests
    {
        /// <summary>
        /// Resolved from the container on every access rather than cached, so each test reads the
        /// container's current service.
        /// </summary>
        private static ICareerDataService Careers => IoC.Resolve<ICareerDataService>();

        /// <summary>A new campaign whose main hero, at this level, picked the knight career.</summary>
        private static Hero Knight(int level)
        {
            TestGame.NewCampaign();
            Hero hero = Hero.MainHero;
            // Adds (level - 1) * 20 crossbow skill, for example 200 for Knight(11); the log lines
            // the tests check quote this level back, as 'level 2' or 'level 11'.
            hero.HeroDeveloper.ChangeSkillLevel(TestGame.Skill("crossbow"), (level - 1) * 20);
            ((CareerDataService)Careers).SetCareer(hero.StringId, "knight");
            return hero;
        }

        private static CharacterBuildDto CareerPlan(string career, params string[] choices) =>
            new CharacterBuildDto { Id = 7, Name = "Career", Level = 30, Career = new CareerPlanDto { Id = career, Choices = choices.ToList() } };

        [Fact]
        public void ThePlansCareerChoicesAreTakenInOrderUntilOneFails()
        {
            Hero hero = Knight(11);
            CharacterBuildDto build = TestGame.SyncBuilds().Builds.Single(b => b.Name == "Elven Knight");
            int messages = TestGame.MessageCount;

            PlanStore.SetPlan(hero, build);

            // Three choices are taken; the fourth, knight_honour, is refused, and the log names
            // the rule that stopped it.
            Assert.Equal(new[] { "knight_oath", "knight_valor", "knight_lance" }, Careers.GetChoiceIds(hero.StringId));
            Assert.Contains("BannerlordDB: career choice knight_lance given to Player.", TestGame.MessagesSince(messages));
            Assert.Contains("career automat stopped at 'knight_honour' for main_hero: keystone of the same tier already taken", TestGame.LogText);
            Assert.Equal(new[] { "knight_valor" }, ((CareerPassiveService)IoC.Resolve<ICareerPassiveService>()).ActivePassives["main_hero"]);
        }

        [Fact]
        public void NoFreePointOrAClosedTierStopsTheChoices()
        {
            Hero hero = Knight(2);
            PlanStore.SetPlan(hero, CareerPlan("knight", "knight_oath", "knight_valor"));
            // At level 2 knight_oath is taken and knight_valor then finds no free point, so a
            // single choice remains.
            Assert.Equal(new[] { "knight_oath" }, Careers.GetChoiceIds(hero.StringId));
            Assert.Contains("career automat stopped at 'knight_valor' for main_hero: no free career point at level 2", TestGame.LogText);

            hero = Knight(11);
            // A fresh campaign at level 11: knight_quest needs tier 3, which is not open yet, so
            // the list stays empty.
            PlanStore.SetPlan(hero, CareerPlan("knight", "knight_quest"));
            Assert.Empty(Careers.GetChoiceIds(hero.StringId));
            Assert.Contains("career automat stopped at 'knight_quest' for main_hero: tier 3 is not open at level 11", TestGame.LogText);
        }

        [Fact]
        public void ACompleteTierThreeGroupLiftsTheOneKeystonePerTierRule()
        {
            Hero hero = Knight(21);
            // Two tier-3 choices are added straight through the service, before any plan, to
            // complete that group.
            Careers.TryAddChoice(hero.StringId, "knight_quest", 10);
            Careers.TryAddChoice(hero.StringId, "knight_virtue", 10);

            PlanStore.SetPlan(hero, CareerPlan("knight", "knight_oath", "knight_honour"));

            // Unlike the level-11 case above, knight_honour is accepted after knight_oath here,
            // and plan choices are appended after the existing ones.
            Assert.Equal(new[] { "knight_quest", "knight_virtue", "knight_oath", "knight_honour" }, Careers.GetChoiceIds(hero.StringId));
        }

        [Fact]
        public void APlanForAnotherCareerWarnsOnce()
        {
            Hero hero = Knight(5);
            int messages = TestGame.MessageCount;

            PlanStore.SetPlan(hero, CareerPlan("mystic", "mystic_trance"));
            // Applying again right after setting the plan checks that the career mismatch warning
            // is not repeated.
            PlanStore.ApplyNow(hero);

            Assert.Single(TestGame.MessagesSince(messages), m => m.StartsWith("BannerlordDB: the build's plan is for career 'mystic' but your career is 'knight'."));
            Assert.Empty(Careers.GetChoiceIds(hero.StringId));
        }

        [Fact]
        public void TheFactionTooltipStaysHiddenWhileTheBuildPickerIsOpen()
        {
            GameHost.StartNewCampaign();
            FactionDisplayHelper.ShowHoverTooltip("Battania");
            // The build picker opened by the new campaign is still up, so no tooltip is set.
            Assert.Null(InformationManager.Tooltip);

            // Skipping the picker closes it, and the same hover then sets the tooltip.
            MBInformationManager.AnswerMultiSelection(false);
            FactionDisplayHelper.ShowHoverTooltip("Battania");
            Assert.Equal("Faction: Battania", InformationManager.Tooltip);
        }

        [Fact]
        public void TheBuildsRaceIsSetAndARaceChangedAwayFromItStopsTheBackground()
        {
            CharacterBuildDto build = TestGame.Build("battania", 20, "childhood_hunter_option");
            build.Race = "elf";

            string[] shown = TestGame.Create(build, () =>
            {
                // Runs during creation after the build's race is applied; it checks the value set,
                // then changes the race so the background step meets a mismatch.
                Assert.Equal(1, CharacterObject.PlayerCharacter.Race);
                CharacterObject.PlayerCharacter.Race = 2;
            });

            Assert.Contains("GalriDor: the build needs race 'elf' (now 'dwarf'). Choose it on the appearance screen; the background is filled automatically when the race matches.", shown);
            // The background is left unfilled while the race differs from the build's.
            Assert.Empty(TestGame.Manager.SelectedOptions);

            // Back to the appearance screen, the build's race chosen, Next: the background is filled.
            int messages = TestGame.MessageCount;
            TestGame.Manager.ActivateStage(1);
            CharacterObject.PlayerCharacter.Race = 1;
            TestGame.Manager.NextStage();
            Assert.True(TestGame.TickUntil(() => TestGame.MessagesSince(messages).Contains("BannerlordDB: background and starting age applied."), 4f));
            Assert.Equal(new Dictionary<string, string>
            {
                ["narrative_parent_menu"] = "parent_merchants_option",
                ["narrative_childhood_menu"] = "childhood_hunter_option",
                ["narrative_education_menu"] = "education_rider_option",
                ["narrative_youth_menu"] = "youth_guard_option",
                ["narrative_adulthood_menu"] = "adulthood_duelist_option",
                ["narrative_age_selection_menu"] = "age_selection_young_adult_option",
            }, TestGame.Manager.SelectedOptions);
        }
    }
}
