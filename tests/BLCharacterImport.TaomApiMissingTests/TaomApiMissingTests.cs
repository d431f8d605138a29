using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Extensions;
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
            hero.HeroDeveloper.ChangeSkillLevel(System.Linq.Enumerable.First(Skills.All, s => s.StringId == "leadership"), 30);

            PlanStore.SetPlan(hero, plan);

            Assert.Contains("career automat disabled, TAOM API not found: assembly TAOM", TestGame.LogText);
            Assert.True(hero.GetPerkValue(DevelopmentPerk("LeadershipCombatTips")));
        }

        private static TaleWorlds.CampaignSystem.CharacterDevelopment.PerkObject DevelopmentPerk(string id) =>
            System.Linq.Enumerable.First(TaleWorlds.CampaignSystem.CharacterDevelopment.PerkObject.All, p => p.StringId == id);
    }
}
