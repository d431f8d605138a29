/*
 * Checks that stored plans steer companions' development as their skills rise. Perks are given
 * when their skill allows, and unspent focus and attribute points are spent by the plan. The
 * game's own spending is skipped only when a planned hero has some automatic setting on. Plan
 * builds plans from compact strings, and With sets the three settings for one test; other test
 * classes use both through static imports. It also checks that plans survive a save, follow the
 * website's edited copy, and that the career bridge stays off without TAOM.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;
using Xunit;
using static BLCharacterImport.Tests.TestGame;

namespace BLCharacterImport.Tests
{
    public class DevelopmentTests
    {
        /// <summary>
        /// Skills are 'id:focus:level' and attributes 'id:value', comma separated; for example
        /// 'one_handed:2:150' plans focus 2 and level 150. The id is the name's hash code, so equal
        /// names give equal ids within one run.
        /// </summary>
        internal static CharacterBuildDto Plan(string name, string skills, string attributes, params string[] perks)
        {
            var plan = new CharacterBuildDto { Id = name.GetHashCode(), Name = name };
            foreach (string[] s in skills.Split(',').Select(s => s.Split(':')))
                plan.Skills[s[0]] = new PlanSkillDto { Focus = int.Parse(s[1]), Level = int.Parse(s[2]) };
            foreach (string[] a in attributes.Split(',').Select(a => a.Split(':')))
                plan.Attributes[a[0]] = int.Parse(a[1]);
            plan.Perks.AddRange(perks);
            return plan;
        }

        /// <summary>Runs the test with the automatic development settings given, as the player set them in MCM.</summary>
        internal static void With(bool perks, bool focus, bool attributes, Action test)
        {
            BLImportSettings settings = TestGame.Settings;
            settings.AutoPerks = perks;
            settings.AutoFocus = focus;
            settings.AutoAttributes = attributes;
            try
            {
                test();
            }
            finally
            {
                settings.AutoPerks = true;
                // Resetting to perks on and focus and attributes off in finally keeps a failing
                // test from leaving its settings to the next.
                settings.AutoFocus = settings.AutoAttributes = false;
            }
        }

        [Fact]
        public void ACompanionWithAPlanIsDevelopedAlongItAndOneWithoutByTheGame() => With(true, true, true, () =>
        {
            TestGame.NewCampaign();
            Hero ira = TestGame.Companion("companion_ira");
            Hero borin = TestGame.Companion("companion_borin");
            PlanStore.SetPlan(ira, Plan("Blade", "one_handed:2:150,riding:1:100", "vigor:5,endurance:4",
                "OneHandedWrappedHandles", "OneHandedBasher", "OneHandedSwiftStrike"), false);
            int messages = TestGame.MessageCount;

            ira.HeroDeveloper.ChangeSkillLevel(Skill("one_handed"), 60);
            borin.HeroDeveloper.ChangeSkillLevel(Skill("bow"), 60);

            string[] shown = TestGame.MessagesSince(messages);
            Assert.Contains("BannerlordDB: perk Wrapped Handles given to Ira (plan: Blade).", shown);
            Assert.Contains("BannerlordDB: perk Swift Strike given to Ira (plan: Blade).", shown);
            // Basher is planned but not given: per the next test a taken alternative blocks a
            // perk, and WrappedHandles comes first in the plan.
            Assert.False(ira.GetPerkValue(Perk("OneHandedBasher")));
            Assert.Equal((2, 1), (ira.HeroDeveloper.GetFocus(Skill("one_handed")), ira.HeroDeveloper.GetFocus(Skill("riding"))));
            Assert.Contains("BannerlordDB: focus points spent for Ira: Riding +1 (plan: Blade).", shown);
            Assert.Contains("BannerlordDB: attribute points spent for Ira: Vigor +1 (plan: Blade).", shown);
            Assert.Equal(3, ira.GetAttributeValue(Attribute("vigor")));
            // Borin has no plan: the game spent his points on his best skill.
            Assert.Equal(3, borin.HeroDeveloper.GetFocus(Skill("bow")));
            Assert.Equal(3, borin.GetAttributeValue(Attribute("control")));
        });

        [Fact]
        public void PerksNeedTheSkillNoTakenAlternativeAndAKnownId() => With(true, false, false, () =>
        {
            TestGame.NewCampaign();
            Hero ira = TestGame.Companion("companion_ira");
            ira.HeroDeveloper.AddPerk(Perk("OneHandedBasher"));

            // Called directly, Apply leaves Basher as the only perk. WrappedHandles is its taken
            // alternative, SwiftStrike lacks skill, NoSuchPerk is unknown, and the riding and bow
            // perks are refused as well.
            CharacterPlanner.Apply(ira, Plan("P", "one_handed:0:100", "vigor:2",
                "OneHandedWrappedHandles", "OneHandedSwiftStrike", "NoSuchPerk", "RidingFullSpeed", "BowBowControl"));

            Assert.Equal(new[] { "OneHandedBasher" }, PerkObject.All.Where(ira.GetPerkValue).Select(p => p.StringId));
            ira.HeroDeveloper.ChangeSkillLevel(Skill("one_handed"), 10, false);
            CharacterPlanner.Apply(ira, Plan("P", "one_handed:0:100", "vigor:2", "OneHandedSwiftStrike"));
            Assert.True(ira.GetPerkValue(Perk("OneHandedSwiftStrike")));
        });

        [Fact]
        public void FocusGoesToThePlannedLevelThenTheGapThenTheLeftovers() => With(true, false, false, () =>
        {
            TestGame.NewCampaign();
            Hero borin = TestGame.Companion("companion_borin");
            PlanStore.SetPlan(borin, Plan("Focus", "athletics:3:100,bow:2:200,one_handed:3:100,throwing:0:50", "vigor:2"), false);
            borin.HeroDeveloper.ChangeSkillLevel(Skill("crossbow"), 200);
            Assert.Equal(10, borin.HeroDeveloper.UnspentFocusPoints);

            // AutoFocus is switched on only after the 10 points exist, so ApplyNow is what spends
            // them.
            TestGame.Settings.AutoFocus = true;
            PlanStore.ApplyNow(borin);

            // Parses 'focus +1 <skill>' log lines for Borin; 9 is the length of 'focus +1 ', and
            // the last 10 lines are the points just spent.
            string[] order = TestGame.LogText.Split('\n').Where(l => l.Contains("focus +1") && l.Contains("companion_borin"))
                .Select(l => l.Substring(l.IndexOf("focus +1 ") + 9).Split(' ')[0]).TakeLast(10).ToArray();
            // Bow, with the highest planned level, takes the first two points. Athletics and
            // one_handed then alternate, three each, and the last two go back to bow. Throwing,
            // planned at focus 0, gets none, and so does crossbow.
            Assert.Equal(new[] { "bow", "bow", "athletics", "one_handed", "athletics", "one_handed", "athletics", "one_handed", "bow", "bow" }, order);
            Assert.Equal(0, borin.HeroDeveloper.GetFocus(Skill("crossbow")));
        });

        [Fact]
        public void AttributesFillTheLargestGapUpToTheCap() => With(true, false, false, () =>
        {
            TestGame.NewCampaign();
            Hero borin = TestGame.Companion("companion_borin");
            PlanStore.SetPlan(borin, Plan("Attributes", "bow:0:10", "control:4,vigor:12"), false);
            borin.HeroDeveloper.ChangeSkillLevel(Skill("crossbow"), 1000);
            Assert.Equal(12, borin.HeroDeveloper.UnspentAttributePoints);

            TestGame.Settings.AutoAttributes = true;
            PlanStore.ApplyNow(borin);

            // Vigor, the largest gap to its planned 12, is filled only to 10, which the test name
            // calls the cap. Control then ends at 6, above its planned 4, and no point is left.
            Assert.Equal((10, 6, 0), (borin.GetAttributeValue(Attribute("vigor")), borin.GetAttributeValue(Attribute("control")), borin.HeroDeveloper.UnspentAttributePoints));
        });

        [Fact]
        public void TheGamesOwnDevelopmentIsSkippedOnlyForAHeroWithAPlanWhileSomethingIsAutomatic()
        {
            TestGame.NewCampaign();
            Hero ira = TestGame.Companion("companion_ira");
            PlanStore.SetPlan(ira, Plan("Kept", "riding:1:50", "vigor:2"), false);
            With(false, false, false, () =>
            {
                ira.HeroDeveloper.ChangeSkillLevel(Skill("one_handed"), 20);
                // With nothing automatic, the game spends the new focus point itself, even for a
                // hero with a plan.
                Assert.Equal(1, ira.HeroDeveloper.GetFocus(Skill("one_handed")));
            });
            With(false, true, false, () =>
            {
                // Only attributes are automatic here, which is still enough for the game to leave
                // the focus point unspent.
                TestGame.Settings.AutoFocus = false;
                TestGame.Settings.AutoAttributes = true;
                ira.HeroDeveloper.ChangeSkillLevel(Skill("one_handed"), 20);
                Assert.Equal(1, ira.HeroDeveloper.UnspentFocusPoints);
            });
        }

        [Fact]
        public void PlansAreKeptInTheSaveAndStillApplied()
        {
            TestGame.NewCampaign();
            PlanStore.SetPlan(TestGame.Companion("companion_ira"), Plan("Saved", "one_handed:0:100", "vigor:2", "OneHandedSwiftStrike"), false);

            // Round trip through a save: the plan must come back and still hand out perks on the
            // next skill gain.
            GameHost.LoadCampaign(GameHost.SaveCampaign());

            Hero ira = TestGame.Companion("companion_ira");
            Assert.Equal("Saved", PlanStore.GetPlan(ira).Name);
            ira.HeroDeveloper.ChangeSkillLevel(Skill("one_handed"), 10);
            Assert.True(ira.GetPerkValue(Perk("OneHandedSwiftStrike")));
        }

        [Fact]
        public void AStoredPlanFollowsTheWebsitesCopy()
        {
            TestGame.NewCampaign();
            List<CharacterBuildDto> builds = TestGame.SyncBuilds().Builds;
            Hero ira = TestGame.Companion("companion_ira");
            CharacterBuildDto build = builds.Last();
            PlanStore.SetPlan(ira, build, false);
            // Finds this build's payload in the site's account data by id; used both to edit it
            // and to restore it.
            JsonNode Payload(JsonNode data) => TestGame.Account(data, "builds").First(b => (int)b["id"] == build.Id)["payload"];
            JsonNode perks = null;
            TestGame.EditSite(data =>
            {
                // The original perks are kept so that finally can put the site back for other
                // tests.
                perks = Payload(data)["perks"].DeepClone();
                Payload(data)["perks"] = new JsonArray("OneHandedWrappedHandles");
            });
            try
            {
                int messages = TestGame.MessageCount;
                TestGame.SyncBuilds();

                Assert.Contains("BannerlordDB: plan \"" + build.Name + "\" updated from the website.", TestGame.MessagesSince(messages));
                Assert.Contains("OneHandedWrappedHandles", PlanStore.GetPlan(ira).Perks);
                Assert.True(ira.GetPerkValue(Perk("OneHandedWrappedHandles")));
            }
            finally
            {
                TestGame.EditSite(data => Payload(data)["perks"] = perks);
            }
        }

        [Fact]
        public void WithoutTaomTheCareerBridgeTurnsItselfOff()
        {
            TestGame.NewCampaign();
            TestGame.Settings.AutoCareer = true;
            try
            {
                // Choices uses a collection initializer, which adds to the list the object already
                // holds instead of assigning a new one.
                PlanStore.SetPlan(Hero.MainHero, new CharacterBuildDto { Id = 7, Name = "Career", Level = 9, Career = new CareerPlanDto { Id = "knight", Choices = { "knight_oath" } } });

                Assert.False(TaomCareerBridge.IsAvailable);
                Assert.DoesNotContain("career automat", TestGame.LogText);
            }
            finally
            {
                TestGame.Settings.AutoCareer = false;
            }
        }
    }
}
