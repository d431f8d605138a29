// Stand-in of the game's API: character creation, its stages, cultures and narrative menus (TaleWorlds.CampaignSystem.CharacterCreationContent).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TaleWorlds.CampaignSystem.Extensions;
using TaleWorlds.Core;

namespace TaleWorlds.CampaignSystem.CharacterCreationContent
{
    public abstract class CharacterCreationStageBase
    {
    }

    public class CharacterCreationCultureStage : CharacterCreationStageBase
    {
    }

    public class CharacterCreationFaceGeneratorStage : CharacterCreationStageBase
    {
    }

    public class CharacterCreationNarrativeStage : CharacterCreationStageBase
    {
    }

    public class CharacterCreationReviewStage : CharacterCreationStageBase
    {
    }

    public class NarrativeMenuOption
    {
        private readonly Func<CharacterCreationManager, bool> _condition;
        private readonly Action<Hero> _effect;

        internal NarrativeMenuOption(string stringId, Func<CharacterCreationManager, bool> condition, Action<Hero> effect)
        {
            StringId = stringId;
            _condition = condition;
            _effect = effect;
        }

        public string StringId { get; }

        public bool OnCondition(CharacterCreationManager characterCreationManager) => _condition == null || _condition(characterCreationManager);

        internal void ApplyEffect(Hero hero) => _effect(hero);
    }

    public class NarrativeMenu
    {
        internal NarrativeMenu(string stringId, params NarrativeMenuOption[] options)
        {
            StringId = stringId;
            CharacterCreationMenuOptions = options.ToList();
        }

        public string StringId { get; }

        public List<NarrativeMenuOption> CharacterCreationMenuOptions { get; }
    }

    /// <summary>What the player picks from: the cultures and the background menus, each option with a condition and an effect.</summary>
    public class CharacterCreationContent
    {
        public CultureObject SelectedCulture { get; private set; }

        /// <summary>
        /// The menus are a fixed set whose options only add skill levels. The game's background
        /// options also hand out focus and attribute points.
        /// </summary>
        internal List<NarrativeMenu> NarrativeMenus { get; } = new List<NarrativeMenu>
        {
            new NarrativeMenu("narrative_parent_menu",
                Option("parent_landholders_option", "empire,vlandia", "riding", "steward"),
                Option("parent_merchants_option", null, "trade", "charm"),
                Option("parent_herders_option", "sturgia,aserai,battania,khuzait", "riding", "bow")),
            new NarrativeMenu("narrative_childhood_menu",
                Option("childhood_leader_option", null, "leadership"),
                Option("childhood_brawler_option", null, "one_handed"),
                Option("childhood_hunter_option", null, "bow")),
            new NarrativeMenu("narrative_education_menu",
                Option("education_rider_option", null, "riding"),
                Option("education_scholar_option", null, "engineering", "medicine"),
                Option("education_streets_option", null, "roguery")),
            new NarrativeMenu("narrative_youth_menu",
                Option("youth_guard_option", null, "polearm"),
                Option("youth_scout_option", null, "scouting"),
                Option("youth_trader_option", null, "trade")),
            new NarrativeMenu("narrative_adulthood_menu",
                Option("adulthood_duelist_option", null, "one_handed"),
                Option("adulthood_healer_option", null, "medicine"),
                Option("adulthood_smith_option", null, "crafting")),
            new NarrativeMenu("narrative_age_selection_menu",
                Age("age_selection_young_adult_option", 20),
                Age("age_selection_adult_option", 30),
                Age("age_selection_middle_age_option", 40),
                Age("age_selection_elder_option", 50)),
        };

        public IEnumerable<CultureObject> GetCultures() => Campaign.Current.Cultures;

        public void SetSelectedCulture(CultureObject culture, CharacterCreationManager characterCreationManager) => SelectedCulture = culture;

        public void ApplyCulture(CharacterCreationManager characterCreationManager)
        {
            if (SelectedCulture != null)
                Hero.MainHero.Culture = SelectedCulture;
        }

