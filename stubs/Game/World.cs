// Stand-in of the game's API: the default campaign world, heroes and their development, clans, kingdoms, perks, policies and skills (TaleWorlds.CampaignSystem, Helpers).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.CampaignSystem.Election;
using TaleWorlds.CampaignSystem.Extensions;
using TaleWorlds.Core;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.CampaignSystem
{
    public sealed class CultureObject : MBObjectBase
    {
        internal CultureObject(string stringId, string name) : base(stringId)
        {
            Name = new TextObject(name);
        }

        public TextObject Name { get; }
    }

    public sealed class CharacterObject : MBObjectBase
    {
        internal CharacterObject(Hero hero) : base(hero.StringId)
        {
            HeroObject = hero;
        }

        public static CharacterObject PlayerCharacter => Hero.MainHero?.CharacterObject;

        public Hero HeroObject { get; }

        /// <summary>Index into FaceGen.GetRaceNames().</summary>
        public int Race { get; set; }
    }

    public sealed class Hero : MBObjectBase
    {
        private readonly Dictionary<SkillObject, int> _skills = new Dictionary<SkillObject, int>();
        private readonly Dictionary<CharacterAttribute, int> _attributes = new Dictionary<CharacterAttribute, int>();
        private readonly HashSet<PerkObject> _perks = new HashSet<PerkObject>();

        internal Hero(string stringId, string name, CultureObject culture, int age) : base(stringId)
        {
            Name = new TextObject(name);
            Culture = culture;
            Age = age;
            foreach (CharacterAttribute attribute in Attributes.All)
                _attributes[attribute] = 2;
            CharacterObject = new CharacterObject(this);
            HeroDeveloper = new HeroDeveloper(this);
        }

        public static Hero MainHero => Campaign.Current?.MainHero;

        public TextObject Name { get; }
        public bool IsAlive { get; internal set; } = true;
        public int Level { get; internal set; } = 1;
        public int Gold { get; set; }
        public int Age { get; set; }
        public Clan Clan { get; internal set; }
        public CultureObject Culture { get; set; }
        public CharacterObject CharacterObject { get; }
        public HeroDeveloper HeroDeveloper { get; }

        public int GetSkillValue(SkillObject skill) => _skills.TryGetValue(skill, out int value) ? value : 0;

        internal void SetSkillValue(SkillObject skill, int value) => _skills[skill] = value;

        public int GetAttributeValue(CharacterAttribute attribute) => _attributes.TryGetValue(attribute, out int value) ? value : 0;

        internal void SetAttributeValue(CharacterAttribute attribute, int value) => _attributes[attribute] = value;

        public bool GetPerkValue(PerkObject perk) => perk != null && _perks.Contains(perk);

        internal void SetPerkValue(PerkObject perk, bool value)
        {
            if (value)
                _perks.Add(perk);
            else
                _perks.Remove(perk);
        }
    }

    /// <summary>How a clan votes on policies: for the ruler's power, the nobles' or the commons'.</summary>
    public enum ClanStance
    {
        Authority,
        Oligarchy,
        Egalitarian,
    }

    public sealed class Clan : MBObjectBase
    {
        internal Clan(string stringId, string name, ClanStance stance) : base(stringId)
        {
            Name = new TextObject(name);
            Stance = stance;
        }

        public static Clan PlayerClan => Campaign.Current?.PlayerClan;

        public TextObject Name { get; }
        public ClanStance Stance { get; }
        public Hero Leader { get; internal set; }
        public List<Hero> Heroes { get; } = new List<Hero>();
        public List<Hero> Companions { get; } = new List<Hero>();
        public Kingdom Kingdom { get; set; }
        public float Influence { get; set; }
        public bool IsUnderMercenaryService { get; set; }
    }

    public sealed class Kingdom : MBObjectBase
    {
        private readonly List<PolicyObject> _activePolicies = new List<PolicyObject>();
        private readonly List<KingdomDecision> _unresolvedDecisions = new List<KingdomDecision>();

        internal Kingdom(string stringId, string name) : base(stringId)
        {
            Name = new TextObject(name);
        }

        public TextObject Name { get; }
        public Clan RulingClan { get; set; }
        public IEnumerable<Clan> Clans => Campaign.Current.Clans.Where(clan => clan.Kingdom == this);
        public IReadOnlyList<PolicyObject> ActivePolicies => _activePolicies;
        public IReadOnlyList<KingdomDecision> UnresolvedDecisions => _unresolvedDecisions;

        /// <summary>A proposal: the proposer pays its influence cost unless told to ignore it.</summary>
        public void AddDecision(KingdomDecision kingdomDecision, bool ignoreInfluenceCost = false)
        {
            if (!ignoreInfluenceCost)
                kingdomDecision.ProposerClan.Influence -= kingdomDecision.GetProposalInfluenceCost();
            _unresolvedDecisions.Add(kingdomDecision);
        }

        public void RemoveDecision(KingdomDecision kingdomDecision) => _unresolvedDecisions.Remove(kingdomDecision);

        internal void AddPolicy(PolicyObject policy)
        {
            if (!_activePolicies.Contains(policy))
                _activePolicies.Add(policy);
        }

        internal void RemovePolicy(PolicyObject policy) => _activePolicies.Remove(policy);
    }

    public sealed class PolicyObject : MBObjectBase
    {
        private readonly int[] _support;

        internal PolicyObject(string stringId, string name, int authority, int oligarchy, int egalitarian) : base(stringId)
        {
            Name = new TextObject(name);
            _support = new[] { authority, oligarchy, egalitarian };
        }

        public static IReadOnlyList<PolicyObject> All => DefaultPolicies.All;

        public TextObject Name { get; }

        /// <summary>How strongly clans of a stance want this policy in force (-2 to 2).</summary>
        internal int SupportOf(ClanStance stance) => _support[(int)stance];
    }

    /// <summary>
    /// Only eight policies, while the game defines many more.
    /// </summary>
    public static class DefaultPolicies
    {
        public static readonly PolicyObject RoyalPrivilege = new PolicyObject("policy_royal_privilege", "Royal Privilege", 2, -1, -1);
        public static readonly PolicyObject FeudalInheritance = new PolicyObject("policy_feudal_inheritance", "Feudal Inheritance", 0, 2, -1);
        public static readonly PolicyObject Senate = new PolicyObject("policy_senate", "Senate", -1, 2, 0);
        public static readonly PolicyObject LandTax = new PolicyObject("policy_land_tax", "Land Tax", 1, -1, -1);
        public static readonly PolicyObject Citizenship = new PolicyObject("policy_citizenship", "Citizenship", 0, -1, 2);
        public static readonly PolicyObject ForgivenessOfDebts = new PolicyObject("policy_forgiveness_of_debts", "Forgiveness of Debts", -1, -1, 2);
        public static readonly PolicyObject MilitaryCoronae = new PolicyObject("policy_military_coronae", "Military Coronae", 1, 1, 0);
        public static readonly PolicyObject CouncilOfTheCommons = new PolicyObject("policy_council_of_the_commons", "Council of the Commons", -1, -2, 2);

        internal static readonly List<PolicyObject> All = new List<PolicyObject>
        {
            RoyalPrivilege, FeudalInheritance, Senate, LandTax, Citizenship, ForgivenessOfDebts, MilitaryCoronae, CouncilOfTheCommons,
        };
    }

    /// <summary>
    /// The world is built by hand with one kingdom, five clans and two companions; the game builds
    /// its campaign from the modules' data, with many kingdoms, clans and heroes.
    /// </summary>
    internal static class World
    {
        /// <summary>The default campaign: the player's clan with two companions, vassal of a kingdom of four NPC clans.</summary>
        internal static void Create(Campaign campaign)
        {
            foreach (string culture in new[] { "empire", "sturgia", "aserai", "vlandia", "battania", "khuzait" })
                campaign.Cultures.Add(new CultureObject(culture, char.ToUpperInvariant(culture[0]) + culture.Substring(1)));
            var kingdom = new Kingdom("empire_kingdom", "Empire");
            campaign.Kingdoms.Add(kingdom);

            Clan player = AddClan(campaign, kingdom, "player_clan", "Player's Clan", ClanStance.Egalitarian, "main_hero", "Player", "empire");
            player.Influence = 300;
            player.Leader.Gold = 3000;
            campaign.PlayerClan = player;
            campaign.MainHero = player.Leader;
            AddCompanion(campaign, player, "companion_ira", "Ira", "vlandia", "one_handed", 40);
            AddCompanion(campaign, player, "companion_borin", "Borin", "sturgia", "bow", 50);

            kingdom.RulingClan = AddClan(campaign, kingdom, "clan_argos", "Argos", ClanStance.Authority, "lord_lucon", "Lucon", "empire");
            AddClan(campaign, kingdom, "clan_brenn", "Brenn", ClanStance.Oligarchy, "lord_garios", "Garios", "empire");
            AddClan(campaign, kingdom, "clan_cael", "Cael", ClanStance.Oligarchy, "lord_mesui", "Mesui", "empire");
            AddClan(campaign, kingdom, "clan_doru", "Doru", ClanStance.Egalitarian, "lord_olek", "Olek", "empire");
            kingdom.AddPolicy(DefaultPolicies.FeudalInheritance);
            kingdom.AddPolicy(DefaultPolicies.LandTax);
        }

        private static Clan AddClan(Campaign campaign, Kingdom kingdom, string id, string name, ClanStance stance,
            string leaderId, string leaderName, string culture)
        {
            var clan = new Clan(id, name, stance) { Kingdom = kingdom, Influence = 100 };
            var leader = new Hero(leaderId, leaderName, campaign.Cultures.First(c => c.StringId == culture), 30) { Clan = clan };
            clan.Leader = leader;
            clan.Heroes.Add(leader);
            campaign.Clans.Add(clan);
            campaign.Heroes.Add(leader);
            return clan;
        }

        private static void AddCompanion(Campaign campaign, Clan clan, string id, string name, string culture, string skill, int value)
        {
            var hero = new Hero(id, name, campaign.Cultures.First(c => c.StringId == culture), 25) { Clan = clan };
            hero.SetSkillValue(Skills.All.First(s => s.StringId == skill), value);
            clan.Companions.Add(hero);
            campaign.Heroes.Add(hero);
        }
    }
}

