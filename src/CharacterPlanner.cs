namespace BLCharacterImport;

using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;

/// <summary>
/// Plan based character development for imported heroes.
/// Applies an imported build to a hero: perks the character qualifies for,
/// focus points spent on the plan skills, and attribute points spent on the
/// plan attributes. Each step runs only when it is enabled in the import settings.
/// </summary>
internal static class CharacterPlanner
{
    /// <summary>
    /// Entry point for one hero. Steps run in a fixed order: perks first, then focus, then
    /// attributes, then the career bridge, each only when its setting is on.
    /// </summary>
    public static void Apply(Hero hero, CharacterBuildDto plan)
    {
        // Returns at once when nothing is enabled, so a null hero or plan is never touched.
        if (hero == null || plan == null || !ImportConfig.AnyAutoDevelopment)
        {
            return;
        }
        // Dead heroes and heroes whose developer is not yet initialized are skipped, because every
        // later step reads or writes through HeroDeveloper.
        if (!hero.IsAlive || hero.HeroDeveloper == null || !hero.HeroDeveloper.IsDeveloperInitialized)
        {
            return;
        }

        if (ImportConfig.AutoPerks) ApplyPerks(hero, plan);
        if (ImportConfig.AutoFocus) SpendFocus(hero, plan);
        if (ImportConfig.AutoAttributes) SpendAttributes(hero, plan);
        if (ImportConfig.AutoCareer) TaomCareerBridge.Apply(hero, plan);
    }

    /// <summary>Add the plan perks wherever the hero qualifies
    /// (skill level reached, no alternative perk already taken). Never removes perks.</summary>
    private static void ApplyPerks(Hero hero, CharacterBuildDto plan)
    {
        // Perk ids that do not resolve, and perks with no skill, are dropped. Lower requirements
        // are handled first, so with two alternatives in the plan the one with the lower
        // requirement that the hero qualifies for is taken and the other is then skipped.
        foreach (PerkObject perk in plan.Perks.Select(FindPerk).Where(p => p != null && p.Skill != null)
                     .OrderBy(p => p.RequiredSkillValue).ToList())
        {
            if (hero.GetPerkValue(perk))
            {
                continue;
            }
            // Alternative perks exclude each other, so a perk is never added next to its already
            // taken pair.
            if (perk.AlternativePerk != null && hero.GetPerkValue(perk.AlternativePerk))
            {
                continue;
            }
            // Perks above the current skill level are left for a later run; nothing here raises
            // skills.
            if (hero.GetSkillValue(perk.Skill) < perk.RequiredSkillValue)
            {
                continue;
            }

            hero.HeroDeveloper.AddPerk(perk);
            ImportLog.Write("  perk " + perk.StringId + " for " + hero.StringId);
            ImportLog.Show("BannerlordDB: perk " + perk.Name + " given to " + hero.Name + " (plan: " + plan.Name + ").");
        }
    }

    /// <summary>Spend every unspent focus point, one at a time, on the plan skill
    /// picked by NextFocusSkill, until no plan skill can take more focus.</summary>
    private static void SpendFocus(Hero hero, CharacterBuildDto plan)
    {
        HeroDeveloper dev = hero.HeroDeveloper;
        Dictionary<SkillObject, int> spent = new Dictionary<SkillObject, int>();
        // Each pass adds exactly one point and then re-ranks, because the choice depends on the
        // focus just spent.
        while (dev.UnspentFocusPoints > 0)
        {
            SkillObject skill = NextFocusSkill(hero, plan);
            // A null result means no plan skill accepts focus any more; leftover points stay
            // unspent.
            if (skill == null)
            {
                break;
            }

            dev.AddFocus(skill, 1, true);
            // The counts only feed the summary message, one entry per skill in first-spent order.
            spent[skill] = spent.TryGetValue(skill, out int n) ? n + 1 : 1;
            ImportLog.Write("  focus +1 " + skill.StringId + " (" + dev.GetFocus(skill) + ") for " + hero.StringId);
        }

        if (spent.Count > 0)
        {
            IEnumerable<string> parts = spent.Select(pair => pair.Key.Name + " +" + pair.Value);
            ImportLog.Show("BannerlordDB: focus points spent for " + hero.Name + ": " + string.Join(", ", parts)
                + " (plan: " + plan.Name + ").");
        }
    }