        /// <summary>An option open to the listed cultures only (all when null) that adds 10 to each skill.</summary>
        private static NarrativeMenuOption Option(string id, string cultures, params string[] skills) =>
            new NarrativeMenuOption(id,
                cultures == null ? null : (Func<CharacterCreationManager, bool>)(manager => cultures.Split(',').Contains(Hero.MainHero.Culture.StringId)),
                hero =>
                {
                    foreach (SkillObject skill in Skills.All.Where(s => skills.Contains(s.StringId)))
                        hero.SetSkillValue(skill, hero.GetSkillValue(skill) + 10);
                });

        private static NarrativeMenuOption Age(string id, int age) => new NarrativeMenuOption(id, null, hero => hero.Age = age);
    }

    /// <summary>
    /// Runs the stages culture, face, narrative and review; the narrative stage walks its menus, and leaving it
    /// applies the chosen options to the main hero. Leaving the last stage ends character creation.
    /// </summary>
    public class CharacterCreationManager
    {
        private readonly List<CharacterCreationStageBase> _stages = new List<CharacterCreationStageBase>
        {
            new CharacterCreationCultureStage(),
            new CharacterCreationFaceGeneratorStage(),
            new CharacterCreationNarrativeStage(),
            new CharacterCreationReviewStage(),
        };
        private readonly Dictionary<NarrativeMenu, NarrativeMenuOption> _selected = new Dictionary<NarrativeMenu, NarrativeMenuOption>();
        private int _stageIndex = -1;
        private int _menuIndex = -1;

        internal CharacterCreationManager(CharacterCreationContent content)
        {
            CharacterCreationContent = content;
        }

        public CharacterCreationContent CharacterCreationContent { get; }

        public CharacterCreationStageBase CurrentStage => _stageIndex >= 0 && _stageIndex < _stages.Count ? _stages[_stageIndex] : null;

        public NarrativeMenu CurrentMenu => _menuIndex >= 0 ? CharacterCreationContent.NarrativeMenus[_menuIndex] : null;

        /// <summary>The option chosen in each answered menu, by menu id.</summary>
        public IReadOnlyDictionary<string, string> SelectedOptions => _selected.ToDictionary(pair => pair.Key.StringId, pair => pair.Value.StringId);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ActivateStage(int stageIndex)
        {
            _stageIndex = stageIndex;
            if (CurrentStage is CharacterCreationNarrativeStage)
                StartNarrativeStage();
        }

        /// <summary>The player's "Next": the narrative stage needs every menu answered first.</summary>
        public void NextStage()
        {
            if (CurrentStage is CharacterCreationNarrativeStage)
            {
                if (_selected.Count < CharacterCreationContent.NarrativeMenus.Count)
                    return;
                foreach (NarrativeMenuOption option in _selected.Values)
                    option.ApplyEffect(Hero.MainHero);
                _menuIndex = -1;
            }
            if (_stageIndex + 1 < _stages.Count)
            {
                ActivateStage(_stageIndex + 1);
                return;
            }
            _stageIndex = _stages.Count;
            TaleWorlds.Core.Game.Current.GameStateManager.PopState();
            Campaign.Current.Events.CharacterCreationIsOver.Invoke();
        }

        public void StartNarrativeStage() => _menuIndex = 0;

        public void OnNarrativeMenuOptionSelected(NarrativeMenuOption option)
        {
            if (CurrentMenu != null && CurrentMenu.CharacterCreationMenuOptions.Contains(option) && option.OnCondition(this))
                _selected[CurrentMenu] = option;
        }

        public bool TrySwitchToNextMenu()
        {
            if (CurrentMenu == null || !_selected.ContainsKey(CurrentMenu) || _menuIndex + 1 >= CharacterCreationContent.NarrativeMenus.Count)
                return false;
            _menuIndex++;
            return true;
        }

        public bool TrySwitchToPreviousMenu()
        {
            if (_menuIndex <= 0)
                return false;
            _menuIndex--;
            return true;
        }
    }

    public class CharacterCreationState : TaleWorlds.Core.GameState
    {
        private bool _started;

        public CharacterCreationState()
        {
            CharacterCreationManager = new CharacterCreationManager(new CharacterCreationContent());
        }

        public CharacterCreationManager CharacterCreationManager { get; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected internal override void OnActivate()
        {
            base.OnActivate();
            if (_started)
                return;
            _started = true;
            CharacterCreationManager.ActivateStage(0);
        }
    }
}
