/*
 * Attaches a plan-picker view model to the game's character developer screen and keeps it aimed at
 * the hero being viewed. The constructor builds the picker and gives it the current hero. It binds
 * the picker through PlanPickerLayer only when the picker reports itself shown. On any exception
 * it hides the picker and opens FallbackPlanPicker for that hero instead. Each refresh re-targets
 * the picker only when the viewed hero has changed, and finalize unbinds it.
 */
using Bannerlord.UIExtenderEx.Attributes;
using Bannerlord.UIExtenderEx.ViewModels;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.ViewModelCollection.CharacterDeveloper;
using TaleWorlds.Library;

namespace BLCharacterImport.UiExt
{
    /// <summary>
    /// Preloads the plan-picker DataSource on CharacterDeveloperVM.
    /// </summary>
    [ViewModelMixin(nameof(CharacterDeveloperVM.RefreshValues))]
    public class CharacterDeveloperPlanPickerMixin
        : BaseViewModelMixin<CharacterDeveloperVM>
    {
        private readonly PlanPickerVM _planPicker;

        public CharacterDeveloperPlanPickerMixin(CharacterDeveloperVM viewModel)
            : base(viewModel)
        {
            _planPicker = PlanPickerLayer.CreateViewModel();
            // Declared before the try so the catch can still open the fallback for a hero read
            // before the failure.
            Hero hero = null;
            try
            {
                hero = viewModel.CurrentCharacter?.Hero;
                _planPicker.SetHero(hero);

                if (_planPicker.IsShown)
                {
                    PlanPickerLayer.Bind(_planPicker);
                }
                ImportLog.Write("plan picker (UIExtenderEx) for " +
                    (hero == null ? "none" : hero.StringId) + ", shown " + _planPicker.IsShown);
            }
            catch (System.Exception ex)
            {
                ImportLog.Write("plan picker (UIExtenderEx) failed: " + ex);
                // IsShown is set false so the patched widget's visibility binding hides it;
                // the fallback picker takes over.
                _planPicker.IsShown = false;

                if (hero != null)
                {
                    FallbackPlanPicker.Show(hero);
                }
            }
        }

        [DataSourceProperty]
        public PlanPickerVM BLDBPlanPicker => _planPicker;

        public override void OnRefresh()
        {
            base.OnRefresh();
            // A picker hidden at construction or after a failure stays hidden, and is never
            // re-targeted on later refreshes.
            if (!_planPicker.IsShown)
                return;
            try
            {
                var hero = ViewModel.CurrentCharacter?.Hero;
                // Comparing by reference skips calling SetHero again when a refresh leaves the
                // same hero selected.
                if (!ReferenceEquals(hero, _planPicker.Hero))
                {
                    _planPicker.SetHero(hero);
                }
            }
            catch (System.Exception ex)
            {
                ImportLog.Write("plan picker refresh: " + ex.Message);
            }
        }

        public override void OnFinalize()
        {
            base.OnFinalize();
            PlanPickerLayer.Unbind(_planPicker);
        }
    }
}