    /// <summary>The next focus point goes to the plan skill with the highest level
    /// whose current focus is still below the plan target; once the plan is reached,
    /// leftover points go to the highest plan skill that can take them.</summary>
    private static SkillObject NextFocusSkill(Hero hero, CharacterBuildDto plan)
    {
        HeroDeveloper dev = hero.HeroDeveloper;
        // Skill ids that do not resolve and entries with no target are ignored.
        var entries = plan.Skills
            .Select(pair => new { Skill = FindSkill(pair.Key), Target = pair.Value })
            .Where(x => x.Skill != null && x.Target != null)
            .ToList();

        // The planned level ranks first, then the largest focus gap, then the ordinal id as a
        // stable tie-break. For example, skills at level 200 and 150 with gaps 1 and 3: the level
        // 200 skill still wins.
        var underTarget = entries
            .Where(x => dev.GetFocus(x.Skill) < x.Target.Focus && dev.CanAddFocusToSkill(x.Skill))
            .OrderByDescending(x => x.Target.Level)
            .ThenByDescending(x => x.Target.Focus - dev.GetFocus(x.Skill))
            .ThenBy(x => x.Skill.StringId, StringComparer.Ordinal)
            .FirstOrDefault();
        if (underTarget != null)
        {
            return underTarget.Skill;
        }

        // This fallback is used only once every resolvable plan skill has reached its focus
        // target; it returns null when none can take focus.
        return entries
            .Where(x => dev.CanAddFocusToSkill(x.Skill))
            .OrderByDescending(x => x.Target.Level)
            .ThenBy(x => x.Skill.StringId, StringComparer.Ordinal)
            .Select(x => x.Skill)
            .FirstOrDefault();
    }

    /// <summary>Spend every unspent attribute point on the plan attribute whose value
    /// most undershoots its target; once all targets are reached, leftover points go to
    /// the plan attribute with the highest target that is still below the maximum.</summary>
    private static void SpendAttributes(Hero hero, CharacterBuildDto plan)
    {
        HeroDeveloper dev = hero.HeroDeveloper;
        // Attributes at the model maximum are never chosen, so the loop ends once every plan
        // attribute is capped.
        int attributeCap = Campaign.Current.Models.CharacterDevelopmentModel.MaxAttribute;
        Dictionary<CharacterAttribute, int> spent = new Dictionary<CharacterAttribute, int>();
        while (dev.UnspentAttributePoints > 0)
        {
            // Rebuilt on every pass, because each point changes the current values and the gaps.
            var targets = plan.Attributes
                .Select(pair => new { Attribute = FindAttribute(pair.Key), Target = pair.Value })
                .Where(x => x.Attribute != null)
                .Select(x => new { x.Attribute, x.Target, Current = hero.GetAttributeValue(x.Attribute) })
                .Where(x => x.Current < attributeCap)
                .ToList();

            // The largest shortfall goes first. With targets 6 and 5 against current values 3 and
            // 4, the first one gets points until the gaps are equal, then the ordinal id breaks
            // the tie.
            var chosen = targets.Where(x => x.Current < x.Target)
                .OrderByDescending(x => x.Target - x.Current)
                .ThenBy(x => x.Attribute.StringId, StringComparer.Ordinal)
                .FirstOrDefault()
                ?? targets.OrderByDescending(x => x.Target)
                    .ThenBy(x => x.Attribute.StringId, StringComparer.Ordinal)
                    .FirstOrDefault();
            if (chosen == null)
            {
                break;
            }

            dev.AddAttribute(chosen.Attribute, 1, true);
            spent[chosen.Attribute] = spent.TryGetValue(chosen.Attribute, out int n) ? n + 1 : 1;
            ImportLog.Write("  attribute +1 " + chosen.Attribute.StringId + " for " + hero.StringId);
        }

        if (spent.Count > 0)
        {
            IEnumerable<string> parts = spent.Select(pair => pair.Key.Name + " +" + pair.Value);
            ImportLog.Show("BannerlordDB: attribute points spent for " + hero.Name + ": " + string.Join(", ", parts)
                + " (plan: " + plan.Name + ").");
        }
    }

    private static PerkObject FindPerk(string id) =>
        PerkObject.All.FirstOrDefault(perk => perk != null && perk.StringId == id);

    private static SkillObject FindSkill(string id) =>
        TaleWorlds.CampaignSystem.Extensions.Skills.All.FirstOrDefault(skill => skill != null && skill.StringId == id);

    private static CharacterAttribute FindAttribute(string id) =>
        TaleWorlds.CampaignSystem.Extensions.Attributes.All.FirstOrDefault(attribute => attribute != null && attribute.StringId == id);
}
