using System;
using System.Collections.Generic;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.ViewModelCollection.CharacterDeveloper;
using TaleWorlds.Core;
using TaleWorlds.Core.ViewModelCollection.Selector;
using TaleWorlds.Core.ViewModelCollection.Information;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ScreenSystem;

namespace BLCharacterImport
{
    /// <summary>
    /// The plan picker's Gauntlet movie. It is loaded into the character developer
    /// screen's own layer while that screen is open, unless UIExtenderEx shows the
    /// picker instead, and follows the build list as it is refreshed.
    ///
    /// Nothing runs unless automatic development is on; otherwise the screen is
    /// untouched.
    /// </summary>
    internal static class PlanPickerLayer
    {
        const string MovieName = "BLDBPlanPicker";

        const string NoDataText = "no list yet, press Refresh";

        static PlanPickerVM _active;           // the VM of the open dev screen
        static GauntletLayer _layer;
        static GauntletMovieIdentifier _movie;

        public static PlanPickerVM CreateViewModel()
        {
            // A null Builds means no list has arrived; the picker then shows the Refresh hint as
            // its caption.
            return new PlanPickerVM(PlanSync.Builds?.Builds ?? new List<CharacterBuildDto>(),
                PlanSync.Builds == null ? NoDataText : null);
        }

        /// <summary>Make this view model the active picker and keep it in step with build list changes.</summary>
        public static void Bind(PlanPickerVM viewModel)
        {
            // Removed before adding, so binding again never leaves two handlers firing.
            PlanSync.BuildsChanged -= OnBuildsChanged;
            PlanSync.BuildsChanged += OnBuildsChanged;
            _active = viewModel;
        }

        public static void Unbind(PlanPickerVM viewModel)
        {
            // Only the VM that is active unbinds, so a replaced picker cannot cut off its
            // successor.
            if (_active == viewModel)
            {
                PlanSync.BuildsChanged -= OnBuildsChanged;
                _active = null;
            }
        }

        /// <summary>The open picker, if the character developer is up.</summary>
        public static PlanPickerVM Active => _active;

        static void OnBuildsChanged()
        {
            var vm = _active;
            // A failed fetch that leaves Builds null keeps the list as it was.
            if (vm == null || PlanSync.Builds == null) return;
            vm.Reload(PlanSync.Builds.Builds, null);
        }

        /// <summary>
        /// Load the picker into the character developer's own UI layer and bind it to
        /// the selected companion. Does nothing while automatic development is off.
        /// </summary>
        public static void Attach(ScreenBase screen, ScreenLayer layer)
        {
            if (UsesUiExtender || !ImportConfig.AnyAutoDevelopment) return;
            if (!(layer is GauntletLayer gauntlet)) return;
            // Any earlier movie is released first, so adding another layer never stacks two
            // pickers.
            Detach();
            Hero hero = null;
            try
            {
                // The character developer's own view model: its CurrentCharacter changes
                // whenever the player selects another companion.
                var devVM = AccessTools.Field(screen.GetType(), "_dataSource")
                    ?.GetValue(screen) as CharacterDeveloperVM;
                if (devVM == null)
                {
                    ImportLog.Write("plan picker: developer view model not found, list not shown");
                    return;
                }
                hero = devVM.CurrentCharacter?.Hero;
                var viewModel = CreateViewModel();
                viewModel.SetHero(hero);
                _movie = gauntlet.LoadMovie(MovieName, viewModel);
                _layer = gauntlet;
                Bind(viewModel);
                ImportLog.Write("plan picker shown (overlay) for " +
                    (hero == null ? "none" : hero.StringId) +
                    ", screen " + screen.GetType().FullName);
            }
            catch (Exception ex)
            {
                ImportLog.Write("plan picker failed: " + ex);
                // Only with a known hero; a failure before the hero is read shows nothing.
                if (hero != null) FallbackPlanPicker.Show(hero);
            }
        }

        public static void Detach()
        {
            try
            {
                // Released only when both were set by a successful Attach.
                if (_layer != null && _movie != null) _layer.ReleaseMovie(_movie);
            }
            catch (Exception ex) { ImportLog.Write("plan picker detach: " + ex.Message); }
            PlanSync.BuildsChanged -= OnBuildsChanged;
            _active = null;
            _layer = null;
            _movie = null;
        }

        /// <summary>True when UIExtenderEx shows the picker, so this layer attaches nothing.</summary>
        public static bool UsesUiExtender { get; set; }
    }

    [HarmonyPatch(typeof(ScreenBase), nameof(ScreenBase.AddLayer))]
    static class ScreenBase_AddLayer_Patch
    {
        static void Postfix(ScreenBase __instance, ScreenLayer layer)
        {
            // Checked here as well as in Attach, so no reflection is done when UIExtenderEx is in
            // use.
            if (PlanPickerLayer.UsesUiExtender) return;      // the injector handles the screen
            // Only the character developer screen gets the picker.
            if (ScreenTypes.IsOrDerivesFrom(__instance.GetType(),
                "SandBox.GauntletUI.GauntletCharacterDeveloperScreen"))
            {
                PlanPickerLayer.Attach(__instance, layer);
            }
        }
    }

    /// <summary>
    /// The picker follows the hero selected on the character developer screen.
    /// </summary>
    [HarmonyPatch(typeof(CharacterDeveloperVM), nameof(CharacterDeveloperVM.SetCurrentHero))]
    static class CharacterDeveloperVM_SetCurrentHero_Patch
    {
        /// <summary>
        /// Runs for every developer view model; with no picker open, Active is null and nothing
        /// happens.
        /// </summary>
        static void Postfix(CharacterDeveloperHeroItemVM currentHero)
        {
            try { PlanPickerLayer.Active?.SetHero(currentHero?.Hero); }
            catch (Exception ex) { ImportLog.Write("plan picker hero change: " + ex.Message); }
        }
    }
}