namespace TaleWorlds.CampaignSystem.Extensions
{
    public static class Attributes
    {
        public static readonly IReadOnlyList<CharacterAttribute> All = new List<CharacterAttribute>
        {
            new CharacterAttribute("vigor", "Vigor"),
            new CharacterAttribute("control", "Control"),
            new CharacterAttribute("endurance", "Endurance"),
            new CharacterAttribute("cunning", "Cunning"),
            new CharacterAttribute("social", "Social"),
            new CharacterAttribute("intelligence", "Intelligence"),
        };
    }

    public static class Skills
    {
        public static readonly IReadOnlyList<SkillObject> All = Create();

        private static List<SkillObject> Create()
        {
            var names = new[]
            {
                "one_handed:One Handed", "two_handed:Two Handed", "polearm:Polearm",
                "bow:Bow", "crossbow:Crossbow", "throwing:Throwing",
                "riding:Riding", "athletics:Athletics", "crafting:Smithing",
                "scouting:Scouting", "tactics:Tactics", "roguery:Roguery",
                "charm:Charm", "leadership:Leadership", "trade:Trade",
                "steward:Steward", "medicine:Medicine", "engineering:Engineering",
            };
            return names.Select((entry, i) => new SkillObject(entry.Split(':')[0], entry.Split(':')[1], Attributes.All[i / 3])).ToList();
        }
    }
}

