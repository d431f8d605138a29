using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.ViewModelCollection.CharacterDeveloper;
using TaleWorlds.Core.ViewModelCollection.Information;
using TaleWorlds.Core.ViewModelCollection.Selector;
using TaleWorlds.Library;
using TaleWorlds.Localization;

namespace BLCharacterImport
{
    /// <summary>
    /// The list of builds shown on the character developer screen, one per companion.
    /// Chosen there, it is the companion's plan: stored on their PlanStore entry and
    /// applied whenever the companion levels up or gains a skill.
    /// "No automatic development" removes the plan.
    ///
    /// The list follows the hero selected on the screen. The screen can be open before
    /// the server's build list has arrived, so SetHero's plan can name a build the list
    /// does not have yet; it is shown as "(saved)" until a refresh brings it in.
    /// </summary>
    public class PlanPickerVM : ViewModel
    {
        List<CharacterBuildDto> _builds;
        // Parallel to the list items: a build, or null for "no automatic development".
        readonly List<CharacterBuildDto> _choices = new List<CharacterBuildDto>();
        Hero _hero;
        /// <summary>
        /// True while SetHero rebuilds the list, so the selector's callback does not save a plan
        /// nobody picked.
        /// </summary>
        bool _isRefreshing;

        public PlanPickerVM(List<CharacterBuildDto> builds, string loadError)
        {
            _builds = builds;
            CaptionText = loadError == null ? "BannerlordDB plan" : "BannerlordDB: " + loadError;
            // Starts empty with no selection; SetHero fills it once a hero is known.
            PlanList = new SelectorVM<SelectorItemVM>(new List<string>(), -1, OnPlanSelected);
            // Shown only while automatic development is on.
            _isShown = ImportConfig.AnyAutoDevelopment;
        }

        public Hero Hero => _hero;

        bool _isShown;
        [DataSourceProperty]
        public bool IsShown
        {
            get => _isShown;
            internal set
            {
                if (value != _isShown) { _isShown = value; OnPropertyChangedWithValue(value, nameof(IsShown)); }
            }
        }

        SelectorVM<SelectorItemVM> _planList;
        [DataSourceProperty]
        public SelectorVM<SelectorItemVM> PlanList
        {
            get => _planList;
            set { if (value != _planList) { _planList = value; OnPropertyChangedWithValue(value, nameof(PlanList)); } }
        }

        string _planButtonText = "";
        [DataSourceProperty]
        public string PlanButtonText
        {
            get => _planButtonText;
            set { if (value != _planButtonText) { _planButtonText = value; OnPropertyChangedWithValue(value, nameof(PlanButtonText)); } }
        }

        string _captionText = "";
        [DataSourceProperty]
        public string CaptionText
        {
            get => _captionText;
            set { if (value != _captionText) { _captionText = value; OnPropertyChangedWithValue(value, nameof(CaptionText)); } }
        }

        [DataSourceProperty]
        public HintViewModel RefreshHint { get; } =
            new HintViewModel(new TextObject("Refresh the build list from BannerlordDB"));

        /// <summary>Stand the list up against this companion's saved plan.</summary>
        public void SetHero(Hero hero)
        {
            _hero = hero;
            var plan = hero == null ? null : PlanStore.GetPlan(hero);
            var labels = new List<string>();
            _choices.Clear();
            int selected = -1;
            foreach (var build in _builds)
            {
                // The last matching Id wins if the list holds the same build twice.
                if (plan != null && build.Id == plan.Id) selected = _choices.Count;
                _choices.Add(build);
                labels.Add(build.Name);
            }
            if (plan != null && selected < 0)
            {
                // A plan the list does not have yet: named, and kept as the selection until
                // a refresh brings it in (or the player picks something else).
                _choices.Insert(0, plan);
                labels.Insert(0, plan.Name + " (saved)");
                selected = 0;
            }
            // The null entry is always last; picking it removes the plan through SetPlan.
            _choices.Add(null);
            labels.Add("No automatic development");
            // With no plan, "No automatic development" is selected; with 3 builds and no plan,
            // index 3.
            if (selected < 0) selected = _choices.Count - 1;

            _isRefreshing = true;
            // Reset in finally, so an exception in Refresh cannot leave later picks ignored.
            try { PlanList.Refresh(labels, selected, OnPlanSelected); }
            finally { _isRefreshing = false; }
            // Taken from the labels list, so a saved plan shows with its "(saved)" suffix.
            PlanButtonText = labels[selected];
        }

        /// <summary>A fresh build list arrived: redraw, keeping the current plan selected.</summary>
        public void Reload(List<CharacterBuildDto> builds, string loadError)
        {
            _builds = builds;
            CaptionText = loadError == null ? "BannerlordDB plan" : "BannerlordDB: " + loadError;
            // Rebuilt from the stored hero, so the hero's plan stays selected; a null hero gives a
            // list with only builds and no selection saved.
            SetHero(_hero);
        }

        /// <summary>
        /// The Refresh button: ask the server for the build list again. The server's
        /// reply comes back here through BuildsChanged.
        /// </summary>
        public void ExecuteRefresh()
        {
            PlanSync.RequestBuilds(true);
        }

        void OnPlanSelected(SelectorVM<SelectorItemVM> selector)
        {
            if (_isRefreshing || _hero == null) return;
            int index = selector.SelectedIndex;
            // Guards against a selector index left from an older, longer list.
            if (index < 0 || index >= _choices.Count) return;
            try
            {
                // Saved without applying; the plan takes effect on the next level-up, skill gain
                // or daily tick.
                PlanStore.SetPlan(_hero, _choices[index], false);
                PlanButtonText = selector.SelectedItem?.StringItem ?? "";
            }
            catch (Exception ex) { ImportLog.Write("plan picker select error: " + ex); }
        }
    }
}
