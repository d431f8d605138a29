/*
 * Backs the saved-weapon dropdown, whose entry 0 is a placeholder and whose entry i+1 is
 * _weapons[i]. The constructor and Reload build that list the same way. The selection callback
 * maps the index back to a weapon, hands it to CraftWeaponApplier.Apply and then returns the
 * dropdown to the placeholder, with _isResetting muting the callbacks this causes. Separately, it
 * reads the crafting screen's CraftingVM through reflection and subscribes to bool property
 * changes on it and its popups to recompute IsVisible. StopWatching must be called to remove those
 * handlers.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem.ViewModelCollection.WeaponCrafting;
using TaleWorlds.CampaignSystem.ViewModelCollection.WeaponCrafting.WeaponDesign;
using TaleWorlds.Core.ViewModelCollection.Information;
using TaleWorlds.Core.ViewModelCollection.Selector;
using TaleWorlds.Library;
using TaleWorlds.Localization;

namespace BLCharacterImport
{
    /// <summary>
    /// Backing view-model for the "load weapon" dropdown on the Smithing screen.
    /// Lists saved weapons and hands the chosen one to CraftWeaponApplier.
    /// </summary>
    public class CraftWeaponPickerVM : ViewModel
    {
        private const string PlaceholderText = "GalriDor: load weapon..."; // first entry of the list

        /// <summary>
        /// Kept untyped. It is used only for the reflection lookup and as the argument to Apply.
        /// </summary>
        private readonly object _screen; // the crafting screen
        /// <summary>
        /// Must stay aligned with the selector entries; Reload replaces both together.
        /// </summary>
        private List<SavedWeaponDto> _weapons;
        private SelectorVM<SelectorItemVM> _weaponList;
        /// <summary>
        /// True while the list is refreshed or reset to the placeholder, so OnWeaponSelected
        /// ignores the callbacks these changes raise.
        /// </summary>
        private bool _isResetting;
        private string _captionText = "";
        private bool _isVisible = true;
        private CraftingVM _crafting;
        /// <summary>
        /// Exactly the view-models this instance subscribed to, so StopWatching can remove each
        /// handler.
        /// </summary>
        private readonly List<ViewModel> _watched = new List<ViewModel>();

        public CraftWeaponPickerVM(object screen, List<SavedWeaponDto> weapons, string loadError)
        {
            _screen = screen;
            _weapons = weapons;
            CaptionText = CaptionFor(weapons, loadError);

            List<string> items = new List<string> { PlaceholderText };
            foreach (SavedWeaponDto w in weapons)
                items.Add(w.Name);
            // Index 0 selects the placeholder. If the callback runs for it, OnWeaponSelected maps
            // 0 to -1 and returns.
            WeaponList = new SelectorVM<SelectorItemVM>(items, 0, OnWeaponSelected);
            WatchCraftingScreen();
        }

        /// <summary>
        /// An error takes precedence and is shown with a prefix. With no error, an empty list gives
        /// the no-saved-weapons text, and any other list gives an empty caption.
        /// </summary>
        private static string CaptionFor(List<SavedWeaponDto> weapons, string loadError)
        {
            if (loadError != null)
                return "GalriDor: " + loadError;
            return weapons.Count == 0 ? "GalriDor: no saved weapons for this game profile." : "";
        }

        /// <summary>
        /// Hide the picker whenever a crafting popup opens on top of it.
        /// </summary>
        [DataSourceProperty]
        public bool IsVisible
        {
            get { return _isVisible; }
            set
            {
                if (value != _isVisible)
                {
                    _isVisible = value;
                    OnPropertyChangedWithValue(value, nameof(IsVisible));
                }
            }
        }

        /// <summary>
        /// Reads the screen's private "_dataSource" field. If the field is absent or not a
        /// CraftingVM, every array entry is null, nothing is subscribed, and UpdateVisibility
        /// returns early, leaving IsVisible true.
        /// </summary>
        private void WatchCraftingScreen()
        {
            try
            {
                _crafting = AccessTools.Field(_screen.GetType(), "_dataSource")?.GetValue(_screen) as CraftingVM;
                WeaponDesignVM weaponDesign = _crafting?.WeaponDesign;
                foreach (ViewModel vm in new ViewModel[]
                         {
                             _crafting,
                             weaponDesign,
                             _crafting?.CraftingHeroPopup,
                             weaponDesign?.CraftingOrderPopup,
                             weaponDesign?.WeaponClassSelectionPopup,
                             weaponDesign?.CraftingHistory,
                         })
                {
                    // Popups that do not exist yet are skipped; they are never watched later.
                    if (vm == null)
                        continue;
                    // Any bool property change triggers a full recompute, without checking which
                    // property changed.
                    vm.PropertyChangedWithBoolValue += OnWatchedBoolChanged;
                    _watched.Add(vm);
                }
                // Computes the starting state once, so the picker starts hidden if a popup is
                // already open.
                UpdateVisibility();
            }
            catch (Exception ex)
            {
                // View-models subscribed before the exception stay in _watched, so StopWatching
                // still removes their handlers.
                ImportLog.Write("craft weapon picker: cannot watch crafting screen: " + ex.Message);
            }
        }

        public void StopWatching()
        {
            foreach (ViewModel vm in _watched)
                vm.PropertyChangedWithBoolValue -= OnWatchedBoolChanged;
            // Clearing the list makes a second call do nothing.
            _watched.Clear();
        }

        private void OnWatchedBoolChanged(object sender, PropertyChangedWithBoolValueEventArgs e)
        {
            UpdateVisibility();
        }

        private void UpdateVisibility()
        {
            if (_crafting == null)
                return;

            WeaponDesignVM weaponDesign = _crafting.WeaponDesign;
            // "== true" counts a missing popup as closed. The final crafting stage counts as a
            // popup.
            bool hasCraftingPopup =
                _crafting.CraftingHeroPopup?.IsVisible == true ||
                weaponDesign?.IsInFinalCraftingStage == true ||
                weaponDesign?.CraftingOrderPopup?.IsVisible == true ||
                weaponDesign?.WeaponClassSelectionPopup?.IsVisible == true ||
                weaponDesign?.CraftingHistory?.IsVisible == true;
            // Example: in crafting mode with the history popup visible gives false. Outside
            // crafting mode the picker is hidden whatever the popups show.
            IsVisible = _crafting.IsInCraftingMode && !hasCraftingPopup;
        }

        [DataSourceProperty]
        public SelectorVM<SelectorItemVM> WeaponList
        {
            get { return _weaponList; }
            set
            {
                if (value != _weaponList)
                {
                    _weaponList = value;
                    OnPropertyChangedWithValue(value, nameof(WeaponList));
                }
            }
        }

        [DataSourceProperty]
        public string CaptionText
        {
            get { return _captionText; }
            set
            {
                if (value != _captionText)
                {
                    _captionText = value;
                    OnPropertyChangedWithValue(value, nameof(CaptionText));
                }
            }
        }

        /// <summary>
        /// Called by the layer when PlanSync raises WeaponsChanged, with a null error.
        /// </summary>
        public void Reload(List<SavedWeaponDto> weapons, string loadError)
        {
            _weapons = weapons;
            CaptionText = CaptionFor(weapons, loadError);

            List<string> items = new List<string> { PlaceholderText };
            foreach (SavedWeaponDto w in weapons)
                items.Add(w.Name);

            // Refresh may raise the selection callback. The flag stops that from applying a
            // weapon, and finally clears it even if Refresh throws.
            _isResetting = true;
            try
            {
                WeaponList.Refresh(items, 0, OnWeaponSelected);
            }
            finally
            {
                _isResetting = false;
            }
        }

        [DataSourceProperty]
        public HintViewModel RefreshHint { get; } = new HintViewModel(
            new TextObject("Refresh saved weapons from GalriDor"));

        [DataSourceProperty]
        public string ButtonText { get; } = PlaceholderText;

        /// <summary>
        /// Only asks PlanSync for the weapons with argument true. The dropdown changes later, when
        /// WeaponsChanged reaches Reload through the layer.
        /// </summary>
        public void ExecuteRefresh()
        {
            PlanSync.RequestWeapons(true);
        }

        private void OnWeaponSelected(SelectorVM<SelectorItemVM> selector)
        {
            if (_isResetting)
                return;
            // Example: SelectedIndex 3 becomes index 2, which is the third saved weapon.
            int index = selector.SelectedIndex - 1; // index 0 is the placeholder
            // Rejects the placeholder and any index past the end of a shorter list.
            if (index < 0 || index >= _weapons.Count)
                return;

            SavedWeaponDto weapon = _weapons[index];
            try
            {
                ImportLog.Write("craft weapon picked: '" + weapon.Name + "' (" + weapon.TemplateId + ")");
                CraftWeaponApplier.Apply(_screen, weapon);
            }
            catch (Exception ex)
            {
                // Logs the full exception and shows the player only a short message, so the picker
                // stays usable.
                ImportLog.Write("craft weapon apply error: " + ex);
                InformationManager.DisplayMessage(new InformationMessage(
                    "GalriDor: could not load '" + weapon.Name + "' (see the mod log)."));
            }
            finally
            {
                // Returns the dropdown to the placeholder after every pick, whether or not it
                // succeeded. The flag keeps this change from re-entering the method.
                _isResetting = true;
                try
                {
                    selector.SelectedIndex = 0;
                }
                finally
                {
                    _isResetting = false;
                }
            }
        }

    }
}