namespace TaleWorlds.CampaignSystem.CharacterDevelopment
{
    public sealed class PerkObject : MBObjectBase
    {
        internal PerkObject(string stringId, string name, SkillObject skill, int requiredSkillValue, float primaryBonus) : base(stringId)
        {
            Name = new TextObject(name);
            Skill = skill;
            RequiredSkillValue = requiredSkillValue;
            PrimaryBonus = primaryBonus;
        }

        public static IReadOnlyList<PerkObject> All => DefaultPerks.All;

        public TextObject Name { get; }
        public SkillObject Skill { get; }
        public int RequiredSkillValue { get; }
        public PerkObject AlternativePerk { get; internal set; }
        public float PrimaryBonus { get; }
    }

    public static class DefaultPerks
    {
        internal static readonly List<PerkObject> All = Create();

        /// <summary>
        /// Only nine pairs of perks, for five skills; the game has perks for every skill.
        /// </summary>
        private static List<PerkObject> Create()
        {
            // skill, required value, then each pair of alternatives: id and name, with the bonus of the first.
            var pairs = new[]
            {
                ("one_handed", 25, "OneHandedWrappedHandles:Wrapped Handles", "OneHandedBasher:Basher", 0f),
                ("one_handed", 50, "OneHandedSwiftStrike:Swift Strike", "OneHandedCavalry:Cavalry", 0f),
                ("one_handed", 75, "OneHandedShieldBearer:Shield Bearer", "OneHandedTrainer:Trainer", 0f),
                ("bow", 25, "BowBowControl:Bow Control", "BowDeadAim:Dead Aim", 0f),
                ("riding", 25, "RidingFullSpeed:Full Speed", "RidingNimbleSteed:Nimble Steed", 0f),
                ("leadership", 25, "LeadershipCombatTips:Combat Tips", "LeadershipRaiseTheMeek:Raise the Meek", 0f),
                ("charm", 25, "CharmInBloom:In Bloom", "CharmYoungAndRespectful:Young and Respectful", 0f),
                ("charm", 50, "CharmFirebrand:Firebrand", "CharmFlexibleEthics:Flexible Ethics", 0.2f),
                ("charm", 75, "CharmGoodNatured:Good Natured", "CharmTribute:Tribute", 0f),
            };
            var perks = new List<PerkObject>();
            foreach (var (skillId, required, first, second, bonus) in pairs)
            {
                SkillObject skill = Skills.All.First(s => s.StringId == skillId);
                var a = new PerkObject(first.Split(':')[0], first.Split(':')[1], skill, required, bonus);
                var b = new PerkObject(second.Split(':')[0], second.Split(':')[1], skill, required, bonus);
                a.AlternativePerk = b;
                b.AlternativePerk = a;
                perks.Add(a);
                perks.Add(b);
            }
            return perks;
        }

