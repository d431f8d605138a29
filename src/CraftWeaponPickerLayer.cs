/*
 * Keeps at most one weapon picker movie on one Gauntlet layer of a screen, with its state held in
 * static fields. Attach skips layers that are not Gauntlet layers and repeat calls for the same
 * screen and layer. Otherwise it detaches any earlier picker, builds the view-model from the
 * current PlanSync weapon list, loads the movie, and subscribes to PlanSync.WeaponsChanged so that
 * later downloads reload the list. Detach undoes each of these steps, so Attach can always call it
 * first.
 */
using System;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.Library;
using TaleWorlds.ScreenSystem;

namespace BLCharacterImport
{
    /// <summary>
    /// Loads the saved-weapon dropdown movie into a Gauntlet layer of the crafting screen and
    /// keeps its list in sync with the downloaded weapons.
    /// </summary>
    internal static class CraftWeaponPickerLayer
    {
        private const string MovieName = "BLDBCraftPicker";
        private const string NoDataText = "no list yet, press Refresh";

        /// <summary>
        /// Attach compares this and _layer with its arguments to recognise a repeat call for the
        /// same screen and layer.
        /// </summary>
        private static object _screen;
        private static GauntletLayer _layer;
        private static GauntletMovieIdentifier _movie;
        private static CraftWeaponPickerVM _active;

        /// <summary>
        /// Runs on PlanSync.WeaponsChanged. It passes a null error, so the caption becomes either
        /// empty or the no-saved-weapons text. It does nothing when no picker is active or PlanSync
        /// has no list.
        /// </summary>
        private static void OnWeaponsChanged()
        {
            CraftWeaponPickerVM vm = _active;
            if (vm == null || PlanSync.Weapons == null)
                return;
            vm.Reload(PlanSync.Weapons.Weapons, null);
        }

        public static void Attach(ScreenBase screen, ScreenLayer layer)
        {
            GauntletLayer gauntlet = layer as GauntletLayer;
            if (gauntlet == null)
                return;
            if (_screen == screen && _layer == gauntlet)
                return; // already attached
            // Releasing the old picker first also removes its handler, so the += below never
            // leaves two subscriptions.
            Detach();
            CraftWeaponPickerVM vm = null;
            try
            {
                System.Collections.Generic.List<SavedWeaponDto> items =
                    PlanSync.Weapons?.Weapons ?? new System.Collections.Generic.List<SavedWeaponDto>();
                // A missing list shows the NoDataText caption over an empty dropdown. A list that
                // is present but empty gets the no-saved-weapons caption from the view-model
                // instead.
                string error = PlanSync.Weapons == null ? NoDataText : null;

                vm = new CraftWeaponPickerVM(screen, items, error);
                GauntletMovieIdentifier movie = gauntlet.LoadMovie(MovieName, vm);
                // The fields are set only after LoadMovie succeeds, so if it throws they stay
                // cleared by Detach and the event stays unsubscribed.
                _movie = movie;
                _layer = gauntlet;
                _screen = screen;
                _active = vm;
                PlanSync.WeaponsChanged += OnWeaponsChanged;
                ImportLog.Write("craft weapon picker shown (" + items.Count + " weapons)");
            }
            catch (Exception ex)
            {
                ImportLog.Write("craft weapon picker failed: " + ex);
                // The constructor already subscribed to crafting view-model events, and a failed
                // vm is never stored in _active, so its handlers must be removed here.
                vm?.StopWatching();
            }
        }

        public static void Detach()
        {
            // A failed release is only logged, so the unsubscription and field clearing below
            // still run.
            try
            {
                if (_layer != null && _movie != null)
                    _layer.ReleaseMovie(_movie);
            }
            catch (Exception ex)
            {
                ImportLog.Write("craft weapon picker detach: " + ex.Message);
            }

            // Removing a handler that was never added has no effect, so Detach is harmless when
            // nothing is attached.
            PlanSync.WeaponsChanged -= OnWeaponsChanged;
            _active?.StopWatching();
            _active = null;
            _screen = null;
            _layer = null;
            _movie = null;
        }
    }
}
