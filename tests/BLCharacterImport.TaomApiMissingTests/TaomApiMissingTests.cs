/*
 * Starts a campaign with auto-career on, raises the main hero's leadership to 30 and stores a
 * build whose career is knight. Where the TAOM career API is not found, the log must say the
 * career automat is disabled, while the plan's perk is still granted.
 */
using TaleWorlds.CampaignSystem;
using Xunit;

namespace BLCharacterImport.Tests
{
    public class TaomApiMissingTests
    {
        [Fact]
        public void WithoutTheCareerApiTheBridgeTurnsItselfOffAndTheRestOfDevelopmentRuns()
        {
            TestGame.NewCampaign();
            Hero hero = Hero.MainHero;
            Assert.True(TestGame.Settings.AutoCareer);
            var plan = new CharacterBuildDto { Id = 7, Name = "Knight", Perks = { "LeadershipCombatTips" }, Career = new CareerPlanDto { Id = "knight", Choices = { "knight_oath" } } };
            hero.HeroDeveloper.ChangeSkillLevel(TestGame.Skill("leadership"), 30);

            PlanStore.SetPlan(hero, plan);

            Assert.Contains("career automat disabled, TAOM API not found: assembly TAOM", TestGame.LogText);
            Assert.True(hero.GetPerkValue(TestGame.Perk("LeadershipCombatTips")));
        }
    }
}