        private static PerkObject Find(string id) => All.First(perk => perk.StringId == id);

        public static class Charm
        {
            public static PerkObject InBloom => Find("CharmInBloom");
            public static PerkObject YoungAndRespectful => Find("CharmYoungAndRespectful");
            public static PerkObject Firebrand => Find("CharmFirebrand");
            public static PerkObject FlexibleEthics => Find("CharmFlexibleEthics");
            public static PerkObject GoodNatured => Find("CharmGoodNatured");
            public static PerkObject Tribute => Find("CharmTribute");
        }
    }

    /// <summary>
    /// A hero's development: skills gained through play give experience and levels; each level gives a focus
    /// point and every fourth an attribute point, which the player or the plan spends.
    /// </summary>
    public class HeroDeveloper
    {
        /// <summary>
        /// Each skill point gained is worth a fixed 10 experience, and reaching the next level
        /// needs the current level times 200 in total. For example, at level 1 a gain of 20 points
        /// gives 200 experience and level 2, and level 3 then needs 400 in total. The game instead
        /// takes the experience needed for each level from its character development model.
        /// </summary>
        private const int XpPerSkillPoint = 10;
        private const int XpPerLevel = 200;
        private readonly Dictionary<SkillObject, int> _focus = new Dictionary<SkillObject, int>();

        internal HeroDeveloper(Hero hero)
        {
            Hero = hero;
            IsDeveloperInitialized = true;
        }

        public Hero Hero { get; }
        public bool IsDeveloperInitialized { get; }
        public int UnspentFocusPoints { get; private set; }
        public int UnspentAttributePoints { get; private set; }
        public int TotalXp { get; private set; }

