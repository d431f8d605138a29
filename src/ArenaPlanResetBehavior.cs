/*
 * Adds a branch to the arena master's perk-reset conversation that, for a fee, clears the perks in
 * each skill where the hero holds perks that are not in the hero's stored plan. The behaviour
 * registers four dialog lines when a session launches. Every callback of ArenaPlanReset recomputes
 * the offer through Find, which reads the hero the game's own perk-reset behaviour has selected by
 * reflecting on its private field. Nothing is saved, so the offer always reflects the current
 * perks, gold and plan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Helpers;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.Core;
using TaleWorlds.Localization;

namespace BLCharacterImport
{
    /// <summary>Optional Arena Master offer to reset skills whose perks do not match the imported plan.</summary>
    public class ArenaPlanResetBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// The listener is non-serialized, so it is registered again on every session load instead
        /// of being restored from the save.
        /// </summary>
        public override void RegisterEvents()
            => CampaignEvents.OnSessionLaunchedEvent.AddNonSerializedListener(this, AddDialogs);

        /// <summary>
        /// Left empty because there is no state to persist; each offer is rebuilt from the live
        /// hero and PlanStore.
        /// </summary>
        public override void SyncData(IDataStore dataStore)
        {
        }

        private void AddDialogs(CampaignGameStarter campaignGameStarter)
        {
            // Adds a player choice in the game's attribute-selection state. It appears only when
            // ShowOption finds an applicable plan, and it leads to the offer line.
            campaignGameStarter.AddPlayerLine(
                "bldb_arena_plan_reset_ask",
                "arena_master_select_attribute",
                "bldb_arena_plan_reset_offer",
                "Reset the skills whose perks do not match the plan {BLDB_PLAN_NAME}.",
                ArenaPlanReset.ShowOption,
                null,
                100);
            // PrepareOffer fills in the text variables this line uses. If the offer has
            // disappeared by now, the condition fails and the line is not spoken.
            campaignGameStarter.AddDialogLine(
                "bldb_arena_plan_reset_offer_line",
                "bldb_arena_plan_reset_offer",
                "bldb_arena_plan_reset_accept",
                "I can reset {BLDB_PLAN_SKILLS} to match the plan {BLDB_PLAN_NAME}. It will cost {BLDB_PLAN_COST} {BLDB_GOLD_ICON}, {BLDB_AFTER_RESET}. Are you sure you want to go through with it?",
                ArenaPlanReset.PrepareOffer,
                null);
            // ApplyReset runs as the consequence. The choice is clickable only when CanAffordReset
            // succeeds, and afterwards the conversation continues in the game's reset-closure
            // state.
            campaignGameStarter.AddPlayerLine(
                "bldb_arena_plan_reset_yes",
                "bldb_arena_plan_reset_accept",
                "arena_master_perk_reset_closure",
                "Yes, I am sure.",
                null,
                ArenaPlanReset.ApplyReset,
                100,
                ArenaPlanReset.CanAffordReset);
            // Declining returns to the arena master's opening state without charging anything or
            // changing any perks.
            campaignGameStarter.AddPlayerLine(
                "bldb_arena_plan_reset_no",
                "bldb_arena_plan_reset_accept",
                "arena_master_pre_talk",
                "Actually, I have changed my mind.",
                null,
                null,
                100);
        }
    }

    internal static class ArenaPlanReset
    {
        /// <summary>
        /// Skills below this value are never offered, even when they hold unplanned perks.
        /// </summary>
        private const int MinSkillForReset = 25;
        /// <summary>
        /// The fee is the sum of the affected skills' current values times 40. For example, skills
        /// at 60 and 110 cost (60 + 110) × 40 = 6800 denars.
        /// </summary>
        private const int CostPerSkillLevel = 40;
        private const string GoldIcon = "{=!}<img src=\"General\\Icons\\Coin@2x\" extend=\"6\">";

        /// <summary>
        /// Is null if the field cannot be found, and in that case CurrentHero returns null and the
        /// option stays hidden.
        /// </summary>
        private static readonly FieldInfo HeroForResetField = AccessTools.Field(
            typeof(PerkResetCampaignBehavior), "_heroForPerkReset");

        /// <summary>
        /// A snapshot of one computed offer: the hero, the plan, the skills to clear and the total
        /// fee.
        /// </summary>
        private sealed class PlanReset
        {
            public Hero Hero;
            public CharacterBuildDto Plan;
            public List<SkillObject> Skills;
            public int Cost;
        }

        /// <summary>
        /// Sets only the plan name, which is the only variable the player line needs.
        /// </summary>
        public static bool ShowOption()
        {
            PlanReset offer = Find();
            if (offer == null) return false;

            MBTextManager.SetTextVariable("BLDB_PLAN_NAME", offer.Plan.Name);
            return true;
        }

        public static bool PrepareOffer()
        {
            PlanReset offer = Find();
            if (offer == null) return false;

            MBTextManager.SetTextVariable("BLDB_PLAN_NAME", offer.Plan.Name);
            MBTextManager.SetTextVariable("BLDB_PLAN_SKILLS", SkillNames(offer.Skills));
            MBTextManager.SetTextVariable("BLDB_PLAN_COST", offer.Cost);
            MBTextManager.SetTextVariable("BLDB_GOLD_ICON", GoldIcon);
            MBTextManager.SetTextVariable("BLDB_AFTER_RESET", ImportConfig.AutoPerks
                ? "and the perks from the plan will be given back right away"
                : "and you will pick the perks again yourself");
            return true;
        }

        /// <summary>
        /// Disables the accept choice when there is no offer or the hero's gold is below the fee.
        /// Otherwise it sets the tooltip to the fee amount followed by the coin icon.
        /// </summary>
        public static bool CanAffordReset(out TextObject explanation)
        {
            PlanReset offer = Find();
            if (offer == null || Hero.MainHero.Gold < offer.Cost)
            {
                explanation = new TextObject("You don't have enough denars.");
                return false;
            }

            MBTextManager.SetTextVariable("BLDB_GOLD_ICON", GoldIcon);
            explanation = new TextObject("{AMOUNT}{BLDB_GOLD_ICON}");
            explanation.SetTextVariable("AMOUNT", offer.Cost);
            return true;
        }

        /// <summary>
        /// Recomputes the offer and checks the gold again, because perks or gold may have changed
        /// since the offer was shown. Exceptions are logged and not rethrown, so a failure cannot
        /// break the conversation.
        /// </summary>
        public static void ApplyReset()
        {
            try
            {
                PlanReset offer = Find();
                if (offer == null || Hero.MainHero.Gold < offer.Cost) return;

                // No receiving character is passed, so the fee is taken from the main hero and not
                // given to anyone.
                GiveGoldAction.ApplyBetweenCharacters(Hero.MainHero, null, offer.Cost, false);
                foreach (SkillObject skill in offer.Skills)
                {
                    PerkHelper.ClearPerksForSkill(offer.Hero, skill);
                }
                // When AutoPerks is on, the plan's perks are reapplied right away. Otherwise the
                // cleared skills are left for the player to choose perks again.
                if (ImportConfig.AutoPerks) PlanStore.ApplyNow(offer.Hero);

                string skills = SkillNames(offer.Skills);
                string result = ImportConfig.AutoPerks
                    ? "plan perks given back"
                    : "pick the perks yourself";
                ImportLog.Show("BannerlordDB: perks reset for " + offer.Hero.Name +
                    " in " + skills + " (plan: " + offer.Plan.Name + "), paid " + offer.Cost +
                    " denars; " + result + ".");
                ImportLog.Write("arena plan reset for " + offer.Hero.StringId + ": " + skills +
                    ", cost " + offer.Cost + ", auto perks " + ImportConfig.AutoPerks);
            }
            catch (Exception ex) { ImportLog.Write("arena plan reset error: " + ex); }
        }

        /// <summary>
        /// Chains CurrentHero, then PlanStore.GetPlan, then FindSkillsOutsidePlan. It returns null
        /// when any step finds nothing, and on any exception, which it logs.
        /// </summary>
        private static PlanReset Find()
        {
            try
            {
                Hero hero = CurrentHero();
                CharacterBuildDto plan = hero == null ? null : PlanStore.GetPlan(hero);
                if (plan == null) return null;

                List<SkillObject> skills = FindSkillsOutsidePlan(hero, plan);
                if (skills.Count == 0) return null;

                return new PlanReset
                {
                    Hero = hero,
                    Plan = plan,
                    Skills = skills,
                    Cost = skills.Sum(skill => hero.GetSkillValue(skill) * CostPerSkillLevel)
                };
            }
            catch (Exception ex)
            {
                ImportLog.Write("arena plan reset check error: " + ex.Message);
                return null;
            }
        }

        /// <summary>Skills with at least one perk obtained outside the selected plan.</summary>
        internal static List<SkillObject> FindSkillsOutsidePlan(Hero hero, CharacterBuildDto plan)
        {
            // A skill qualifies only when the hero has an unplanned perk in it, the plan has at
            // least one perk in the same skill, and the skill value is 25 or more. For example, a
            // plan with perks only in one-handed, and a hero with unplanned perks in one-handed
            // (80) and bow (50), yields just one-handed. The ordinal sort keeps the list order
            // stable between callbacks.
            HashSet<string> planned = new HashSet<string>(plan.Perks);
            HashSet<SkillObject> plannedSkills = new HashSet<SkillObject>(PerkObject.All
                .Where(perk => perk != null && perk.Skill != null && planned.Contains(perk.StringId))
                .Select(perk => perk.Skill));
            return PerkObject.All
                .Where(perk => perk != null && perk.Skill != null && hero.GetPerkValue(perk)
                    && !planned.Contains(perk.StringId))
                .Select(perk => perk.Skill)
                .Distinct()
                .Where(skill => plannedSkills.Contains(skill))
                .Where(skill => hero.GetSkillValue(skill) >= MinSkillForReset)
                .OrderBy(skill => skill.StringId, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Returns the hero the game's perk-reset behaviour is currently handling, or null when
        /// there is no campaign, no such behaviour or no reflected field.
        /// </summary>
        private static Hero CurrentHero()
        {
            PerkResetCampaignBehavior behavior = Campaign.Current
                ?.GetCampaignBehavior<PerkResetCampaignBehavior>();
            return behavior != null && HeroForResetField != null
                ? HeroForResetField.GetValue(behavior) as Hero
                : null;
        }

        /// <summary>
        /// Joins the skills' display names with commas, in the order given.
        /// </summary>
        private static string SkillNames(IEnumerable<SkillObject> skills)
        {
            return string.Join(", ", skills.Select(skill => skill.Name.ToString()));
        }
    }
}
