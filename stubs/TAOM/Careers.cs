// Stand-in of the TAOM mod's career system: its service locator, career data and rules, and the faction map tooltip.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TAOM.Features.CareerSystem;
using TaleWorlds.Library;

namespace TAOM
{
    public static class IoC
    {
        private static readonly CareerRegistry Registry = new CareerRegistry();

        private static readonly Dictionary<Type, object> Services = new Dictionary<Type, object>
        {
            [typeof(ICareerDataService)] = new CareerDataService(),
            [typeof(ICareerRegistry)] = Registry,
            [typeof(ICareerPassiveService)] = new CareerPassiveService(),
            [typeof(ICareerQuestService)] = new CareerQuestService(Registry),
        };

        public static T Resolve<T>() => (T)Services[typeof(T)];
    }
}

namespace TAOM.Features.CareerSystem
{
    public enum ChoiceType
    {
        Passive,
        Keystone,
    }

    public sealed class CareerChoice
    {
        public string Id { get; internal set; }
        public ChoiceType Type { get; internal set; }
    }

    public sealed class ChoiceGroup
    {
        public string Id { get; internal set; }
        public int Tier { get; internal set; }
        public List<string> ChoiceIds { get; internal set; }
    }

    public sealed class Career
    {
        public string Id { get; internal set; }
        public List<string> ChoiceGroupIds { get; internal set; }
    }

    public interface ICareerDataService
    {
        string GetCareerStringId(string heroId);
        int GetChoiceCount(string heroId);
        IEnumerable<string> GetChoiceIds(string heroId);
        bool TryAddChoice(string heroId, string choiceId, int maxChoices);
    }

    public interface ICareerRegistry
    {
        Career GetCareer(string careerId);
        CareerChoice GetChoice(string choiceId);
        ChoiceGroup GetGroup(string groupId);
        int GetUnspentPoints(int level, int choiceCount);
        int GetMaxChoicesForHero(int level);
        bool IsTierAvailable(int level, int tier);
    }

    public interface ICareerPassiveService
    {
        void RefreshCache(ICareerDataService data, ICareerRegistry registry);
    }

    public interface ICareerQuestService
    {
        bool IsTierUnlocked(int level, int tier, string heroId);
    }

    /// <summary>Each hero's career and the choices taken in it.</summary>
    public sealed class CareerDataService : ICareerDataService
    {
        private readonly Dictionary<string, string> _careers = new Dictionary<string, string>();
        private readonly Dictionary<string, List<string>> _choices = new Dictionary<string, List<string>>();

        internal IEnumerable<string> HeroIds => _choices.Keys;

        /// <summary>The player's own pick of a career, which starts it without choices.</summary>
        public void SetCareer(string heroId, string careerId)
        {
            _careers[heroId] = careerId;
            _choices[heroId] = new List<string>();
        }

        public string GetCareerStringId(string heroId) => _careers.TryGetValue(heroId, out string career) ? career : null;

        public int GetChoiceCount(string heroId) => GetChoiceIds(heroId).Count();

        public IEnumerable<string> GetChoiceIds(string heroId) => _choices.TryGetValue(heroId, out List<string> choices) ? choices.ToList() : new List<string>();

        public bool TryAddChoice(string heroId, string choiceId, int maxChoices)
        {
            if (!_choices.TryGetValue(heroId, out List<string> choices) || choices.Contains(choiceId) || choices.Count >= maxChoices)
                return false;
            choices.Add(choiceId);
            return true;
        }
    }

    /// <summary>The careers: groups of choices by tier; a career point every two levels; tier N opens at level 10*(N-1).</summary>
    public sealed class CareerRegistry : ICareerRegistry
    {
        private readonly List<Career> _careers = new List<Career>();
        private readonly List<ChoiceGroup> _groups = new List<ChoiceGroup>();
        private readonly List<CareerChoice> _choices = new List<CareerChoice>();

        public CareerRegistry()
        {
            AddCareer("knight",
                Group("knight_vows", 1, "knight_oath:Keystone", "knight_valor:Passive", "knight_honour:Keystone"),
                Group("knight_order", 2, "knight_lance:Keystone", "knight_banner:Passive"),
                Group("knight_grail", 3, "knight_quest:Keystone", "knight_virtue:Keystone"));
            AddCareer("mystic", Group("mystic_sight", 1, "mystic_trance:Keystone", "mystic_lore:Passive"));
        }

        private void AddCareer(string id, params ChoiceGroup[] groups) =>
            _careers.Add(new Career { Id = id, ChoiceGroupIds = groups.Select(g => g.Id).ToList() });

        private ChoiceGroup Group(string id, int tier, params string[] choices)
        {
            foreach (string choice in choices)
                _choices.Add(new CareerChoice { Id = choice.Split(':')[0], Type = (ChoiceType)Enum.Parse(typeof(ChoiceType), choice.Split(':')[1]) });
            var group = new ChoiceGroup { Id = id, Tier = tier, ChoiceIds = choices.Select(c => c.Split(':')[0]).ToList() };
            _groups.Add(group);
            return group;
        }

        public Career GetCareer(string careerId) => _careers.FirstOrDefault(c => c.Id == careerId);

        public CareerChoice GetChoice(string choiceId) => _choices.FirstOrDefault(c => c.Id == choiceId);

        public ChoiceGroup GetGroup(string groupId) => _groups.FirstOrDefault(g => g.Id == groupId);

        public int GetMaxChoicesForHero(int level) => level / 2;

        public int GetUnspentPoints(int level, int choiceCount) => Math.Max(0, GetMaxChoicesForHero(level) - choiceCount);

        public bool IsTierAvailable(int level, int tier) => level >= (tier - 1) * 10;
    }

    /// <summary>The passives each hero's choices grant, recomputed when choices change.</summary>
    public sealed class CareerPassiveService : ICareerPassiveService
    {
        public Dictionary<string, List<string>> ActivePassives { get; } = new Dictionary<string, List<string>>();

        public void RefreshCache(ICareerDataService data, ICareerRegistry registry)
        {
            ActivePassives.Clear();
            foreach (string heroId in ((CareerDataService)data).HeroIds)
                ActivePassives[heroId] = data.GetChoiceIds(heroId).Where(id => registry.GetChoice(id)?.Type == ChoiceType.Passive).ToList();
        }
    }

    /// <summary>Story quests open a tier before the level does.</summary>
    public sealed class CareerQuestService : ICareerQuestService
    {
        private readonly ICareerRegistry _registry;
        private readonly HashSet<string> _completed = new HashSet<string>();

        internal CareerQuestService(ICareerRegistry registry)
        {
            _registry = registry;
        }

        public void CompleteTierQuest(string heroId, int tier) => _completed.Add(heroId + "/" + tier);

        public bool IsTierUnlocked(int level, int tier, string heroId) => _registry.IsTierAvailable(level, tier) || _completed.Contains(heroId + "/" + tier);
    }
}

namespace TAOM.Features.FactionMap
{
    public static class FactionDisplayHelper
    {
        /// <summary>Hovering a faction on the map shows its tooltip.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ShowHoverTooltip(string factionName)
        {
            InformationManager.ShowTooltip("Faction: " + factionName);
        }
    }
}