        private static CharacterDevelopmentModel Model => Campaign.Current.Models.CharacterDevelopmentModel;

        public int GetFocus(SkillObject skill) => _focus.TryGetValue(skill, out int focus) ? focus : 0;

        public bool CanAddFocusToSkill(SkillObject skill) => GetFocus(skill) < Model.MaxFocusPerSkill;

        public void AddFocus(SkillObject skill, int changeAmount, bool checkUnspentFocusPoints = true)
        {
            if (checkUnspentFocusPoints && (changeAmount > UnspentFocusPoints || GetFocus(skill) + changeAmount > Model.MaxFocusPerSkill))
                return;
            _focus[skill] = GetFocus(skill) + changeAmount;
            if (checkUnspentFocusPoints)
                UnspentFocusPoints -= changeAmount;
        }

        public void AddAttribute(CharacterAttribute attribute, int changeAmount, bool checkUnspentPoints = true)
        {
            if (checkUnspentPoints && (changeAmount > UnspentAttributePoints || Hero.GetAttributeValue(attribute) + changeAmount > Model.MaxAttribute))
                return;
            Hero.SetAttributeValue(attribute, Hero.GetAttributeValue(attribute) + changeAmount);
            if (checkUnspentPoints)
                UnspentAttributePoints -= changeAmount;
        }

        public void AddPerk(PerkObject perk) => Hero.SetPerkValue(perk, true);

        /// <summary>The game's skill gain: raises HeroGainedSkill, then the experience may bring levels.</summary>
        public void ChangeSkillLevel(SkillObject skill, int changeAmount, bool shouldNotify = true)
        {
            Hero.SetSkillValue(skill, Hero.GetSkillValue(skill) + changeAmount);
            Campaign.Current.Events.GainedSkill.Invoke(Hero, skill, changeAmount, shouldNotify);
            TotalXp += changeAmount * XpPerSkillPoint;
            while (TotalXp >= Hero.Level * XpPerLevel)
            {
                Hero.Level++;
                UnspentFocusPoints++;
                if (Hero.Level % 4 == 0)
                    UnspentAttributePoints++;
                // The game develops the heroes it plays itself; the player spends their own points.
                if (Hero != Hero.MainHero)
                    DevelopCharacterStats();
                Campaign.Current.Events.LevelledUp.Invoke(Hero, shouldNotify);
            }
        }

        /// <summary>The game's own development: focus on the best skills, attribute points on their attributes.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DevelopCharacterStats()
        {
            List<SkillObject> best = Skills.All.OrderByDescending(Hero.GetSkillValue).ThenBy(s => s.StringId).ToList();
            SkillObject skill;
            while (UnspentFocusPoints > 0 && (skill = best.FirstOrDefault(CanAddFocusToSkill)) != null)
                AddFocus(skill, 1);
            CharacterAttribute attribute;
            while (UnspentAttributePoints > 0
                   && (attribute = best.Select(s => s.CharacterAttribute).FirstOrDefault(a => Hero.GetAttributeValue(a) < Model.MaxAttribute)) != null)
                AddAttribute(attribute, 1);
        }
    }
}

namespace TaleWorlds.CampaignSystem.Actions
{
    public static class GiveGoldAction
    {
        /// <summary>
        /// The disableNotification argument is ignored and nothing is shown; the game's action
        /// shows the gold change unless it is told not to.
        /// </summary>
        public static void ApplyBetweenCharacters(Hero giverHero, Hero recipientHero, int amount, bool disableNotification = false)
        {
            if (giverHero != null)
                giverHero.Gold -= amount;
            if (recipientHero != null)
                recipientHero.Gold += amount;
        }
    }
}

namespace Helpers
{
    public static class PerkHelper
    {
        public static void ClearPerksForSkill(TaleWorlds.CampaignSystem.Hero hero, SkillObject skill)
        {
            foreach (PerkObject perk in PerkObject.All.Where(p => p.Skill == skill))
                hero.SetPerkValue(perk, false);
        }
    }
}
