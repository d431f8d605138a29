/*
 * Drives the arena master's retraining dialogue for a companion who has a plan. The player picks
 * the hero and the mod's reset line. The master then quotes the skills whose perks stray from the
 * plan and a price. Confirming charges the gold, removes the stray perks and gives the plan's
 * perks back.
 */
using System.Linq;
using TaleWorlds.CampaignSystem;
using Xunit;
using static BLCharacterImport.Tests.DevelopmentTests;
using static BLCharacterImport.Tests.TestGame;

namespace BLCharacterImport.Tests
{
    public class ArenaTests
    {
        /// <summary>The player asks the arena master to retrain this hero and picks the mod's line.</summary>
        private static ConversationManager AskForReset(Hero hero)
        {
            ConversationManager conversation = Campaign.Current.ConversationManager;
            conversation.StartConversation("arena_master_pre_talk");
            Choose(conversation, "I want one of my clan retrained.");
            Choose(conversation, hero.Name.ToString());
            Choose(conversation, "Reset the skills whose perks do not match the plan ");
            return conversation;
        }

        /// <summary>
        /// Picks the first player option whose text starts with the given prefix and returns
        /// ChooseOption's result, so a refused option can be asserted false.
        /// </summary>
        private static bool Choose(ConversationManager conversation, string text) =>
            conversation.ChooseOption(conversation.PlayerOptions.FindIndex(o => o.Text.StartsWith(text)));

        [Fact]
        public void TheArenaMasterResetsTheSkillsWhosePerksAreOutsideThePlanForGold()
        {
            TestGame.NewCampaign();
            Hero ira = TestGame.Companion("companion_ira");
            ira.HeroDeveloper.ChangeSkillLevel(Skill("one_handed"), 20);
            ira.HeroDeveloper.AddPerk(Perk("OneHandedBasher"));
            // The plan holds WrappedHandles and SwiftStrike but not Basher, so One Handed counts
            // as outside the plan.
            PlanStore.SetPlan(ira, Plan("Blade", "one_handed:0:100", "vigor:2", "OneHandedWrappedHandles", "OneHandedSwiftStrike"), false);
            Hero.MainHero.Gold = 1000;

            ConversationManager conversation = AskForReset(ira);
            Assert.StartsWith("I can reset One Handed to match the plan Blade. It will cost 2400 <img", conversation.NpcText);
            ConversationOption yes = conversation.PlayerOptions.First(o => o.Text == "Yes, I am sure.");
            // With 1000 gold the confirm option is still offered but not clickable, and it carries
            // the reason as its explanation.
            Assert.Equal((false, "You don't have enough denars."), (yes.IsClickable, yes.Explanation));
            Assert.False(Choose(conversation, "Yes, I am sure."));
            Choose(conversation, "Actually, I have changed my mind.");

            Hero.MainHero.Gold = 3000;
            int messages = TestGame.MessageCount;
            conversation = AskForReset(ira);
            Assert.True(Choose(conversation, "Yes, I am sure."));

            // 3000 gold minus the quoted 2400 leaves 600; at 40 per point, as the next test's name
            // puts it, 2400 is 60 points of One Handed.
            Assert.Equal(600, Hero.MainHero.Gold);
            Assert.False(ira.GetPerkValue(Perk("OneHandedBasher")));
            Assert.True(ira.GetPerkValue(Perk("OneHandedWrappedHandles")) && ira.GetPerkValue(Perk("OneHandedSwiftStrike")));
            Assert.Contains("BannerlordDB: perks reset for Ira in One Handed (plan: Blade), paid 2400 denars; plan perks given back.", TestGame.MessagesSince(messages));
            Assert.Equal("It is done.", conversation.NpcText);
        }

        [Fact]
        public void OnlyPlannedSkillsOfAtLeast25WithAPerkOutsideThePlanCountAndEachCosts40PerPoint()
        {
            TestGame.NewCampaign();
            Hero ira = TestGame.Companion("companion_ira");
            ira.HeroDeveloper.ChangeSkillLevel(Skill("bow"), 30);
            ira.HeroDeveloper.ChangeSkillLevel(Skill("riding"), 30);
            ira.HeroDeveloper.ChangeSkillLevel(Skill("charm"), 20);
            foreach (string perk in new[] { "OneHandedBasher", "BowDeadAim", "RidingFullSpeed", "CharmInBloom", "CharmFirebrand" })
                ira.HeroDeveloper.AddPerk(Perk(perk));
            CharacterBuildDto plan = Plan("Mixed", "bow:0:100", "vigor:2", "OneHandedWrappedHandles", "BowBowControl", "CharmFirebrand");
            PlanStore.SetPlan(ira, plan, false);

            // Bow counts for BowDeadAim beside the planned BowBowControl, and One Handed counts
            // for Basher. Riding is skipped although its perk is unplanned, since no riding skill
            // or perk is in the plan. Charm, raised by just 20, stays under the test name's
            // minimum of 25.
            Assert.Equal(new[] { "bow", "one_handed" }, ArenaPlanReset.FindSkillsOutsidePlan(ira, plan).Select(s => s.StringId));
            // 2800 at 40 per point is 70 points across Bow and One Handed, listed in the order
            // returned above.
            Assert.StartsWith("I can reset Bow, One Handed to match the plan Mixed. It will cost 2800 ", AskForReset(ira).NpcText);
        }
    }
}
